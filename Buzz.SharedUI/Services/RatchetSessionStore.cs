/*
 * Persists one ratchet session per remote device as JSON under a per-device key in the local
 * store. A JSON set of device ids under a fixed index key lets ClearAsync find and remove every
 * saved session.
 */
using Buzz.Crypto;
using System.Text.Json;

namespace Buzz.SharedUI.Services;

public sealed class RatchetSessionStore(ILocalStore store) : IRatchetSessionStore
{
    private const string IndexKey = "buzz.ratchet.session.index";

    public async Task<RatchetSession?> GetAsync(Guid remoteDeviceId)
    {
        var value = await store.GetAsync(Key(remoteDeviceId));
        return string.IsNullOrWhiteSpace(value) ? null : JsonSerializer.Deserialize<RatchetSession>(value);
    }

    public async Task SaveAsync(Guid remoteDeviceId, RatchetSession session)
    {
        await store.SetAsync(Key(remoteDeviceId), JsonSerializer.Serialize(session));
        var index = await LoadIndexAsync();
        // HashSet.Add returns false for an id already in the index, so the index is rewritten only
        // for a new device.
        if (index.Add(remoteDeviceId)) await store.SetAsync(IndexKey, JsonSerializer.Serialize(index));
    }

    public async Task ClearAsync()
    {
        foreach (var id in await LoadIndexAsync()) await store.RemoveAsync(Key(id));
        await store.RemoveAsync(IndexKey);
    }

    private async Task<HashSet<Guid>> LoadIndexAsync()
    {
        var value = await store.GetAsync(IndexKey);
        return string.IsNullOrWhiteSpace(value)
            ? []
            : JsonSerializer.Deserialize<HashSet<Guid>>(value) ?? [];
    }

    /// <summary>
    /// Format N writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string Key(Guid remoteDeviceId) => $"buzz.ratchet.session.{remoteDeviceId:N}";
}
