/*
 * Runs device-to-device sync of signed events for one account over peer connections, and turns
 * this device's own actions into stored events. The constructor hooks client events: each local
 * action is rebuilt by the event factory and appended, and session changes start or stop a
 * listener that hands incoming openings to AnswerAsync. SynchronizeAsync (initiator) and
 * AnswerAsync (responder) keep one message order: version vectors, the initiator's batches, the
 * responder's batches, then SyncCompleted each way. Each batch waits for an EventBatchAck before
 * the next is sent. Messages go out through SendAsync, which signs them, and come in through
 * ReadPayloadAsync, which checks type and signature before deserializing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class SyncCoordinator : ISyncCoordinator
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; SendAsync and
    /// ReadPayloadAsync share these options so payloads round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly BuzzClient client;
    private readonly ILocalEventStore eventStore;
    private readonly IEventVerifier verifier;
    private readonly IReplicationPolicyService policyService;
    private readonly IPeerConnectionService peerConnections;
    private readonly ISyncEventFactory eventFactory;
    private readonly IDeviceSigningKeyStore signingKeys;
    private readonly IDeviceTrustService trust;
    /// <summary>
    /// Handle for the current incoming-sync listener; replaced or cleared on each session change
    /// and null while no session runs.
    /// </summary>
    private IAsyncDisposable? listener;

    /// <summary>
    /// Records this device's actions as signed events and, while a session runs, answers the syncs
    /// that the account's other devices open with this one.
    /// </summary>
    public SyncCoordinator(
        BuzzClient client,
        ILocalEventStore eventStore,
        IEventVerifier verifier,
        IReplicationPolicyService policyService,
        IPeerConnectionService peerConnections,
        ISyncEventFactory eventFactory,
        IDeviceSigningKeyStore signingKeys,
        IDeviceTrustService trust)
    {
        this.client = client;
        this.eventStore = eventStore;
        this.verifier = verifier;
        this.policyService = policyService;
        this.peerConnections = peerConnections;
        this.eventFactory = eventFactory;
        this.signingKeys = signingKeys;
        this.trust = trust;
        client.LocalSyncEvent += RecordAsync;
        client.SessionChanged += ListenAsync;
    }

    /// <summary>
    /// The action's type, payload and links go to the factory, which assigns a fresh id, this
    /// device's next sequence number and Lamport time and a signature; only that rebuilt event is
    /// stored. CancellationToken.None keeps recording from being cut short.
    /// </summary>
    private async Task RecordAsync(SyncEvent action) =>
        await eventStore.AppendAsync(await eventFactory.CreateAsync(action.EventType, action.EncryptedPayload, action.ConversationId,
            action.EntityId, action.CausationEventId, action.CorrelationId, action.IsTombstone, CancellationToken.None), CancellationToken.None);

    private async Task ListenAsync(bool running)
    {
        // The old listener is disposed first so at most one is held; with running false the field
        // ends null, with true the new listener answers each opening through AnswerAsync.
        if (listener is not null) await listener.DisposeAsync();
        listener = running ? await peerConnections.ListenAsync(opening => AnswerAsync(opening, CancellationToken.None), CancellationToken.None) : null;
    }

    public async Task<SyncResult> SynchronizeAsync(Guid remoteDeviceId, CancellationToken cancellationToken)
    {
        // A fresh session id per call; AnswerAsync takes it from the opening envelope, so both
        // ends tag their messages with it.
        var sessionId = Guid.NewGuid();
        var auth = client.Auth ?? throw new InvalidOperationException("Sync requires an authenticated local device.");
        var localDeviceId = auth.DeviceId;

        // The connection is disposed when the method leaves, whether the sync completes or throws
        // part-way.
        await using var peer = await peerConnections.ConnectAsync(remoteDeviceId, cancellationToken);

        var localVector = await eventStore.GetVersionVectorAsync(cancellationToken);
        // This vector is the opening envelope that AnswerAsync reads as a VersionVectorResponse.
        await SendAsync(
            peer,
            sessionId,
            localDeviceId,
            remoteDeviceId,
            SyncProtocolMessageType.VersionVectorResponse,
            new VersionVectorResponse(auth.UserId, null, localVector),
            cancellationToken);

        var remoteEnvelope = await peer.ReceiveAsync(cancellationToken);
        var remote = await ReadPayloadAsync<VersionVectorResponse>(remoteEnvelope, SyncProtocolMessageType.VersionVectorResponse, cancellationToken);
        var localPolicy = await policyService.GetLocalPolicyAsync(cancellationToken);

        // Pushes first: AnswerAsync receives before it sends, so swapping this step with the
        // receive below would leave both sides waiting to receive.
        var sent = await SendMissingEventsAsync(
            peer,
            sessionId,
            localDeviceId,
            remoteDeviceId,
            remote.VersionVector,
            localVector,
            localPolicy,
            cancellationToken);

        // A null device count means batches are taken until the responder's SyncCompleted arrives.
        var received = await ReceiveEventBatchesAsync(
            peer,
            sessionId,
            localDeviceId,
            remoteDeviceId,
            null,
            cancellationToken);

        // Read after receiving, so the returned vector includes events just appended from the
        // peer.
        var resultingVector = await eventStore.GetVersionVectorAsync(cancellationToken);
        await SendAsync(
            peer,
            sessionId,
            localDeviceId,
            remoteDeviceId,
            SyncProtocolMessageType.SyncCompleted,
            new SyncCompleted(sessionId, sent, received, 0, 0, DateTimeOffset.UtcNow),
            cancellationToken);

        // Success is true whenever the exchange gets this far; a failure earlier leaves as an
        // exception instead.
        return new SyncResult(
            sessionId,
            remoteDeviceId,
            true,
            sent,
            received,
            resultingVector,
            null);
    }

    /// <summary>
    /// The other side of SynchronizeAsync, for a session another device of the account opened:
    /// answers its vector with this device's, takes its batches, sends what it lacks and closes
    /// with SyncCompleted.
    /// </summary>
    private async Task AnswerAsync(SyncProtocolEnvelope opening, CancellationToken cancellationToken)
    {
        var auth = client.Auth ?? throw new InvalidOperationException("Sync requires an authenticated local device.");
        // The opening's source device becomes the target of every reply and the device whose key
        // ReadPayloadAsync checks.
        var (sessionId, remoteDeviceId) = (opening.SessionId, opening.SourceDeviceId);
        // The opening is checked for type and signature before any connection is made back to its
        // sender.
        var remote = await ReadPayloadAsync<VersionVectorResponse>(opening, SyncProtocolMessageType.VersionVectorResponse, cancellationToken);
        await using var peer = await peerConnections.ConnectAsync(remoteDeviceId, cancellationToken);

        // localVector also sets how many devices to wait for below: remote {A:5, B:2} against
        // local {A:3, B:2} counts only A, so one final batch ends the receive; a count of 0 skips
        // receiving.
        var localVector = await eventStore.GetVersionVectorAsync(cancellationToken);
        await SendAsync(
            peer,
            sessionId,
            auth.DeviceId,
            remoteDeviceId,
            SyncProtocolMessageType.VersionVectorResponse,
            new VersionVectorResponse(auth.UserId, null, localVector),
            cancellationToken);

        // The initiator sends each device it holds more of, the last batch of each without HasMore.
        var received = await ReceiveEventBatchesAsync(
            peer,
            sessionId,
            auth.DeviceId,
            remoteDeviceId,
            remote.VersionVector.Count(x => x.Value > localVector.GetValueOrDefault(x.Key)),
            cancellationToken);

        // Sent only after receiving, matching SynchronizeAsync, which pushes first. It uses the
        // vectors read before receiving, so events just taken from the initiator are at or below
        // its own vector and are not sent back.
        var sent = await SendMissingEventsAsync(
            peer,
            sessionId,
            auth.DeviceId,
            remoteDeviceId,
            remote.VersionVector,
            localVector,
            await policyService.GetLocalPolicyAsync(cancellationToken),
            cancellationToken);

        await SendAsync(
            peer,
            sessionId,
            auth.DeviceId,
            remoteDeviceId,
            SyncProtocolMessageType.SyncCompleted,
            new SyncCompleted(sessionId, sent, received, 0, 0, DateTimeOffset.UtcNow),
            cancellationToken);
        // Waits for the initiator's closing SyncCompleted, verified like any other message, before
        // the connection is disposed.
        await ReadPayloadAsync<SyncCompleted>(await peer.ReceiveAsync(cancellationToken), SyncProtocolMessageType.SyncCompleted, cancellationToken);
    }

    private async Task<int> SendMissingEventsAsync(
        IPeerConnection peer,
        Guid sessionId,
        Guid localDeviceId,
        Guid remoteDeviceId,
        IReadOnlyDictionary<Guid, long> remoteVector,
        IReadOnlyDictionary<Guid, long> localVector,
        ReplicationPolicy policy,
        CancellationToken cancellationToken)
    {
        var sent = 0;

        // Devices are handled one after another in Guid order.
        foreach (var (deviceId, localSequence) in localVector.OrderBy(x => x.Key))
        {
            // A device absent from the remote vector reads as 0, so its events are sent from the
            // start.
            remoteVector.TryGetValue(deviceId, out var remoteSequence);
            if (localSequence <= remoteSequence)
            {
                continue;
            }

            // cursor holds the last sequence number sent. Example with local 250, remote 0, all
            // events replicable and pages of the 100 events after the cursor: batches end at 100
            // and 200 with HasMore, then 250 without, and sent grows by 250.
            var cursor = remoteSequence;
            while (cursor < localSequence)
            {
                // Policy filtering happens per page, so a batch can be shorter than the page or
                // empty.
                var candidates = await eventStore.GetEventsAsync(deviceId, cursor, localSequence, 100, cancellationToken);
                var replicable = new List<SyncEvent>();
                foreach (var item in candidates)
                {
                    if (await policyService.ShouldReplicateAsync(item, policy, cancellationToken))
                    {
                        replicable.Add(item);
                    }
                }

                // When the policy holds back the rest, an empty batch without HasMore closes the device.
                var batch = new EventBatch(
                    Guid.NewGuid(),
                    null,
                    replicable,
                    replicable.Count > 0 && replicable[^1].DeviceSequenceNumber < localSequence);

                await SendAsync(peer, sessionId, localDeviceId, remoteDeviceId, SyncProtocolMessageType.EventBatch, batch, cancellationToken);
                // Each batch is acknowledged before the next page is read; a rejection stops the
                // whole sync with the peer's message or code.
                var ackEnvelope = await peer.ReceiveAsync(cancellationToken);
                var ack = await ReadPayloadAsync<EventBatchAck>(ackEnvelope, SyncProtocolMessageType.EventBatchAck, cancellationToken);
                if (!ack.Accepted)
                {
                    throw new InvalidOperationException(ack.ErrorMessage ?? $"Event batch rejected: {ack.ErrorCode}");
                }

                // An empty batch has already told the peer this device is done, so the loop leaves
                // instead of refetching from the same cursor.
                if (replicable.Count == 0)
                {
                    break;
                }

                sent += replicable.Count;
                // Advancing to the last sent event, not the last fetched, means events filtered
                // out after it are fetched and filtered again on the next page.
                cursor = replicable[^1].DeviceSequenceNumber;
            }
        }

        return sent;
    }

    /// <summary>
    /// Takes batches until SyncCompleted or, when devices is given, until that many devices have
    /// sent their last batch. A batch with an event that fails verification is refused and the
    /// sync fails.
    /// </summary>
    private async Task<int> ReceiveEventBatchesAsync(
        IPeerConnection peer,
        Guid sessionId,
        Guid localDeviceId,
        Guid remoteDeviceId,
        int? devices,
        CancellationToken cancellationToken)
    {
        var received = 0;
        // With devices null, decrementing leaves it null, so this stays true until SyncCompleted;
        // with a count it ends once that many final batches have arrived.
        while (devices != 0)
        {
            var envelope = await peer.ReceiveAsync(cancellationToken);
            // SyncCompleted is recognised by type alone and ends the loop without its payload
            // being read.
            if (envelope.MessageType == SyncProtocolMessageType.SyncCompleted)
            {
                break;
            }

            var batch = await ReadPayloadAsync<EventBatch>(envelope, SyncProtocolMessageType.EventBatch, cancellationToken);
            foreach (var item in batch.Events)
            {
                // Events are verified and appended one at a time, so those before a failing event
                // in the same batch stay stored.
                var verification = await verifier.VerifyAsync(item, cancellationToken);
                if (!verification.Success)
                {
                    // The refusal carries this device's current vector and the verifier's code and
                    // message, and then this side throws as well.
                    var rejectedVector = await eventStore.GetVersionVectorAsync(cancellationToken);
                    await SendAsync(
                        peer,
                        sessionId,
                        localDeviceId,
                        remoteDeviceId,
                        SyncProtocolMessageType.EventBatchAck,
                        new EventBatchAck(
                            batch.BatchId,
                            false,
                            rejectedVector,
                            verification.ErrorCode,
                            verification.ErrorMessage),
                        cancellationToken);
                    throw new InvalidOperationException(verification.ErrorMessage ?? $"Sync event rejected: {verification.ErrorCode}");
                }

                await eventStore.AppendAsync(item, cancellationToken);
                received++;
            }

            // The ack reports the vector after this batch's appends; the sending side acts only on
            // Accepted.
            var version = await eventStore.GetVersionVectorAsync(cancellationToken);
            await SendAsync(
                peer,
                sessionId,
                localDeviceId,
                remoteDeviceId,
                SyncProtocolMessageType.EventBatchAck,
                new EventBatchAck(batch.BatchId, true, version, null, null),
                cancellationToken);
            if (!batch.HasMore)
            {
                devices--;
            }
        }

        return received;
    }

    private async Task SendAsync<TPayload>(
        IPeerConnection peer,
        Guid sessionId,
        Guid sourceDeviceId,
        Guid targetDeviceId,
        SyncProtocolMessageType messageType,
        TPayload payload,
        CancellationToken cancellationToken)
    {
        // The payload is serialized to UTF-8 JSON and carried as is in the envelope.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

        // A new random 12-byte nonce per message goes into both the signed bytes and the envelope.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The tag is this device's signature of nonce and payload, checked by the peer against the
        // device's signing key in the account's device list.
        var tag = await signingKeys.SignAsync(nonce.Concat(plaintext).ToArray(), cancellationToken);

        var envelope = new SyncProtocolEnvelope(
            sessionId,
            sourceDeviceId,
            targetDeviceId,
            1,
            messageType,
            DateTimeOffset.UtcNow,
            nonce,
            plaintext,
            tag);
        await peer.SendAsync(envelope, cancellationToken);
    }

    private async Task<TPayload> ReadPayloadAsync<TPayload>(SyncProtocolEnvelope envelope, SyncProtocolMessageType expectedType, CancellationToken cancellationToken)
    {
        // Type is checked before any key lookup or signature work, so an out-of-order message
        // fails at once with both types named.
        if (envelope.MessageType != expectedType)
        {
            throw new InvalidOperationException($"Expected {expectedType}, received {envelope.MessageType}.");
        }

        // The key is looked up by the envelope's own SourceDeviceId; an unknown device and a bad
        // signature give the same exception text.
        var publicKey = await trust.GetPublicKeyAsync(envelope.SourceDeviceId, cancellationToken)
            ?? throw new CryptographicException("Sync protocol envelope authentication failed.");
        using var ecdsa = ECDsa.Create();
        // Key material is read as DER SubjectPublicKeyInfo, the form GetOrCreatePublicKeyAsync
        // exports, and VerifyData uses SHA-256 with the default P1363 format that SignData
        // produces.
        ecdsa.ImportSubjectPublicKeyInfo(publicKey.KeyMaterial, out _);
        if (!ecdsa.VerifyData(envelope.Nonce.Concat(envelope.Payload).ToArray(), envelope.AuthenticationTag, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("Sync protocol envelope authentication failed.");
        }

        // A payload of JSON null deserializes to null and becomes an exception here.
        return JsonSerializer.Deserialize<TPayload>(envelope.Payload, JsonOptions)
            ?? throw new InvalidOperationException("Sync protocol payload is empty.");
    }
}
