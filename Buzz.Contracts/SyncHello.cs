/*
 * Immutable record carrying an account's device details, its key fingerprint, the lowest and
 * highest supported protocol versions, and its feature set.
 */
namespace Buzz.Contracts;

public sealed record SyncHello(
    Guid AccountId,
    string DeviceName,
    string DeviceType,
    string PublicKeyFingerprint,
    int MinimumProtocolVersion,
    int MaximumProtocolVersion,
    IReadOnlySet<SyncFeature> SupportedFeatures);
