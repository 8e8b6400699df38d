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
    public Task<bool> CompletePairingAsync() => throw new NotImplementedException();
    public Task RequestDeviceRecoveryAsync(string email) => throw new NotImplementedException();
    public Task ConfirmDeviceRecoveryAsync(string email, string code) => throw new NotImplementedException();
    public Task<PairingQrPayload> CreatePairingSessionAsync() => throw new NotImplementedException();
    public Task<PairingSessionStatusDto> GetPairingStatusAsync(PairingQrPayload payload) => throw new NotImplementedException();
    public Task<PairingSessionDto> GetPairingSessionAsync(PairingQrPayload payload) => throw new NotImplementedException();
    public Task ApprovePairingSessionAsync(PairingQrPayload payload) => throw new NotImplementedException();
    public Task RejectPairingSessionAsync(PairingQrPayload payload, string reason) => throw new NotImplementedException();
    public Task<PairingSessionDto> GetPairingSessionByManualCodeAsync(string code) => throw new NotImplementedException();
    public Task ApprovePairingSessionByManualCodeAsync(string code, PairingSessionDto session) => throw new NotImplementedException();
    public Task<List<DeviceSecurityDto>> GetSecurityDevicesAsync() => throw new NotImplementedException();
    public Task<List<DeviceDirectoryEntryDto>> GetSyncDevicesAsync() => throw new NotImplementedException();
    public Task<PilotStatusDto?> GetPilotStatusAsync() => throw new NotImplementedException();
    public Task RevokeDeviceAsync(Guid deviceId) => throw new NotImplementedException();
}
