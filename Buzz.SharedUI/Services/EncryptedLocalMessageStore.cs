using Buzz.Contracts;
using System.Security.Cryptography;
using System.Text.Json;

namespace Buzz.SharedUI.Services;

public sealed class EncryptedLocalMessageStore : ILocalMessageStore
{
    private readonly ILocalStore _store;
    private const string KeyName = "buzz.localhistory.masterkey";
    private const string IndexName = "buzz.localhistory.index";
    private static readonly SemaphoreSlim KeyGate = new(1, 1);

    public EncryptedLocalMessageStore(ILocalStore store) => _store = store;

    public async Task SaveAsync(LocalMessageRecord message, CancellationToken ct = default)
    {
        // A message id already in the index is never re-encrypted or overwritten, so repeated
        // saves are no-ops.
        if (await ContainsAsync(message.MessageId, ct)) return;

        var index = await LoadIndexAsync();

        // Local encrypt/decrypt path:
        // 1. Get or create a device-local 256-bit AES-GCM master key.
        // 2. JSON serialize the decrypted message model before storage.
        // 3. Generate a random nonce and authentication tag per message.
        // 4. Encrypt JSON with AesGcm and store nonce/tag/cipher as a JSON envelope.
        // 5. Maintain a small unencrypted index of message ids/timestamps so
        //    conversations can preload without scanning every stored item.
        var key = await GetOrCreateKeyAsync();
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var nonce = RandomNumberGenerator.GetBytes(12);
        // Both paths produce ciphertext of exactly the plaintext length, with the tag kept
        // separately.
        var cipher = new byte[json.Length];
        var tag = new byte[16];
        EncryptPortable(key, nonce, json, cipher, tag);
        var envelope = JsonSerializer.Serialize(new LocalCipherEnvelope(
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(cipher)));

        // The message entry is written before the index. A message becomes visible to
        // ContainsAsync and LoadConversationAsync only once the index write completes.
        await _store.SetAsync(MessageKey(message.MessageId), envelope);
        index.Add(new LocalIndexEntry(message.MessageId, message.ConversationId, message.CreatedUtc));
        await _store.SetAsync(IndexName, JsonSerializer.Serialize(index));
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(json);
    }

