/*
 * Appends sync security events to one JSON list in the local store, keeping only the 200 newest by
 * CreatedUtc.
 */
using System.Text.Json;

namespace Buzz.SharedUI.Services;

public sealed class LocalSyncSecurityLog(ILocalStore store) : ISyncSecurityLog
{
    private const string LogKey = "buzz.sync.securitylog";
    private const int MaximumEntries = 200;

    public async Task RecordAsync(SyncSecurityLogEntry entry, CancellationToken cancellationToken)
    {
        var payload = await store.GetAsync(LogKey);
        var entries = !string.IsNullOrWhiteSpace(payload)
            ? JsonSerializer.Deserialize<List<SyncSecurityLogEntry>>(payload) ?? []
            : [];

        entries.Add(entry);
        // Sorting happens after the add. If the list already holds 200 entries and the new entry
        // is older than all of them, it is dropped at once.
        entries = entries
            .OrderByDescending(x => x.CreatedUtc)
            .Take(MaximumEntries)
            .ToList();

        await store.SetAsync(LogKey, JsonSerializer.Serialize(entries));
    }
}
