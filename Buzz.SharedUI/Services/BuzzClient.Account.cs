using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

// Sign-up, sign-in, account, profile, user search, contact discovery and invites.
public sealed partial class BuzzClient
{
    /// <summary>Signs in this device; what follows (pairing check, state, hub) starts from here.</summary>
    public async Task LoginAsync(string login, string password)
    {
        Identity ??= await LoadOrCreateIdentityAsync();
        var auth = await PostAsync<AuthResponse>("api/auth/login", new LoginRequest(
            login.Trim(), password, DeviceName, Identity.PublicKeySpki, platform.Platform, await SigningPublicKeyAsync()));
        await SetSessionAsync(auth);
        await StartSessionAsync();
        await SyncBuzzNewsAsync();
        RaiseChanged();
    }

    public async Task LogoutAsync()
    {
        try { await PostAsync("api/auth/logout"); }
        catch (HttpRequestException) { /* Signing out locally does not depend on the server. */ }
        await ClearSessionAsync();
    }

    /// <summary>Creates the account; it is signed in only after the e-mail is verified.</summary>
    public async Task RegisterAsync(string displayName, string email, string password, string? pilotInviteCode)
    {
        Identity ??= await LoadOrCreateIdentityAsync();
        await PostAsync("api/auth/register", new RegisterRequest(
            email.Trim(), password, displayName.Trim(), "", DeviceName, Identity.PublicKeySpki,
            string.IsNullOrWhiteSpace(pilotInviteCode) ? null : pilotInviteCode.Trim(), platform.Platform, await SigningPublicKeyAsync()));
    }

    public Task VerifyEmailAsync(string email, string token) => PostAsync("api/auth/verify-email", new VerifyEmailRequest(email.Trim(), token.Trim()));

    public Task ResendEmailVerificationAsync(string email) => PostAsync("api/auth/verify-email/resend", new ResendEmailVerificationRequest(email.Trim()));

    public Task RequestPasswordResetAsync(string email) => PostAsync("api/auth/password-reset", new RequestPasswordResetRequest(email.Trim()));

    public Task ResetPasswordAsync(string email, string code, string newPassword) =>
        PostAsync("api/auth/password-reset/confirm", new ResetPasswordRequest(email.Trim(), code.Trim(), newPassword));

    /// <summary>Sends one code to the current and one to the new address.</summary>
    public Task<EmailChangeChallengeDto> RequestEmailChangeAsync(string? currentEmail, string newEmail, string password) =>
        PostAsync<EmailChangeChallengeDto>("api/account/email-change", new RequestEmailChangeRequest(currentEmail?.Trim(), newEmail.Trim(), password));

    public Task ConfirmEmailChangeAsync(Guid requestId, string? currentEmail, string newEmail, string? currentEmailCode, string newEmailCode) =>
        PostAsync("api/account/email-change/confirm", new ConfirmEmailChangeRequest(
            requestId, currentEmail?.Trim(), newEmail.Trim(), currentEmailCode?.Trim(), newEmailCode.Trim()));

    /// <summary>Deactivates the account and signs out; this device keeps its data.</summary>
    public async Task DeactivateAccountAsync(string password)
    {
        await PostAsync("api/account/deactivate", new AccountConfirmationRequest(password, "DEACTIVATE"));
        await ClearSessionAsync();
    }

    /// <summary>Deletes the account and removes everything this device keeps of it.</summary>
    public async Task DeleteAccountAsync(string password)
    {
        await PostAsync("api/account/delete", new AccountConfirmationRequest(password, "DELETE"));
        await WipeAsync("account-deleted");
    }

    /// <summary>Profile holds the saved profile when this completes; a blank number keeps the one on file.</summary>
    public async Task UpdateProfileAsync(string displayName, string? statusText, string? phoneNumber, bool phoneDiscoveryEnabled)
    {
        Profile = await SendAsync<PublicProfileDto>(HttpMethod.Put, "api/profile", new UpdateProfileRequest(
            displayName.Trim(), statusText?.Trim() ?? "", string.IsNullOrWhiteSpace(phoneNumber) ? null : phoneNumber.Trim(), phoneDiscoveryEnabled));
        if (Auth is not null && Auth.DisplayName != Profile.DisplayName) await SetSessionAsync(Auth with { DisplayName = Profile.DisplayName });
        RaiseChanged();
    }

    /// <summary>Uploads the picture as plain media and makes it the profile image.</summary>
    public async Task SetProfileImageAsync(CapturedMedia media)
    {
        var mediaId = await UploadMediaAsync(media);
        Profile = await SendAsync<PublicProfileDto>(HttpMethod.Put, $"api/profile/image/{mediaId}");
        RaiseChanged();
    }

    public Task<PublicProfileDto?> GetPublicProfileAsync(Guid userId) => GetOrNullAsync<PublicProfileDto>($"api/users/{userId}/profile");

    /// <summary>Other users by name or e-mail address; the server leaves out the caller.</summary>
    public Task<List<PublicProfileDto>> SearchUsersAsync(string query) =>
        GetAsync<List<PublicProfileDto>>($"api/users/search?query={Uri.EscapeDataString(query)}");

    /// <summary>Accounts with phone discovery on; each match carries the number exactly as sent, once.</summary>
    public async Task<IReadOnlyList<ContactDiscoveryMatchDto>> DiscoverContactsAsync(IReadOnlyList<string> normalizedPhoneNumbers) =>
        await PostAsync<List<ContactDiscoveryMatchDto>>("api/contacts/discover", normalizedPhoneNumbers.ToList());

    public Task<InviteDto> CreateInviteAsync(string normalizedPhoneNumber) =>
        PostAsync<InviteDto>("api/invites", new CreateInviteRequest(normalizedPhoneNumber, null));
}
