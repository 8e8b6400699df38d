/*
 * Checks that an event workspace created in a conversation is encrypted to the other member and
 * reaches them through SynchronizeAsync, including workspaces created by both members. The event's
 * fields, its id and its conversation id must survive the trip.
 */
using Buzz.Contracts;
using Buzz.Crypto;
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class WorkspaceTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    /// <summary>
    /// Each call builds a new service around the device's HTTP client, client and store. Ratchet
    /// sessions and workspaces therefore carry over between calls only through the device store and
    /// the server.
    /// </summary>
    private static EncryptedWorkspaceService Workspaces(TestDevice device) =>
        new(device.Http, device.Client, new RatchetSessionCrypto(), new RatchetSessionStore(device.Store), new EncryptedWorkspaceStore(device.Store));

    [Fact]
    public async Task An_encrypted_event_workspace_reaches_the_other_member()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);

        var workspaceId = await Workspaces(anna).CreateAsync(conversationId,
            new EventDto(Guid.Empty, null, "Sommerfest", "Grillen", "Garten", DateTimeOffset.UtcNow.AddDays(7), null, BuzzEventLifecycleStatus.Planned));

        // Ben's first sync yields exactly the one workspace Anna created.
        var snapshot = Assert.Single(await Workspaces(ben).SynchronizeAsync());
        Assert.Equal((workspaceId, conversationId, "Sommerfest", "Garten"), (snapshot.WorkspaceId, snapshot.ConversationId, snapshot.Event.Title, snapshot.Event.Location));
        Assert.Equal((workspaceId, (Guid?)conversationId), (snapshot.Event.Id, snapshot.Event.ConversationId));
    }

    [Fact]
    public async Task Workspaces_from_two_sender_devices_both_reach_a_member()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);

        await Workspaces(anna).CreateAsync(conversationId,
            new EventDto(Guid.Empty, null, "Sommerfest", "Grillen", "Garten", DateTimeOffset.UtcNow.AddDays(7), null, BuzzEventLifecycleStatus.Planned));
        // Ben also creates a workspace, so the sync below must handle workspaces from more than
        // one sender.
        await Workspaces(ben).CreateAsync(conversationId,
            new EventDto(Guid.Empty, null, "Wanderung", "Rundweg", "Harz", DateTimeOffset.UtcNow.AddDays(9), null, BuzzEventLifecycleStatus.Planned));
        await Workspaces(anna).CreateAsync(conversationId,
            new EventDto(Guid.Empty, null, "Kino", "Spätvorstellung", "Zentrum", DateTimeOffset.UtcNow.AddDays(3), null, BuzzEventLifecycleStatus.Planned));

        // Titles are sorted because the test does not fix the order in which workspaces arrive.
        var titles = (await Workspaces(ben).SynchronizeAsync()).Select(x => x.Event.Title).Order();
        Assert.Equal(["Kino", "Sommerfest", "Wanderung"], titles);
    }
}
