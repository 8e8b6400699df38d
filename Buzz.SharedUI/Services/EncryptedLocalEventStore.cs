/*
 * Keeps sync events in a key-value store, with each event AES-GCM encrypted under one locally kept
 * 32-byte key and a single plain JSON index used for lookups. AppendAsync drops duplicates,
 * rejects sequence conflicts and events that fail verification (logging both), then writes the
 * encrypted blob, updates the index and runs the projector. GetEventsAsync filters the index and
 * decrypts only the matching blobs. GetVersionVectorAsync reports the highest sequence seen per
 * device. Where AES-GCM is unavailable or rejects the data, an HMAC-SHA256 keystream with a
 * truncated HMAC tag is used instead.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class EncryptedLocalEventStore : ILocalEventStore
{
    private const string KeyName = "buzz.syncevents.masterkey";
    private const string IndexName = "buzz.syncevents.index";
    /// <summary>
    /// Static, so every instance in the process shares this one lock. It serializes appends so that
    /// the index read, change and write in AppendAsync cannot interleave; the read methods do not
    /// take it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly ILocalStore _store;
    private readonly IEventVerifier _verifier;
    private readonly IEventProjector _projector;
    private readonly ISyncSecurityLog _securityLog;

    public EncryptedLocalEventStore(
        ILocalStore store,
        IEventVerifier verifier,
        IEventProjector projector,
        ISyncSecurityLog securityLog)
    {
        _store = store;
        _verifier = verifier;
        _projector = projector;
        _securityLog = securityLog;
    }

    public async Task<bool> ContainsEventAsync(Guid eventId, CancellationToken cancellationToken)
    {
        var index = await LoadIndexAsync();
        return index.Events.ContainsKey(eventId);
    }

    /// <summary>
    /// Known event IDs return without error, so replaying the same event is a no-op.
    /// </summary>
    public async Task AppendAsync(SyncEvent syncEvent, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var index = await LoadIndexAsync();
            if (index.Events.ContainsKey(syncEvent.EventId)) return;

            // The index maps each (device, sequence) pair to one event ID, so a second event
            // claiming a taken slot is treated as a conflict.
            var sequenceKey = SequenceKey(syncEvent.DeviceId, syncEvent.DeviceSequenceNumber);
            if (index.SequenceIndex.TryGetValue(sequenceKey, out var existingEventId) && existingEventId != syncEvent.EventId)
            {
                await _securityLog.RecordAsync(new SyncSecurityLogEntry(
                    DateTimeOffset.UtcNow,
                    SyncErrorCode.SequenceConflict,
                    syncEvent.DeviceId,
                    syncEvent.EventId,
                    "Same DeviceId and DeviceSequenceNumber with a different EventId."), cancellationToken);
                throw new InvalidOperationException("Potential device compromise: sequence conflict.");
            }

            // Verification runs only after the cheap index checks, so duplicates and conflicts
            // never reach the verifier.
            var verification = await _verifier.VerifyAsync(syncEvent, cancellationToken);
            if (!verification.Success)
            {
                await _securityLog.RecordAsync(new SyncSecurityLogEntry(
                    DateTimeOffset.UtcNow,
                    verification.ErrorCode ?? SyncErrorCode.InvalidSignature,
                    syncEvent.DeviceId,
                    syncEvent.EventId,
                    verification.ErrorMessage ?? "Sync event verification failed."), cancellationToken);
                throw new InvalidOperationException(verification.ErrorMessage ?? "Sync event verification failed.");
            }

            var key = await GetOrCreateKeyAsync();
            try
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(syncEvent);
                // A fresh 12-byte random nonce per event, which AES-GCM requires. The tag is 16
                // bytes, and the ciphertext is the same length as the JSON.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[json.Length];
                var tag = new byte[16];
                EncryptPortable(key, nonce, json, cipher, tag);

                var envelope = new LocalCipherEnvelope(
                    Convert.ToBase64String(nonce),
                    Convert.ToBase64String(tag),
                    Convert.ToBase64String(cipher));
                // The blob is written before the index, so an index entry is only saved once its
                // blob exists. If the index write fails, an orphan blob remains and a retry
                // rewrites it.
                await _store.SetAsync(EventKey(syncEvent.EventId), JsonSerializer.Serialize(envelope));

                index.Events[syncEvent.EventId] = new LocalSyncEventIndexEntry(
                    syncEvent.EventId,
                    syncEvent.AccountId,
                    syncEvent.DeviceId,
                    syncEvent.ConversationId,
                    syncEvent.EntityId,
                    syncEvent.EventType,
                    syncEvent.DeviceSequenceNumber,
                    syncEvent.LamportTimestamp,
                    syncEvent.CreatedAtUtc,
                    syncEvent.PayloadHash);
                index.SequenceIndex[sequenceKey] = syncEvent.EventId;
                // The version vector only moves forward. If the stored value for a device is 5 and
                // an event with sequence 3 arrives, it stays 5.
                if (!index.VersionVector.TryGetValue(syncEvent.DeviceId, out var lastSequence) || syncEvent.DeviceSequenceNumber > lastSequence)
                    index.VersionVector[syncEvent.DeviceId] = syncEvent.DeviceSequenceNumber;
                await _store.SetAsync(IndexName, JsonSerializer.Serialize(index));

                // Projection follows the index save. If it throws, the event stays indexed and a
                // retry returns early at the duplicate check without projecting again.
                await _projector.ApplyAsync(syncEvent, cancellationToken);
                CryptographicOperations.ZeroMemory(json);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns events from one device with sequence in (from, to], ordered by sequence, then
    /// EventId. The limit is clamped: 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public async Task<IReadOnlyList<SyncEvent>> GetEventsAsync(Guid sourceDeviceId, long fromExclusiveSequence, long toInclusiveSequence, int limit, CancellationToken cancellationToken)
    {
        var index = await LoadIndexAsync();
        var candidates = index.Events.Values
            .Where(x => x.DeviceId == sourceDeviceId && x.DeviceSequenceNumber > fromExclusiveSequence && x.DeviceSequenceNumber <= toInclusiveSequence)
            .OrderBy(x => x.DeviceSequenceNumber)
            .ThenBy(x => x.EventId)
            .Take(Math.Clamp(limit, 1, 500))
            .Select(x => x.EventId)
            .ToList();

        var result = new List<SyncEvent>();
        foreach (var id in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stored = await LoadEventAsync(id);
            // Index entries whose blob is missing or empty are skipped, so the list can be shorter
            // than the number of candidates.
            if (stored is not null) result.Add(stored);
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<Guid, long>> GetVersionVectorAsync(CancellationToken cancellationToken)
    {
        var index = await LoadIndexAsync();
        // Returns a copy, so callers cannot change the index dictionary.
        return new Dictionary<Guid, long>(index.VersionVector);
    }

    private async Task<SyncEvent?> LoadEventAsync(Guid eventId)
    {
        var raw = await _store.GetAsync(EventKey(eventId));
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // A null envelope (for example, a stored JSON null) is treated as missing rather than
        // thrown.
        var envelope = JsonSerializer.Deserialize<LocalCipherEnvelope>(raw);
        if (envelope is null)
            return null;

        // The key is read again for each event, so a batch of N events fetches and zeroes it N
        // times.
        var key = await GetOrCreateKeyAsync();
        try
        {
            var cipher = Convert.FromBase64String(envelope.CipherText);
            var plain = new byte[cipher.Length];
            DecryptPortable(key, Convert.FromBase64String(envelope.Nonce), cipher, Convert.FromBase64String(envelope.Tag), plain);
            var result = JsonSerializer.Deserialize<SyncEvent>(plain);
            CryptographicOperations.ZeroMemory(plain);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// On first use, a random 256-bit key is created and persisted under KeyName. Later calls
    /// decode that same value. Callers own the returned array and zero it.
    /// </summary>
    private async Task<byte[]> GetOrCreateKeyAsync()
    {
        var existing = await _store.GetAsync(KeyName);
        if (!string.IsNullOrWhiteSpace(existing))
            return Convert.FromBase64String(existing);

        var key = RandomNumberGenerator.GetBytes(32);
        await _store.SetAsync(KeyName, Convert.ToBase64String(key));
        return key;
    }

    /// <summary>
    /// A missing, blank or null-deserializing index gives an empty one, so the first append starts
    /// from nothing.
    /// </summary>
    private async Task<LocalSyncEventIndex> LoadIndexAsync()
    {
        var raw = await _store.GetAsync(IndexName);
        return !string.IsNullOrWhiteSpace(raw)
            ? JsonSerializer.Deserialize<LocalSyncEventIndex>(raw) ?? new LocalSyncEventIndex()
            : new LocalSyncEventIndex();
    }

    private static string EventKey(Guid id) => $"buzz.syncevents.event.{id:N}";
    /// <summary>
    /// "N" format writes the Guid as 32 hex digits without hyphens, followed by a colon and the
    /// decimal sequence.
    /// </summary>
    private static string SequenceKey(Guid deviceId, long sequence) => $"{deviceId:N}:{sequence}";

    private static void EncryptPortable(byte[] key, byte[] nonce, ReadOnlySpan<byte> plain, Span<byte> cipher, Span<byte> tag)
    {
        try
        {
            using var gcm = new AesGcm(key, tag.Length);
            // The constant bytes are bound as associated data, so decryption must pass the same
            // bytes.
            gcm.Encrypt(nonce, plain, cipher, tag, "Buzz-Local-SyncEvents-v2"u8.ToArray());
        }
        catch (PlatformNotSupportedException)
        {
            XorWithKeyStream(key, nonce, plain, cipher);
            ComputeTag(key, nonce, cipher, tag);
        }
    }

    /// <summary>
    /// When AES-GCM rejects the data (as it does for blobs written by the fallback path) or is
    /// unsupported, the HMAC tag is checked in fixed time. Only if it matches is the keystream XOR
    /// applied; otherwise CryptographicException is thrown.
    /// </summary>
    private static void DecryptPortable(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, Span<byte> plain)
    {
        try
        {
            using var gcm = new AesGcm(key, tag.Length);
            gcm.Decrypt(nonce, cipher, tag, plain, "Buzz-Local-SyncEvents-v2"u8.ToArray());
        }
        catch (CryptographicException)
        {
            var expectedTag = new byte[16];
            try
            {
                ComputeTag(key, nonce, cipher, expectedTag);
                if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
                {
                    throw new CryptographicException("Local sync event store authentication failed.");
                }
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
                {
                    throw new CryptographicException("Local sync event store authentication failed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedTag);
            }

            XorWithKeyStream(key, nonce, cipher, plain);
        }
    }

    /// <summary>
    /// Keystream block i is HMAC-SHA256(key, nonce followed by the 4-byte counter i in platform
    /// byte order), giving 32 bytes. For a 70-byte input, blocks 0, 1 and 2 cover 32, 32 and 6
    /// bytes. The same call both encrypts and decrypts.
    /// </summary>
    private static void XorWithKeyStream(byte[] key, byte[] nonce, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var hmac = new HMACSHA256(key);
        var offset = 0;
        var counter = 0;
        while (offset < input.Length)
        {
            var counterBytes = BitConverter.GetBytes(counter++);
            var block = hmac.ComputeHash(nonce.Concat(counterBytes).ToArray());
            var count = Math.Min(block.Length, input.Length - offset);
            for (var i = 0; i < count; i++)
                output[offset + i] = (byte)(input[offset + i] ^ block[i]);
            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(counterBytes);
            offset += count;
        }
    }

    /// <summary>
    /// The tag is the first tag.Length bytes (16 here) of HMAC-SHA256 over the nonce followed by
    /// the ciphertext, with the same key that drives the keystream.
    /// </summary>
    private static void ComputeTag(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, Span<byte> tag)
    {
        using var hmac = new HMACSHA256(key);
        var data = nonce.Concat(cipher.ToArray()).ToArray();
        var hash = hmac.ComputeHash(data);
        hash.AsSpan(0, tag.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(data);
        CryptographicOperations.ZeroMemory(hash);
    }

    /// <summary>
    /// Each field is Base64. The envelope is stored as JSON under the event's key.
    /// </summary>
    private sealed record LocalCipherEnvelope(string Nonce, string Tag, string CipherText);

    /// <summary>
    /// Serialized whole as one JSON value under IndexName and rewritten on every append.
    /// </summary>
    private sealed class LocalSyncEventIndex
    {
        public Dictionary<Guid, LocalSyncEventIndexEntry> Events { get; set; } = [];

        /// <summary>
        /// Keys come from SequenceKey and values are event IDs. AppendAsync uses this to detect a
        /// different event reusing a device's sequence number.
        /// </summary>
        public Dictionary<string, Guid> SequenceIndex { get; set; } = [];

        public Dictionary<Guid, long> VersionVector { get; set; } = [];
    }

    /// <summary>
    /// Holds unencrypted event metadata so that range queries can filter without decrypting every
    /// blob.
    /// </summary>
    private sealed record LocalSyncEventIndexEntry(
        Guid EventId,
        Guid AccountId,
        Guid DeviceId,
        Guid? ConversationId,
        Guid? EntityId,
        SyncEventType EventType,
        long DeviceSequenceNumber,
        long LamportTimestamp,
        DateTimeOffset CreatedAtUtc,
        byte[] PayloadHash);
}
