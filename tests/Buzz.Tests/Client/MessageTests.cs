/*
 * End-to-end message tests between two signed-in users on the shared server fixture: exchange in
 * both directions with replies, blocking, and recovery from a tampered envelope. Arrival turns the
 * client's MessageAvailable event into a task with a timeout, which MediaTests also uses.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class MessageTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    /// <summary>The next conversation id the client raises MessageAvailable for.</summary>
    internal static Task<Guid> Arrival(BuzzClient client)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the client's event handler.
        var arrived = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MessageAvailable += id =>
        {
            // TrySetResult, not SetResult, because later events for other messages would otherwise
            // throw once the task has completed.
            arrived.TrySetResult(id);
            return Task.CompletedTask;
        };
        // Without this 10-second timeout, a message that never arrives would hang the test instead
        // of failing it with a TimeoutException.
        return arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Two_users_exchange_encrypted_messages_both_ways()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);

        var benArrival = Arrival(ben.Client);
        var sentId = await anna.Client.SendTextAsync(conversationId, "Hallo Ben");
        Assert.Equal(conversationId, await benArrival);
        var received = Assert.Single(await ben.Client.LoadMessagesAsync(conversationId));
        Assert.Equal((sentId, "Hallo Ben", LocalMessageDirection.Incoming), (received.MessageId, received.PlainText, received.Direction));
        Assert.Contains(conversationId, ben.Client.UnreadConversationIds);
        Assert.Equal("Anna", ben.Client.Conversations.Single(x => x.Id == conversationId).Title);

        var annaArrival = Arrival(anna.Client);
        await ben.Client.SendTextAsync(conversationId, "Hallo Anna", received.MessageId);
        await annaArrival;
        var messages = await anna.Client.LoadMessagesAsync(conversationId);
        Assert.Equal(["Hallo Ben", "Hallo Anna"], messages.Select(x => x.PlainText));
        // From Anna's side, her first message is Delivered once Ben has received it.
        Assert.Equal(LocalDeliveryState.Delivered, messages[0].DeliveryState);
        // Ben's reply carries the id of the message it answers, and on Anna's device it is stored
        // as incoming.
        Assert.Equal((received.MessageId, LocalMessageDirection.Incoming), (messages[1].ReplyToMessageId, messages[1].Direction));
    }

    [Fact]
    public async Task A_blocked_conversation_refuses_to_send_and_receives_nothing()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);

        await ben.Client.BlockConversationAsync(conversationId, true);
        // Blocking the conversation marks its other member, Anna, as a blocked user.
        Assert.True(ben.Client.IsUserBlocked(anna.Client.Auth!.UserId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ben.Client.SendTextAsync(conversationId, "Hallo"));
        Assert.Empty(await ben.Client.LoadMessagesAsync(conversationId));

        var fromAnna = await anna.Client.SendTextAsync(conversationId, "Hallo Ben");
        // The server holds no pending envelope for Anna's message, so nothing is queued for the
        // blocking side.
        lock (server.State.Sync) Assert.Empty(server.State.Messages[fromAnna].PendingEnvelopes);
    }

    [Fact]
    public async Task A_tampered_envelope_is_not_stored_and_later_messages_still_arrive()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);
        // Ben goes offline, so Anna's next message stays on the server as a pending envelope that
        // can be altered.
        await ben.DisposeAsync();

        var tamperedId = await anna.Client.SendTextAsync(conversationId, "Geheim");
        lock (server.State.Sync)
        {
            var envelopes = server.State.Messages[tamperedId].PendingEnvelopes;
            var (deviceId, envelope) = envelopes.Single();
            // The ciphertext is replaced by bytes of the same length, so only its content differs
            // and decryption must fail authentication.
            envelopes[deviceId] = envelope with { CipherText = Convert.ToBase64String(new byte[Convert.FromBase64String(envelope.CipherText).Length]) };
        }

        // A new device on Ben's old store stands for a restart that fetches the pending envelopes.
        await using var benAgain = server.NewDevice(ben.Store);
        await benAgain.Client.InitializeAsync();
        Assert.False(await benAgain.Messages.ContainsAsync(tamperedId));

        var arrival = Arrival(benAgain.Client);
        await anna.Client.SendTextAsync(conversationId, "Hallo");
        await arrival;
        // A rejected envelope neither breaks the session nor blocks later messages in the
        // conversation.
        Assert.Equal(["Hallo"], (await benAgain.Client.LoadMessagesAsync(conversationId)).Select(x => x.PlainText));
    }
}
