namespace Buzz.Contracts;

/// <summary>
/// What ApprovePairingSessionRequest.SignedDeviceGrant and ApproveManualPairingRequest.SignedDeviceGrant
/// carry, as UTF-8 JSON: Grant holds the UTF-8 JSON of a DevicePairingGrant exactly as signed, and
/// Signature the approving device's ECDSA P-256 SHA-256 signature over those bytes.
/// </summary>
public sealed record SignedDevicePairingGrant(
    byte[] Grant,
    byte[] Signature);
