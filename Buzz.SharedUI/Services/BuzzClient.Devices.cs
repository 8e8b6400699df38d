using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

// Pairing of new devices, device recovery, device lists and revocation.
public sealed partial class BuzzClient
{
    public bool PairingRequired { get; private set; }
    public PairingQrPayload? PairingPayload { get; private set; }
    public int PendingPairingApprovalCount { get; private set; }

    /// <summary>Polled by the shell; quiet while signed out or waiting for approval.</summary>
    public async Task RefreshPendingPairingApprovalCountAsync()
    {
        if (Auth is null || PairingRequired) return;
        var count = (await GetAsync<PairingApprovalBadgeDto>("api/pairing/pending-count")).PendingCount;
        if (count == PendingPairingApprovalCount) return;
        PendingPairingApprovalCount = count;
        RaiseChanged();
    }

    /// <summary>
    /// The new device checks whether it was approved: then its session starts and the result is
    /// true. An expired or rejected request is replaced by a new one.
    /// </summary>
    public async Task<bool> CompletePairingAsync()
    {
        if (PairingPayload is not null && await GetPairingStatusAsync(PairingPayload) is { Approved: false } status && (status.Rejected || status.Expired))
        {
            PairingPayload = null;
        }

        await StartSessionAsync();
        RaiseChanged();
        return Auth is not null && !PairingRequired;
    }

    /// <summary>Mails a one-time code to the account's address that approves this device.</summary>
    public Task RequestDeviceRecoveryAsync(string email) =>
        PostAsync("api/auth/device-recovery", new BeginDeviceRecoveryRequest(email.Trim(), DeviceName, platform.Platform));

    public async Task ConfirmDeviceRecoveryAsync(string email, string code)
    {
        Identity ??= await LoadOrCreateIdentityAsync();
        await SetSessionAsync(await PostAsync<AuthResponse>("api/auth/device-recovery/confirm", new ConfirmDeviceRecoveryRequest(
            email.Trim(), code.Trim(), DeviceName, Identity.PublicKeySpki, platform.Platform, await SigningPublicKeyAsync())));
        await StartSessionAsync();
        RaiseChanged();
    }

    /// <summary>Opens a pairing request for this device, to be shown as QR code or manual code.</summary>
    public async Task<PairingQrPayload> CreatePairingSessionAsync()
    {
        Identity ??= await LoadOrCreateIdentityAsync();
        return await PostAsync<PairingQrPayload>("api/pairing/sessions", new CreatePairingSessionRequest(
            DeviceName, platform.Platform, Identity.PublicKeySpki, await SigningPublicKeyAsync() ?? "", http.BaseAddress!.ToString()));
    }

    public Task<PairingSessionStatusDto> GetPairingStatusAsync(PairingQrPayload payload) =>
        GetAsync<PairingSessionStatusDto>($"api/pairing/sessions/{payload.PairingSessionId}/status?token={Uri.EscapeDataString(payload.PairingToken)}");

    /// <summary>The server's view of a scanned request; it must match the payload the new device shows.</summary>
    public async Task<PairingSessionDto> GetPairingSessionAsync(PairingQrPayload payload)
    {
        var session = await GetAsync<PairingSessionDto>($"api/pairing/sessions/{payload.PairingSessionId}?token={Uri.EscapeDataString(payload.PairingToken)}");
        if (session.NewDeviceId != payload.NewDeviceId || session.PublicDeviceKey != payload.PublicDeviceKey
            || session.ExpiresUtc <= DateTimeOffset.UtcNow || payload.ServerEndpoint != http.BaseAddress!.ToString()
            || session.Fingerprint != Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(session.PublicDeviceKey))))
        {
            throw new InvalidOperationException("Die Pairing-Daten passen nicht zur Anfrage auf dem Server.");
        }

        return session;
    }

    public async Task ApprovePairingSessionAsync(PairingQrPayload payload)
    {
        var session = await GetPairingSessionAsync(payload);
        await PostAsync($"api/pairing/sessions/{session.PairingSessionId}/approve",
            new ApprovePairingSessionRequest(payload.PairingToken, await SignGrantAsync(session, payload.ProtocolVersion)));
        await RefreshPendingPairingApprovalCountAsync();
    }

    public async Task RejectPairingSessionAsync(PairingQrPayload payload, string reason)
    {
        await PostAsync($"api/pairing/sessions/{payload.PairingSessionId}/reject", new RejectPairingSessionRequest(payload.PairingToken, reason));
        await RefreshPendingPairingApprovalCountAsync();
    }

    /// <summary>The open request shown with this eight-digit code; throws when there is none.</summary>
    public Task<PairingSessionDto> GetPairingSessionByManualCodeAsync(string code) =>
        PostAsync<PairingSessionDto>("api/pairing/manual", new ManualPairingCodeRequest(code));

    public async Task ApprovePairingSessionByManualCodeAsync(string code, PairingSessionDto session)
    {
        await PostAsync("api/pairing/manual/approve", new ApproveManualPairingRequest(code, await SignGrantAsync(session, 1)));
        await RefreshPendingPairingApprovalCountAsync();
    }

    /// <summary>This device's grant for the new one: the grant's JSON and this device's signature of it.</summary>
    private async Task<byte[]> SignGrantAsync(PairingSessionDto session, int protocolVersion)
    {
        var grant = JsonSerializer.SerializeToUtf8Bytes(new DevicePairingGrant(
            session.PairingSessionId, Auth!.UserId, session.NewDeviceId, Auth.DeviceId, session.PublicDeviceKey, session.PublicSigningKey,
            session.ExpiresUtc, protocolVersion));
        return JsonSerializer.SerializeToUtf8Bytes(new SignedDevicePairingGrant(grant, await signingKeys.SignAsync(grant, CancellationToken.None)));
    }

    /// <summary>The account's approved devices, revoked ones included; the same set as GetSyncDevicesAsync.</summary>
    public Task<List<DeviceSecurityDto>> GetSecurityDevicesAsync() => GetAsync<List<DeviceSecurityDto>>("api/devices");

    /// <summary>The same devices for sync: PublicKey is each device's ECDSA signing key.</summary>
    public Task<List<DeviceDirectoryEntryDto>> GetSyncDevicesAsync() => GetAsync<List<DeviceDirectoryEntryDto>>("api/devices/directory");

    public Task<PilotStatusDto?> GetPilotStatusAsync() => GetOrNullAsync<PilotStatusDto>("api/pilot/status");

    /// <summary>The server ends the device's sessions and tells it to wipe itself.</summary>
    public async Task RevokeDeviceAsync(Guid deviceId)
    {
        await PostAsync($"api/devices/{deviceId}/revoke");
        await RecordAsync(SyncEventType.DeviceRevoked, null, deviceId);
    }
}
