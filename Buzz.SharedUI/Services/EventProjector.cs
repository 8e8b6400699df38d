/*
 * Keeps a projection of sync events (messages, reactions and revoked devices) as one JSON document
 * under a single local-store key. Each ApplyAsync call loads the whole document, skips an event id
 * already applied, registers tombstones, applies the event by type and writes the full document
 * back. Deletion is read from the tombstone service, so a create or edit that arrives after its
 * delete is suppressed.
 */
using Buzz.Contracts;
using System.Text.Json;

namespace Buzz.SharedUI.Services;

public sealed class EventProjector : IEventProjector
{
    private readonly ILocalStore store;
    private readonly ITombstoneService tombstones;
    private const string ProjectionKey = "buzz.sync.materialized";

    public EventProjector(ILocalStore store, ITombstoneService tombstones)
    {
        this.store = store;
        this.tombstones = tombstones;
    }

    public async Task ApplyAsync(SyncEvent syncEvent, CancellationToken cancellationToken)
    {
        var projection = await LoadAsync();
        // HashSet.Add returns false for an id already present, and returning here also skips the
        // save, so replaying an event changes nothing.
        if (!projection.AppliedEventIds.Add(syncEvent.EventId))
        {
            return;
        }

        // Tombstones are registered before the switch so the deletion check for a later
        // MessageCreated sees this event.
        if (syncEvent.IsTombstone && syncEvent.EntityId is not null)
        {
            await tombstones.RegisterAsync(syncEvent, cancellationToken);
        }

        switch (syncEvent.EventType)
        {
            case SyncEventType.MessageDeleted when syncEvent.EntityId is not null:
                // A delete overwrites any entry and drops the conversation id, and it needs no
                // prior create.
                projection.Messages[syncEvent.EntityId.Value] = MaterializedMessage.Tombstoned(syncEvent.EntityId.Value, syncEvent.EventId, syncEvent.LamportTimestamp);
                break;
            case SyncEventType.MessageCreated when syncEvent.EntityId is not null:
                if (!await tombstones.IsDeletedAsync(syncEvent.EntityId.Value, cancellationToken))
                {
                    // TryAdd keeps the first entry for a message id, so a repeated create under a
                    // new event id does not reset its mutation clock.
                    projection.Messages.TryAdd(syncEvent.EntityId.Value, MaterializedMessage.Active(syncEvent.EntityId.Value, syncEvent.ConversationId, syncEvent.EventId, syncEvent.LamportTimestamp));
                }
                break;
            case SyncEventType.MessageEdited when syncEvent.EntityId is not null:
                // An edit for a message not yet in the projection is dropped, not held until its
                // create arrives.
                if (!await tombstones.IsDeletedAsync(syncEvent.EntityId.Value, cancellationToken) &&
                    projection.Messages.TryGetValue(syncEvent.EntityId.Value, out var existing) &&
                    Wins(syncEvent, existing.LastMutationLamport, existing.LastMutationEventId))
                {
                    // Only the mutation clock changes, and the message id, conversation id and
                    // Deleted flag carry over from the existing entry.
                    projection.Messages[syncEvent.EntityId.Value] = existing with
                    {
                        LastMutationEventId = syncEvent.EventId,
                        LastMutationLamport = syncEvent.LamportTimestamp
                    };
                }
                break;
            case SyncEventType.ReactionAdded when syncEvent.EntityId is not null:
                // The key joins the entity, device and correlation ids as 32-digit hex, so a
                // removal matches only when it carries the same three ids as the addition.
                projection.Reactions.Add($"{syncEvent.EntityId:N}:{syncEvent.DeviceId:N}:{syncEvent.CorrelationId:N}");
                break;
            case SyncEventType.ReactionRemoved when syncEvent.EntityId is not null:
                projection.Reactions.Remove($"{syncEvent.EntityId:N}:{syncEvent.DeviceId:N}:{syncEvent.CorrelationId:N}");
                break;
            case SyncEventType.DeviceRevoked when syncEvent.EntityId is not null:
                projection.RevokedDeviceIds.Add(syncEvent.EntityId.Value);
                break;
        }

        await store.SetAsync(ProjectionKey, JsonSerializer.Serialize(projection));
    }

    /// <summary>
    /// A higher Lamport timestamp wins, so 7 beats 5. On a tie such as 5 and 5, the larger event id
    /// wins, so every replica picks the same edit. An equal event id never wins.
    /// </summary>
    private static bool Wins(SyncEvent candidate, long currentLamport, Guid currentEventId)
    {
        if (candidate.LamportTimestamp != currentLamport)
        {
            return candidate.LamportTimestamp > currentLamport;
        }

        return candidate.EventId.CompareTo(currentEventId) > 0;
    }

    private async Task<MaterializedSyncState> LoadAsync()
    {
        var json = await store.GetAsync(ProjectionKey);
        // A missing or blank entry, or JSON that deserializes to null, yields an empty state.
        return string.IsNullOrWhiteSpace(json)
            ? new MaterializedSyncState()
            : JsonSerializer.Deserialize<MaterializedSyncState>(json) ?? new MaterializedSyncState();
    }

    private sealed class MaterializedSyncState
    {
        public HashSet<Guid> AppliedEventIds { get; set; } = [];
        public Dictionary<Guid, MaterializedMessage> Messages { get; set; } = [];
        public HashSet<string> Reactions { get; set; } = [];
        public HashSet<Guid> RevokedDeviceIds { get; set; } = [];
    }

    private sealed record MaterializedMessage(
        Guid MessageId,
        Guid? ConversationId,
        Guid LastMutationEventId,
        long LastMutationLamport,
        bool Deleted)
    {
        public static MaterializedMessage Active(Guid messageId, Guid? conversationId, Guid eventId, long lamport) => new(messageId, conversationId, eventId, lamport, false);
        public static MaterializedMessage Tombstoned(Guid messageId, Guid eventId, long lamport) => new(messageId, null, eventId, lamport, true);
    }
}
