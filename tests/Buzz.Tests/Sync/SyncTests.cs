/*
 * Checks event sync between devices that each run against the shared server fixture. Each test
 * signs devices in through the fixture, wires their sync classes with JoinSyncAsync, pairs or
 * recovers devices under one account, and then inspects the sync results, version vectors and the
 * values each device keeps in its local store. Every reaction event made by NewEventAsync names
 * the one static message id, so events built separately still act on the same reaction.
 */
using System.Text.Json;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Sync;

public class SyncTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    /// <summary>
    /// Shared by every reaction event in the class, so the added and removed events in the second
    /// test target one entity.
    /// </summary>
    private static readonly Guid ReactedMessageId = Guid.NewGuid();

    [Fact]
    public async Task A_sync_between_two_paired_devices_of_one_user_leaves_both_with_all_their_events()
    {
        await using var first = await server.SignedInUserAsync("Greta");
        // The sync classes are wired before login, and JoinSyncAsync initializes the client only
        // after building them.
        var (firstSync, firstEvents) = await JoinSyncAsync(first);
        await using var second = server.NewDevice();
        var (_, secondEvents) = await JoinSyncAsync(second);
        // The second device signs in as the same user, and the first device approves its pairing
        // payload, which makes it a trusted device of that account.
        await second.Client.LoginAsync(first.Email, "passwort123");
        await first.Client.ApprovePairingSessionAsync(second.Client.PairingPayload!);
        Assert.True(await second.Client.CompletePairingAsync());

        var conversationId = await first.Client.CreateGroupConversationAsync("Notizen", []);
        await first.Client.SendTextAsync(conversationId, "Brot kaufen");
        await second.Client.ArchiveConversationAsync(conversationId, true);
        // Each device made its own changes before this sync, so one event should travel each way.
        var result = await firstSync.SynchronizeAsync(second.Client.Auth!.DeviceId, CancellationToken.None);

        Assert.Equal((1, 1), (result.EventsSent, result.EventsReceived));
        var vector = await firstEvents.GetVersionVectorAsync(CancellationToken.None);
        // The version vector is keyed by device id, and after the sync it covers exactly the two
        // paired devices on both sides.
        Assert.Equal(new HashSet<Guid> { first.Client.Auth!.DeviceId, second.Client.Auth.DeviceId }, vector.Keys.ToHashSet());
        Assert.Equal(vector, await secondEvents.GetVersionVectorAsync(CancellationToken.None));
        // The vectors now match, so a repeated sync has nothing to send or receive.
        var again = await firstSync.SynchronizeAsync(second.Client.Auth.DeviceId, CancellationToken.None);
        Assert.Equal((0, 0), (again.EventsSent, again.EventsReceived));
    }

    [Fact]
    public async Task Events_of_unknown_or_revoked_devices_are_rejected_and_logged_a_sync_bringing_one_fails_and_a_replayed_event_is_applied_once()
    {
        await using var first = await server.SignedInUserAsync("Hilde");
        var (sync, events) = await JoinSyncAsync(first);
        // A device of another user, which the first user's trust check does not know.
        await using var stranger = await server.SignedInUserAsync("Ines");
        await using var second = server.NewDevice();
        await second.Client.InitializeAsync();
        await second.Client.LoginAsync(first.Email, "passwort123");
        // The second device joins through recovery with the emailed code instead of through
        // pairing, then signs an event while it is still trusted.
        await second.Client.RequestDeviceRecoveryAsync(first.Email);
        await second.Client.ConfirmDeviceRecoveryAsync(first.Email, server.LastCode(first.Email));
        var strangerEvent = await NewEventAsync(stranger, SyncEventType.ReactionAdded);
        var revokedEvent = await NewEventAsync(second, SyncEventType.ReactionAdded);
        await using var third = server.NewDevice();
        var (_, thirdEvents) = await JoinSyncAsync(third);
        await third.Client.LoginAsync(first.Email, "passwort123");
        await first.Client.ApprovePairingSessionAsync(third.Client.PairingPayload!);
        Assert.True(await third.Client.CompletePairingAsync());
        // The third device stores the event before the revocation, so it later carries an event
        // from a revoked device.
        await thirdEvents.AppendAsync(revokedEvent, CancellationToken.None);
        await first.Client.RevokeDeviceAsync(second.Client.Auth!.DeviceId);

        await Assert.ThrowsAsync<InvalidOperationException>(() => events.AppendAsync(strangerEvent, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => events.AppendAsync(revokedEvent, CancellationToken.None));
        // Rejected events are written as a JSON list under this key, and the list records the
        // event id and the reason.
        var log = JsonSerializer.Deserialize<List<SyncSecurityLogEntry>>((await first.Store.GetAsync("buzz.sync.securitylog"))!)!;
        Assert.Contains(log, x => x.EventId == strangerEvent.EventId && x.ErrorCode == SyncErrorCode.UnknownDevice);
        Assert.Contains(log, x => x.EventId == revokedEvent.EventId && x.ErrorCode == SyncErrorCode.RevokedDevice);
        // The third device took the event before the revocation; a sync that brings it fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sync.SynchronizeAsync(third.Client.Auth!.DeviceId, CancellationToken.None));

        // The reaction is added, removed, and added again by a replay of the first event: it stays removed.
        var added = await NewEventAsync(first, SyncEventType.ReactionAdded);
        var removed = await NewEventAsync(first, SyncEventType.ReactionRemoved);
        // The replayed add comes after the removal, and the projection must not bring the reaction
        // back.
        foreach (var item in new[] { added, removed, added }) await events.AppendAsync(item, CancellationToken.None);
        // The materialized state is read as a raw string, so the check looks for the entity id in
        // "N" form anywhere in it.
        Assert.DoesNotContain(added.EntityId!.Value.ToString("N"), await first.Store.GetAsync("buzz.sync.materialized"));
    }

    /// <summary>The device's sync classes, joined as the program joins them; the session starts (again) after them.</summary>
    private static async Task<(SyncCoordinator Coordinator, EncryptedLocalEventStore Events)> JoinSyncAsync(TestDevice device)
    {
        var (trust, signingKeys) = (new DeviceTrustService(device.Client), new DeviceSigningKeyStore(device.Store));
        // One verifier and one trust service are shared by the event store and the coordinator, so
        // both apply the same device checks.
        var verifier = new EventVerifier(trust);
        var events = new EncryptedLocalEventStore(device.Store, verifier,
            new EventProjector(device.Store, new TombstoneService(device.Store, device.Client)), new LocalSyncSecurityLog(device.Store));
        var coordinator = new SyncCoordinator(device.Client, events, verifier, new ReplicationPolicyService(device.Store, device.Client),
            new SignalRRelayPeerConnectionService(device.Http, device.Store, device.Client),
            new SyncEventFactory(device.Store, device.Client, signingKeys), signingKeys, trust);
        await device.Client.InitializeAsync();
        return (coordinator, events);
    }

    /// <summary>A reaction event of the device on one message, signed with its key.</summary>
    private static Task<SyncEvent> NewEventAsync(TestDevice device, SyncEventType type) =>
        new SyncEventFactory(device.Store, device.Client, new DeviceSigningKeyStore(device.Store))
            .CreateAsync(type, [], null, ReactedMessageId, null, null, false, CancellationToken.None);
}
