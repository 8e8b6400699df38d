/*
 * Builds this device's signed sync events, each stamped with the next per-device sequence number
 * and a Lamport time from a small clock kept as JSON in the local store. A process-wide semaphore
 * makes load, increment, sign and save one step, so concurrent calls cannot take the same number.
 * The signature covers the bytes SyncEventSigning.GetSigningBytes yields for the filled event,
 * signed with the device key store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class SyncEventFactory : ISyncEventFactory
{
    private const string ClockKey = "buzz.sync.localclock";
    /// <summary>
    /// Static, so every factory instance in the process shares it; it serializes this class's
    /// access to the clock.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly ILocalStore store;
    private readonly BuzzClient client;
    private readonly IDeviceSigningKeyStore signingKeys;

    public SyncEventFactory(ILocalStore store, BuzzClient client, IDeviceSigningKeyStore signingKeys)
    {
        this.store = store;
        this.client = client;
        this.signingKeys = signingKeys;
    }

    public async Task<SyncEvent> CreateAsync(
        SyncEventType eventType,
        byte[] encryptedPayload,
        Guid? conversationId,
        Guid? entityId,
        Guid? causationEventId,
        Guid? correlationId,
        bool isTombstone,
        CancellationToken cancellationToken)
    {
        // Auth is checked before taking the gate, so a signed-out call throws without touching the
        // clock.
        var auth = client.Auth ?? throw new InvalidOperationException("Sync events require an authenticated account and device.");
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var clock = await LoadClockAsync();
            clock.DeviceSequenceNumber++;
            // Example: saved {seq 4, Lamport 9} gives seq 5, Lamport max(10, 5) = 10; a new clock
            // {0, 0} gives 1 and 1. Lamport never falls below the sequence number.
            clock.LamportTimestamp = Math.Max(clock.LamportTimestamp + 1, clock.DeviceSequenceNumber);

            var syncEvent = new SyncEvent
            {
                EventId = Guid.NewGuid(),
                AccountId = auth.UserId,
                DeviceId = auth.DeviceId,
                ConversationId = conversationId,
                EntityId = entityId,
                EventType = eventType,
                DeviceSequenceNumber = clock.DeviceSequenceNumber,
                LamportTimestamp = clock.LamportTimestamp,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                EncryptedPayload = encryptedPayload,
                PayloadHash = SHA256.HashData(encryptedPayload),
                CausationEventId = causationEventId,
                CorrelationId = correlationId,
                IsTombstone = isTombstone,
                SchemaVersion = 1
            };

            syncEvent.Signature = await signingKeys.SignAsync(
                SyncEventSigning.GetSigningBytes(syncEvent),
                cancellationToken);
            // The clock is saved only after signing succeeds; if signing throws, the number is not
            // kept and the next event takes it again.
            await store.SetAsync(ClockKey, JsonSerializer.Serialize(clock));
            return syncEvent;
        }
        finally
        {
            Gate.Release();
        }
    }

    private async Task<LocalSyncClock> LoadClockAsync()
    {
        var text = await store.GetAsync(ClockKey);
        if (string.IsNullOrWhiteSpace(text))
        {
            return new LocalSyncClock();
        }

        // Missing or blank text, or JSON null, starts the clock at zero.
        return JsonSerializer.Deserialize<LocalSyncClock>(text) ?? new LocalSyncClock();
    }

    private sealed class LocalSyncClock
    {
        public long DeviceSequenceNumber { get; set; }
        public long LamportTimestamp { get; set; }
    }
}
