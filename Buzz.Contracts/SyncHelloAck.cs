/*
 * Immutable record stating acceptance, the selected protocol version, the enabled features and an
 * optional rejection reason.
 */
namespace Buzz.Contracts;

public sealed record SyncHelloAck(
    Guid AccountId,
    bool Accepted,
    int SelectedProtocolVersion,
    IReadOnlySet<SyncFeature> EnabledFeatures,
    string? RejectReason = null);
