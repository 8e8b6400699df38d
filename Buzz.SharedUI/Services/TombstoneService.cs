/*
 * Keeps delete tombstones as a JSON dictionary keyed by entity id in the local store, and each
 * call loads the whole dictionary. RegisterAsync writes the dictionary back. A recorded tombstone
 * may be pruned only after 30 days, and only once every non-revoked device in the client's
 * security device list appears in its acknowledgement set.
 */
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class TombstoneService(ILocalStore store, BuzzClient client) : ITombstoneService
{
    private const string TombstoneKey = "buzz.sync.tombstones";

    public async Task RegisterAsync(SyncEvent deleteEvent, CancellationToken cancellationToken)
    {
        if (deleteEvent.EntityId is null)
            return;

        var tombstones = await LoadAsync();

        // Re-registering an entity overwrites the record with the newer event's data but carries
        // over the existing acknowledgements.
        tombstones[deleteEvent.EntityId.Value] = new TombstoneRecord(
            deleteEvent.EntityId.Value,
            deleteEvent.EventType.ToString(),
            deleteEvent.EventId,
            deleteEvent.DeviceId,
            deleteEvent.DeviceSequenceNumber,
            deleteEvent.LamportTimestamp,
            deleteEvent.CreatedAtUtc,
            deleteEvent.Signature,
            tombstones.TryGetValue(deleteEvent.EntityId.Value, out var existing)
                ? existing.AcknowledgedDeviceIds
                : new HashSet<Guid>());

        await store.SetAsync(TombstoneKey, JsonSerializer.Serialize(tombstones));
    }

    public async Task<bool> IsDeletedAsync(Guid entityId, CancellationToken cancellationToken)
        => (await LoadAsync()).ContainsKey(entityId);

    public async Task<bool> CanPruneAsync(Guid entityId, CancellationToken cancellationToken)
    {
        var tombstones = await LoadAsync();
        if (!tombstones.TryGetValue(entityId, out var tombstone))
            return true;

        // A tombstone deleted 10 days ago is later than now minus 30 days, so it stays. The device
        // list is fetched only after this check.
        if (tombstone.DeletedAtUtc > DateTimeOffset.UtcNow.AddDays(-30))
            return false;

        var devices = await client.GetSecurityDevicesAsync();
        var activeDeviceIds = devices.Where(x => !x.IsRevoked).Select(x => x.DeviceId).ToHashSet();
        // If no active devices come back, All is true on the empty set and pruning is allowed.
        return activeDeviceIds.All(tombstone.AcknowledgedDeviceIds.Contains);
    }

    private async Task<Dictionary<Guid, TombstoneRecord>> LoadAsync()
    {
        var payload = await store.GetAsync(TombstoneKey);
        return !string.IsNullOrWhiteSpace(payload)
            ? JsonSerializer.Deserialize<Dictionary<Guid, TombstoneRecord>>(payload) ?? []
            : [];
    }
}
