/*
 * Builds the bytes that device signatures cover. It copies every event field except the encrypted
 * payload and the signature into a record and serializes that record to UTF-8 JSON.
 */
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public static class SyncEventSigning
{
    public static byte[] GetSigningBytes(SyncEvent syncEvent)
    {
        var body = new SyncEventSigningBody(
            syncEvent.EventId,
            syncEvent.AccountId,
            syncEvent.DeviceId,
            syncEvent.ConversationId,
            syncEvent.EntityId,
            syncEvent.EventType,
            syncEvent.DeviceSequenceNumber,
            syncEvent.LamportTimestamp,
            syncEvent.CreatedAtUtc,
            syncEvent.PayloadHash,
            syncEvent.CausationEventId,
            syncEvent.CorrelationId,
            syncEvent.IsTombstone,
            syncEvent.SchemaVersion);
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    /// <summary>
    /// System.Text.Json writes properties in declaration order, so signer and verifier agree only
    /// while this parameter list, its names and its types stay unchanged. Any change alters the
    /// bytes and makes existing signatures fail to verify.
    /// </summary>
    private sealed record SyncEventSigningBody(
        Guid EventId,
        Guid AccountId,
        Guid DeviceId,
        Guid? ConversationId,
        Guid? EntityId,
        SyncEventType EventType,
        long DeviceSequenceNumber,
        long LamportTimestamp,
        DateTimeOffset CreatedAtUtc,
        byte[] PayloadHash,
        Guid? CausationEventId,
        Guid? CorrelationId,
        bool IsTombstone,
        int SchemaVersion);
}
