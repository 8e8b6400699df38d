using System.Security.Cryptography;
using System.Text.Json;

namespace Buzz.SharedUI.Services;

/// <summary>
/// Stores each workspace snapshot as an AES-GCM envelope under its own key, plus a JSON index of
/// workspace ids so snapshots can be listed and wiped.
/// </summary>
public sealed class EncryptedWorkspaceStore(ILocalStore store) : IEncryptedWorkspaceStore
{
    // Intentionally separate from LocalHistory's key namespace. On a machine
    // with multiple human users, every desktop user has the same profile-local
    // ZenveTo data directory. LocalWipe is therefore reachable by any OS
    // user who scans that directory, not only by the account that signed in. A
    // distinct name makes the accepted scope visible in LocalWipeService rather
    // than hiding it behind the shared random key used by chat history.
    private const string MasterKeyName = "buzz.workspace.masterkey";
    private const string IndexName = "buzz.workspace.index";

    public async Task SaveAsync(LocalWorkspaceSnapshot snapshot)
    {
        var key = await GetKeyAsync();
        var json = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        // A fresh random 96-bit nonce per save; reusing a nonce with the same master key would
        // break GCM, so never cache this value.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM is a stream mode, so the ciphertext is exactly as long as the plaintext and the
        // 16-byte tag travels separately.
        var cipher = new byte[json.Length];
        var tag = new byte[16];

        // AesGcm owns an unmanaged native handle; tests and sessions must never
        // leave per-save handles waiting for finalizer-driven cleanup.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, json, cipher, tag);
        var envelope = new CipherEnvelope(
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(cipher));

        // The snapshot is written before the index, so a failure in between leaves an unindexed
        // entry rather than an index pointing at nothing.
        await store.SetAsync(Key(snapshot.WorkspaceId), JsonSerializer.Serialize(envelope));
        var ids = await LoadIndexAsync();
        // Saving the same workspace again overwrites its envelope and leaves the index unchanged,
        // so ids stay unique.
        if (!ids.Contains(snapshot.WorkspaceId))
        {
            ids.Add(snapshot.WorkspaceId);
            await store.SetAsync(IndexName, JsonSerializer.Serialize(ids));
        }

        // The key and plaintext buffers are cleared only on success; an exception above skips
        // this.
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(json);
    }

    public async Task<LocalWorkspaceSnapshot?> GetAsync(Guid workspaceId)
    {
        var raw = await store.GetAsync(Key(workspaceId));
        // Absent or blank entries read as "not stored" rather than an error.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var envelope = JsonSerializer.Deserialize<CipherEnvelope>(raw);
        if (envelope is null)
        {
            return null;
        }

        var key = await GetKeyAsync();
        var cipher = Convert.FromBase64String(envelope.CipherText);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, 16);
        // Throws if the tag does not match, for example after tampering or a replaced master key;
        // nothing here catches it, so the caller sees the failure.
        aes.Decrypt(
            Convert.FromBase64String(envelope.Nonce),
            cipher,
            Convert.FromBase64String(envelope.Tag),
            plain);
        var snapshot = JsonSerializer.Deserialize<LocalWorkspaceSnapshot>(plain);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);
        return snapshot;
    }

    public async Task<IReadOnlyList<LocalWorkspaceSnapshot>> GetAllAsync()
    {
        var result = new List<LocalWorkspaceSnapshot>();
        // Index ids whose snapshot is missing are skipped, so a stale index does not fail the
        // whole listing.
        foreach (var id in await LoadIndexAsync())
        {
            var snapshot = await GetAsync(id);
            if (snapshot is not null)
            {
                result.Add(snapshot);
            }
        }

        return result.OrderBy(x => x.Event.StartsUtc).ToList();
    }

    /// <summary>
    /// The first call creates and persists a 256-bit key; deleting the stored key makes every
    /// existing snapshot undecryptable.
    /// </summary>
    private async Task<byte[]> GetKeyAsync()
    {
        var existing = await store.GetAsync(MasterKeyName);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return Convert.FromBase64String(existing);
        }

        var key = RandomNumberGenerator.GetBytes(32);
        await store.SetAsync(MasterKeyName, Convert.ToBase64String(key));
        return key;
    }

    private async Task<List<Guid>> LoadIndexAsync()
    {
        var raw = await store.GetAsync(IndexName);
        return !string.IsNullOrWhiteSpace(raw)
            ? JsonSerializer.Deserialize<List<Guid>>(raw) ?? []
            : [];
    }

    private static string Key(Guid id) => $"buzz.workspace.{id:N}";

    private sealed record CipherEnvelope(string Nonce, string Tag, string CipherText);
}
