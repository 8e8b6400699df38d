/*
 * Describes one device's public key, fingerprint and last-seen time, and flags whether it is the
 * current device and whether it is revoked.
 */
namespace Buzz.Contracts;

public sealed record DeviceSecurityDto(
    Guid DeviceId,
    string DeviceName,
    string Platform,
    string PublicKey,
    string Fingerprint,
    DateTimeOffset LastSeenUtc,
    bool IsCurrentDevice,
    bool IsRevoked);
