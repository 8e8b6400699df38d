/*
 * Immutable deletion record; record equality compares the Signature array by reference, not by its
 * bytes.
 */
namespace Buzz.Contracts;

public sealed record TombstoneRecord(
    Guid EntityId,
    string EntityType,
    Guid DeleteEventId,
    Guid DeviceId,
    long DeviceSequenceNumber,
    long LamportTimestamp,
    DateTimeOffset DeletedAtUtc,
    byte[] Signature,
    IReadOnlySet<Guid> AcknowledgedDeviceIds);
