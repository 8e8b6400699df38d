/*
 * Declares two immutable records with value-based equality: one carries session, account and
 * device ids with public keys, an expiry and a protocol version; the other describes a device
 * listing entry.
 */
namespace Buzz.Contracts;

public sealed record DevicePairingGrant(
    Guid PairingSessionId,
    Guid AccountId,
    Guid NewDeviceId,
    Guid ApprovingDeviceId,
    string PublicDeviceKey,
    string PublicSigningKey,
    DateTimeOffset ExpiresUtc,
    int ProtocolVersion);

/// <summary>
/// The last five parameters have defaults, so callers may omit them. Record equality compares the
/// byte array and the collection by reference, not by contents.
/// </summary>
public sealed record DeviceDirectoryEntryDto(
    Guid AccountId,
    Guid DeviceId,
    string DeviceName,
    string DeviceType,
    string PublicKey,
    DateTimeOffset RegisteredUtc,
    DateTimeOffset LastOnlineUtc,
    bool Online,
    int ProtocolVersion,
    string? PushToken = null,
    bool Revoked = false,
    DateTimeOffset? RevokedUtc = null,
    byte[]? SignedDeviceGrant = null,
    IReadOnlyCollection<SyncFeature>? SupportedFeatures = null);
