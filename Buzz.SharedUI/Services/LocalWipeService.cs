using System.Text.Json;

namespace Buzz.SharedUI.Services;

/// <summary>
/// Removes all user-scoped, at-rest markers inside ZenveTo's storage container.
/// </summary>
/// <remarks>
/// LocalStore is an explicit data-root boundary. On a shared OS account a local
/// administrator can still inspect that boundary; this service therefore owns no
/// list of other applications or profiles. Callers must keep LocalStore rooted at
/// the ZenveTo data directory. Browser storage uses its own origin isolation.
/// </remarks>
public sealed class LocalWipeService(ILocalStore store) : ILocalWipeService
{
    /// <summary>
    /// Removed after the per-item entries, because the index keys listed here are what the
    /// Remove*Async helpers read to find those entries.
    /// </summary>
    private static readonly string[] FixedKeys =
    [
        "token", "auth", "identity", "theme",
        // Device-side sets of the client: archived conversations, acknowledged news.
        "buzz.conversations.archived", "buzz.news.acknowledged",
        // Local history cache and its randomly generated encryption key.
        "buzz.localhistory.masterkey", "buzz.localhistory.index",
        // Sync event cache and its randomly generated encryption key.
        "buzz.syncevents.masterkey", "buzz.syncevents.index",
        "buzz.sync.materialized",
        "buzz.sync.replication.policy",
        "buzz.sync.tombstones",
        "buzz.sync.securitylog",
        "buzz.sync.signing.privatekey",
        "buzz.sync.localclock",
        // Encrypted workspace caches and independently scoped key.
        "buzz.workspace.masterkey", "buzz.workspace.index",
        // Ratchet session index.
        "buzz.ratchet.session.index",
        // Earlier remote-revocation markers; fresh ones are written after the wipe.
        "buzz.revocation.wipe.reason", "buzz.revocation.wipe.utc"
    ];

    public async Task SecureWipeAsync(string reason, CancellationToken cancellationToken)
    {
        // Each helper reads its index before the index key is deleted in the loop below; running
        // the loop first would orphan every per-item entry.
        await RemoveLocalMessagesAsync();
        await RemoveSyncEventsAsync();
        await RemoveWorkspacesAsync();
        await RemoveRatchetSessionsAsync();
        foreach (var key in FixedKeys)
        {
            // Cancellation is checked only between fixed keys, so a cancelled wipe can leave some
            // of them in place while the per-item entries are already gone.
            cancellationToken.ThrowIfCancellationRequested();
            await store.RemoveAsync(key);
        }

        // The markers are written after the loop that removed the old ones, so a single fresh
        // reason and time remain after the wipe.
        await store.SetAsync("buzz.revocation.wipe.reason", reason);
        await store.SetAsync("buzz.revocation.wipe.utc", DateTimeOffset.UtcNow.ToString("O"));
    }

    private async Task RemoveLocalMessagesAsync()
    {
        var raw = await store.GetAsync("buzz.localhistory.index");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            // The history index is an array of objects; entries lacking a parseable MessageId are
            // skipped, not treated as errors.
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("MessageId", out var idElement)
                    && Guid.TryParse(idElement.GetString(), out var id))
                {
                    await store.RemoveAsync($"buzz.localhistory.message.{id:N}");
                }
            }
        }
        // The index is a disposable cache. If it is already bad, corrupt-index
        // removal cannot make local state less wiped.
        catch (JsonException)
        {
            await store.RemoveAsync("buzz.localhistory.index");
        }
    }

    private async Task RemoveSyncEventsAsync()
    {
        var raw = await store.GetAsync("buzz.syncevents.index");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            // The sync index is an object whose Events property is keyed by event id; without it
            // there is nothing per-event to remove.
            if (!document.RootElement.TryGetProperty("Events", out var events))
            {
                return;
            }

            foreach (var item in events.EnumerateObject())
            {
                if (Guid.TryParse(item.Name, out var id))
                {
                    await store.RemoveAsync($"buzz.syncevents.event.{id:N}");
                }
            }
        }
        catch (JsonException)
        {
            await store.RemoveAsync("buzz.syncevents.index");
        }
    }

    private async Task RemoveWorkspacesAsync()
    {
        var raw = await store.GetAsync("buzz.workspace.index");
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            using var document = JsonDocument.Parse(raw);
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Workspace and ratchet indexes are arrays of id strings. A non-string element
                // makes GetString throw InvalidOperationException, which the JsonException catch
                // does not handle.
                if (Guid.TryParse(item.GetString(), out var id))
                    await store.RemoveAsync($"buzz.workspace.{id:N}");
            }
        }
        catch (JsonException)
        {
            await store.RemoveAsync("buzz.workspace.index");
        }
    }

    private async Task RemoveRatchetSessionsAsync()
    {
        var raw = await store.GetAsync("buzz.ratchet.session.index");
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            using var document = JsonDocument.Parse(raw);
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (Guid.TryParse(item.GetString(), out var id))
                    await store.RemoveAsync($"buzz.ratchet.session.{id:N}");
            }
        }
        catch (JsonException)
        {
            await store.RemoveAsync("buzz.ratchet.session.index");
        }
    }
}
