/*
 * Mutable sync event pairing routing identifiers with device sequence and Lamport counters,
 * optional causation and correlation links, and an encrypted payload with its hash and signature.
 */
using System;

namespace Buzz.Contracts;

public sealed class SyncEvent
{
    public Guid EventId { get; set; }
    public Guid AccountId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid? ConversationId { get; set; }
    public Guid? EntityId { get; set; }
    public SyncEventType EventType { get; set; }
    public long DeviceSequenceNumber { get; set; }
    public long LamportTimestamp { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public Guid? CausationEventId { get; set; }
    public Guid? CorrelationId { get; set; }
    /// <summary>
    /// These byte arrays start empty rather than null, and SchemaVersion starts at 1.
    /// </summary>
    public byte[] EncryptedPayload { get; set; } = Array.Empty<byte>();
    public byte[] PayloadHash { get; set; } = Array.Empty<byte>();
    public byte[] Signature { get; set; } = Array.Empty<byte>();
    public int SchemaVersion { get; set; } = 1;
    public bool IsTombstone { get; set; }
}
