/*
 * Immutable record describing one device's public key, with an optional expiry time.
 */
namespace Buzz.Contracts;

public sealed record DevicePublicKey(
    Guid DeviceId,
    string Algorithm,
    byte[] KeyMaterial,
    string Fingerprint,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc = null);
