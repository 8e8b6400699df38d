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

    public Task RequestPasswordResetAsync(string email) => throw new NotImplementedException();
    public Task ResetPasswordAsync(string email, string code, string newPassword) => throw new NotImplementedException();
    public Task<EmailChangeChallengeDto> RequestEmailChangeAsync(string? currentEmail, string newEmail, string password) => throw new NotImplementedException();
    public Task ConfirmEmailChangeAsync(Guid requestId, string? currentEmail, string newEmail, string? currentEmailCode, string newEmailCode) => throw new NotImplementedException();
    public Task DeactivateAccountAsync(string password) => throw new NotImplementedException();
    public Task DeleteAccountAsync(string password) => throw new NotImplementedException();

    public Task UpdateProfileAsync(string displayName, string? statusText, string? phoneNumber, bool phoneDiscoveryEnabled) => throw new NotImplementedException();
    public Task SetProfileImageAsync(CapturedMedia media) => throw new NotImplementedException();
    public Task<PublicProfileDto?> GetPublicProfileAsync(Guid userId) => throw new NotImplementedException();
    public Task<List<PublicProfileDto>> SearchUsersAsync(string query) => throw new NotImplementedException();
    public Task<IReadOnlyList<ContactDiscoveryMatchDto>> DiscoverContactsAsync(IReadOnlyList<string> normalizedPhoneNumbers) => throw new NotImplementedException();
    public Task<InviteDto> CreateInviteAsync(string normalizedPhoneNumber) => throw new NotImplementedException();
}
