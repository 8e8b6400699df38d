/*
 * Immutable pairing payload record; ManualPairingCode may be omitted, and record equality compares
 * Nonce by array reference, not contents.
 */
namespace Buzz.Contracts;

public sealed record PairingQrPayload(
    Guid PairingSessionId,
    Guid NewDeviceId,
    string PublicDeviceKey,
    string PairingToken,
    DateTimeOffset ExpiresUtc,
    byte[] Nonce,
    string ServerEndpoint,
    int ProtocolVersion,
    string? ManualPairingCode = null);
