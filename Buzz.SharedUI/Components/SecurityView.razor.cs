/*
 * Code-behind for a Blazor component that lists security devices, sync devices and pilot status,
 * lets the user revoke or synchronize a device, and runs device pairing. Pairing works three ways:
 * create a session and draw its JSON payload as a QR SVG, scan or paste such a payload and approve
 * or reject it, or look up a session by an eight-digit manual code. The QR and manual paths share
 * pendingPairing as the session on display, so inspecting on one path clears the other path's
 * state. After a revoke or an approval, both device lists are fetched again.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using System.Text.Json;

namespace Buzz.SharedUI.Components;

public partial class SecurityView
{
    [Inject] private IPairingQrScanner PairingScanner { get; set; } = null!;
    [Inject] private IPairingQrCodeService PairingQr { get; set; } = null!;
    [Inject] private ISyncCoordinator SyncCoordinator { get; set; } = null!;
    [Inject] private BuzzClient Client { get; set; } = null!;
    private List<DeviceSecurityDto> devices = new();
    private List<DeviceDirectoryEntryDto> syncDevices = new();
    /// <summary>
    /// Per-device sync text keyed by device id; entries are overwritten on each run and never
    /// removed.
    /// </summary>
    private readonly Dictionary<Guid, string> syncStatus = new();
    private PilotStatusDto? pilot;
    private PairingQrPayload? pairingPayload;
    private PairingQrPayload? scannedPairingPayload;
    private PairingSessionDto? pendingPairing;
    private PairingSessionDto? manualPairingSession;
    private string scannedPairingJson = "";
    private string manualPairingCode = "";
    private string pairingMessage = "";
    private string pairingQrSvg = "";

    /// <summary>
    /// The three requests run one after another; if one throws, the fields after it keep their
    /// empty defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        devices = await Client.GetSecurityDevicesAsync();
        syncDevices = await Client.GetSyncDevicesAsync();
        pilot = await Client.GetPilotStatusAsync();
    }

    private async Task Revoke(Guid deviceId)
    {
        await Client.RevokeDeviceAsync(deviceId);
        // Both lists are reloaded because revocation can change either one; pilot status is not
        // refreshed here.
        devices = await Client.GetSecurityDevicesAsync();
        syncDevices = await Client.GetSyncDevicesAsync();
    }

    private async Task Synchronize(Guid deviceId)
    {
        // Set before the await so the row shows a pending state while the sync runs.
        syncStatus[deviceId] = "Synchronisation ausstehend";
        try
        {
            // CancellationToken.None means this sync cannot be cancelled from the component.
            var result = await SyncCoordinator.SynchronizeAsync(deviceId, CancellationToken.None);
            // For example, a success with 3 sent and 5 received reads "teilweise synchronisiert -
            // 3 gesendet, 5 empfangen"; a failure with a null Error ends in an empty code.
            syncStatus[deviceId] = result.Success
                ? $"teilweise synchronisiert - {result.EventsSent} gesendet, {result.EventsReceived} empfangen"
                : $"Synchronisationsfehler - {result.Error?.Code}";
        }
        catch (Exception exception)
        {
            syncStatus[deviceId] = "Synchronisationsfehler - " + exception.Message;
        }
    }

    /// <summary>
    /// Serialized again on every read; empty until CreatePairing has stored a payload.
    /// </summary>
    private string PairingPayloadJson => pairingPayload == null ? "" : JsonSerializer.Serialize(pairingPayload);

    private async Task CreatePairing()
    {
        pairingPayload = await Client.CreatePairingSessionAsync();
        // Must follow the assignment above, or the SVG would be built from the empty string.
        pairingQrSvg = PairingQr.CreateSvg(PairingPayloadJson);
        pairingMessage = "Nur ein bereits autorisiertes Gerät darf diesen Payload bestätigen.";
    }

    private async Task ScanPairing()
    {
        var payload = await PairingScanner.ScanAsync(CancellationToken.None);
        // A null, empty or whitespace scan result is treated as no code found.
        if (string.IsNullOrWhiteSpace(payload))
        {
            pairingMessage = "QR-Scan nicht verfügbar oder kein QR-Code erkannt.";
            return;
        }
        // The scan fills the same field as pasted JSON, so both go through one parsing path.
        scannedPairingJson = payload;
        await InspectPairing();
    }

    private async Task CheckPairingStatus()
    {
        // Does nothing until CreatePairing has run.
        if (pairingPayload == null) return;
        var status = await Client.GetPairingStatusAsync(pairingPayload);
        // The checks run in order: Approved wins over Rejected, which wins over Expired; anything
        // else counts as waiting.
        pairingMessage = status.Approved ? "Gerät bestaetigt. Erste Synchronisation kann starten." :
            status.Rejected ? "Pairing wurde abgelehnt." :
            status.Expired ? "Pairing ist abgelaufen." :
            "Pairing wartet auf Bestaetigung.";
    }

    private async Task InspectPairing()
    {
        scannedPairingPayload = null;
        // Clear the previous result before parsing, so a failed or null parse leaves Approve and
        // Reject disabled instead of acting on an older payload. The review box is shared with the
        // manual code, so "Code bestätigen" no longer acts on a device found by code.
        pendingPairing = null;
        manualPairingSession = null;
        pairingMessage = "";
        try
        {
            // Malformed or empty JSON throws and ends in the catch; the literal JSON null returns
            // early with an empty message.
            scannedPairingPayload = JsonSerializer.Deserialize<PairingQrPayload>(scannedPairingJson);
            if (scannedPairingPayload == null) return;
            pendingPairing = await Client.GetPairingSessionAsync(scannedPairingPayload);
            pairingMessage = "Fingerprint über zweiten Kanal prüfen, dann bestätigen oder ablehnen.";
        }
        catch (Exception exception)
        {
            pairingMessage = "Pairing-Daten ungültig - " + exception.Message;
        }
    }

    private async Task ApprovePairing()
    {
        if (scannedPairingPayload == null) return;
        await Client.ApprovePairingSessionAsync(scannedPairingPayload);
        pairingMessage = "Gerät freigegeben. Starte danach die erste Synchronisation.";
        // Clearing these empties the display and turns further Approve clicks into no-ops.
        scannedPairingJson = "";
        scannedPairingPayload = null;
        pendingPairing = null;
        devices = await Client.GetSecurityDevicesAsync();
        syncDevices = await Client.GetSyncDevicesAsync();
    }

    private async Task RejectPairing()
    {
        if (scannedPairingPayload == null) return;
        await Client.RejectPairingSessionAsync(scannedPairingPayload, "Vom Benutzer abgelehnt");
        pairingMessage = "Pairing abgelehnt.";
    }

    private async Task InspectManualPairingCode()
    {
        manualPairingSession = null;
        var code = manualPairingCode.Trim();
        // After trimming, " 01234567 " passes, while "1234-567" or a seven-digit code fails;
        // char.IsAsciiDigit accepts only 0 to 9.
        if (code.Length != 8 || code.Any(character => !char.IsAsciiDigit(character)))
        {
            pairingMessage = "Bitte den achtstelligen Code vom neuen Gerät eingeben.";
            return;
        }
        try
        {
            // Any exception here, not only a missing code, shows the not-found message below.
            manualPairingSession = await Client.GetPairingSessionByManualCodeAsync(code);
            // The review box is shared with the QR flow, so a manual lookup replaces any scanned
            // device shown there, and the QR actions no longer act on that device.
            pendingPairing = manualPairingSession;
            scannedPairingPayload = null;
            pairingMessage = "Gerät anhand von Name und Fingerprint prüfen, dann Code bestätigen.";
        }
        catch
        {
            pairingMessage = "Kein gültiger, offener Kopplungscode gefunden.";
        }
    }

    private async Task ApproveManualPairingCode()
    {
        if (manualPairingSession == null) return;
        // The code is read and trimmed again from the input field, so it is whatever the field
        // holds at approval time.
        await Client.ApprovePairingSessionByManualCodeAsync(manualPairingCode.Trim(), manualPairingSession);
        pairingMessage = "Gerät per Code freigegeben. Die erste Synchronisation kann starten.";
        manualPairingCode = "";
        manualPairingSession = null;
        pendingPairing = null;
        devices = await Client.GetSecurityDevicesAsync();
        syncDevices = await Client.GetSyncDevicesAsync();
    }

    /// <summary>
    /// Returns null when the device is absent from the sync directory.
    /// </summary>
    private DeviceDirectoryEntryDto? SyncDevice(Guid deviceId) =>
        syncDevices.FirstOrDefault(x => x.DeviceId == deviceId);

    private static string SyncFeatureText(DeviceDirectoryEntryDto device) =>
        device.SupportedFeatures.Count == 0
            ? "keine Sync-Funktionen gemeldet"
            : string.Join(", ", device.SupportedFeatures.OrderBy(x => x.ToString()).Select(x => x.ToString()));

    /// <summary>
    /// Matching is case-insensitive, so "Android" gives "A"; any other platform, such as "linux",
    /// gives "D".
    /// </summary>
    private static string PlatformGlyph(string platform) => platform.ToLowerInvariant() switch
    {
        "android" => "A",
        "ios" => "i",
        "web" => "W",
        _ => "D"
    };
}