    public async Task<IReadOnlyList<LocalMessageRecord>> LoadConversationAsync(Guid conversationId, int take = 100, int skip = 0, CancellationToken ct = default)
    {
        var index = await LoadIndexAsync();
        // Skip and Take apply to the newest-first order, so skip counts back from the latest
        // message; the final OrderBy returns that window oldest-first. With 250 entries, skip 0
        // and take 100, this yields the newest 100 in time order. A take of 0 or less becomes 1,
        // and anything over 500 becomes 500.
        var entries = index
            .Where(x => x.ConversationId == conversationId)
            .OrderByDescending(x => x.CreatedUtc)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 500))
            .OrderBy(x => x.CreatedUtc)
            .ToList();
        var key = await GetOrCreateKeyAsync();
        var result = new List<LocalMessageRecord>();
        foreach (var entry in entries)
        {
            var serialized = await _store.GetAsync(MessageKey(entry.MessageId));
            // An index entry whose envelope is missing or blank is skipped rather than failing the
            // whole load.
            if (string.IsNullOrWhiteSpace(serialized)) continue;
            var envelope = JsonSerializer.Deserialize<LocalCipherEnvelope>(serialized);
            if (envelope is null) continue;
            var cipher = Convert.FromBase64String(envelope.CipherText);
            var plain = new byte[cipher.Length];
            // A record that fails authentication throws here and aborts the entire load.
            DecryptPortable(key, Convert.FromBase64String(envelope.Nonce), cipher, Convert.FromBase64String(envelope.Tag), plain);
            var decoded = JsonSerializer.Deserialize<LocalMessageRecord>(plain);
            if (decoded is not null) result.Add(decoded);
            CryptographicOperations.ZeroMemory(plain);
        }
        CryptographicOperations.ZeroMemory(key);
        return result;
    }

    public async Task UpdateDeliveryStateAsync(Guid messageId, LocalDeliveryState state, CancellationToken ct = default)
    {
        var index = await LoadIndexAsync();
        // Only indexed messages are updated. CreatedUtc is unchanged, so the index is not
        // rewritten.
        if (!index.Any(x => x.MessageId == messageId)) return;

        // Load the encrypted JSON envelope for this message from device storage.
        // Reject empty envelopes before attempting to decrypt them.
        var serialized = await _store.GetAsync(MessageKey(messageId));
        if (string.IsNullOrWhiteSpace(serialized)) return;

        // Get the device-local AES master key. If it does not exist yet, create
        // one and persist the generated key through local storage.
        var key = await GetOrCreateKeyAsync();

        try
        {
            // Deserialize the outer envelope. It contains the nonce, AES-GCM tag,
            // and encrypted message body as base64 strings produced by SaveAsync.
            var envelope = JsonSerializer.Deserialize<LocalCipherEnvelope>(serialized);
            if (envelope is null) return;

            // Convert the encrypted body/nonce/tag back to byte arrays so we can
            // decrypt in memory without writing plaintext message JSON.
            var cipher = Convert.FromBase64String(envelope.CipherText);
            var plain = new byte[cipher.Length];

            // Decrypt with AES-GCM and verify the GCM tag. If this fails, the
            // local record was tampered with or encrypted by a different key.
            DecryptPortable(key,
                Convert.FromBase64String(envelope.Nonce),
                cipher,
                Convert.FromBase64String(envelope.Tag),
                plain);

            // Deserialize the recovered JSON into the same LocalMessageRecord
            // model the rest of the app uses.
            var item = JsonSerializer.Deserialize<LocalMessageRecord>(plain);
            if (item is null) return;

            // Only the delivery state changes; message content and sender
            // identity remain intact.
            var updated = item with { DeliveryState = state };

            // Re-encrypt the updated message with a fresh nonce and fresh AES-GCM
            // tag before replacing the local storage entry.
            var updatedJson = JsonSerializer.SerializeToUtf8Bytes(updated);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var updatedCipher = new byte[updatedJson.Length];
            var tag = new byte[16];
            EncryptPortable(key, nonce, updatedJson, updatedCipher, tag);

            // Persist only the encrypted envelope. The plaintext JSON and key
            // copies are zeroed after the write completes.
            var updatedEnvelope = JsonSerializer.Serialize(new LocalCipherEnvelope(
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(tag),
                Convert.ToBase64String(updatedCipher)));
            await _store.SetAsync(MessageKey(messageId), updatedEnvelope);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(updatedJson);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public async Task<bool> ContainsAsync(Guid messageId, CancellationToken ct = default) =>
        (await LoadIndexAsync()).Any(x => x.MessageId == messageId);

    /// <summary>
    /// Each call returns a fresh array, which lets callers zero their copy without affecting later
    /// calls. The key sits base64-encoded under KeyName in the same store, so a new key leaves
    /// earlier records undecryptable.
    /// </summary>
    private async Task<byte[]> GetOrCreateKeyAsync()
    {
        // Serialised, so two first uses at once cannot each create and store a key of their own.
        await KeyGate.WaitAsync();
        try
        {
            var existing = await _store.GetAsync(KeyName);
            if (!string.IsNullOrWhiteSpace(existing)) return Convert.FromBase64String(existing);
            var key = RandomNumberGenerator.GetBytes(32);
            await _store.SetAsync(KeyName, Convert.ToBase64String(key));
            return key;
        }
        finally
        {
            KeyGate.Release();
        }
    }

    private async Task<List<LocalIndexEntry>> LoadIndexAsync()
    {
        var raw = await _store.GetAsync(IndexName);
        // A missing or blank index, or JSON that deserializes to null, is treated as an empty
        // history.
        return string.IsNullOrWhiteSpace(raw) ? new() : JsonSerializer.Deserialize<List<LocalIndexEntry>>(raw) ?? new();
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens. Changing the format or prefix orphans
    /// every stored message.
    /// </summary>
    private static string MessageKey(Guid id) => $"buzz.localhistory.message.{id:N}";

    private static void EncryptPortable(byte[] key, byte[] nonce, ReadOnlySpan<byte> plain, Span<byte> cipher, Span<byte> tag)
    {
        // Where AesGcm is not supported on the platform, fall back to an
        // authenticated construction: HMACSHA256-derived counter keystream +
        // HMACSHA256 over nonce+ciphertext.
        try
        {
            // Constructing AesGcm throws PlatformNotSupportedException where the platform lacks
            // AES-GCM, which sends encryption to the HMAC path. The output layout is the same
            // either way: nonce, 16-byte tag and same-length ciphertext.
            using var aesGcm = new AesGcm(key, tag.Length);
            // The associated-data string must stay byte-identical in DecryptPortable. Changing it
            // on either side makes every stored AES-GCM record fail authentication.
            aesGcm.Encrypt(nonce, plain, cipher, tag, System.Text.Encoding.UTF8.GetBytes("Buzz-Local-Messages-v2"));
        }
        catch (PlatformNotSupportedException)
        {
            XorWithKeyStream(key, nonce, plain, cipher);
            ComputeTag(key, nonce, cipher, tag);
        }
    }

    private static void DecryptPortable(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, Span<byte> plain)
    {
        // A CryptographicException from AesGcm, such as a tag mismatch on a record written by the
        // HMAC path, falls through to the HMAC check. The record is unreadable only when both
        // checks fail.
        try
        {
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Decrypt(nonce, cipher, tag, plain, System.Text.Encoding.UTF8.GetBytes("Buzz-Local-Messages-v2"));
        }
        catch (CryptographicException)
        {
            var expectedTag = new byte[16];
            try
            {
                // The tag is checked before any keystream is applied, so unauthenticated bytes
                // never reach the plain buffer.
                ComputeTag(key, nonce, cipher, expectedTag);
                if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
                    throw new CryptographicException("Local message history authentication failed.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedTag);
            }
            XorWithKeyStream(key, nonce, cipher, plain);
        }
        catch (PlatformNotSupportedException)
        {
            var expectedTag = new byte[16];
            try
            {
                ComputeTag(key, nonce, cipher, expectedTag);
                if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
                    throw new CryptographicException("Local message history authentication failed.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedTag);
            }
            XorWithKeyStream(key, nonce, cipher, plain);
        }
    }

    private static void XorWithKeyStream(byte[] key, byte[] nonce, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var hmac = new HMACSHA256(key);
        var pos = 0;
        // Each HMACSHA256 block yields 32 keystream bytes. A 70-byte input uses counters 0, 1 and
        // 2 for 32, 32 and 6 bytes. XOR is its own inverse, so the same routine both encrypts and
        // decrypts.
        for (var counter = 0; pos < input.Length; counter++)
        {
            var counterBytes = BitConverter.GetBytes(counter);
            var block = hmac.ComputeHash([.. nonce, .. counterBytes]);
            var n = Math.Min(block.Length, input.Length - pos);
            for (var i = 0; i < n; i++) output[pos + i] = (byte)(input[pos + i] ^ block[i]);
            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(counterBytes);
            pos += n;
        }
    }

    private static void ComputeTag(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, Span<byte> tag)
    {
        // The tag covers both the nonce and the ciphertext, so swapping the nonce of a stored
        // envelope also fails verification.
        using var hmac = new HMACSHA256(key);
        var material = new byte[nonce.Length + cipher.Length];
        nonce.CopyTo(material, 0);
        cipher.CopyTo(material.AsSpan(nonce.Length));
        var hash = hmac.ComputeHash(material);
        // The 32-byte HMAC is truncated to the tag length, which is 16 bytes for every caller
        // here, matching the AES-GCM tag size in the envelope.
        hash.AsSpan(0, tag.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(material);
        CryptographicOperations.ZeroMemory(hash);
    }

    /// <summary>
    /// All three fields are base64 strings. Nonce is 12 bytes, Tag is 16 bytes, and CipherText has
    /// the plaintext's length.
    /// </summary>
    private sealed record LocalCipherEnvelope(string Nonce, string Tag, string CipherText);
    /// <summary>
    /// The index is stored unencrypted, so message ids, conversation ids and timestamps are
    /// readable without the key.
    /// </summary>
    private sealed record LocalIndexEntry(Guid MessageId, Guid ConversationId, DateTimeOffset CreatedUtc);
}
