/*
 * Checks chat flows through rendered components against the live server. The tests cover starting
 * a chat from the list and sending a text, a quick reaction to a received message, links followed
 * by punctuation, and creating a group. MessageTests.Arrival watches the receiving client and is
 * started before the triggering action, so no arrival is missed. Assertions then check both the
 * result the other client loads from the server and the sender's rendered screen.
 */
using System.Text.Json;
using Buzz.Contracts;
using Buzz.SharedUI.Components;
using Buzz.Tests.Client;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.Tests.Screens;

public class ChatScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_chat_started_from_the_chat_list_carries_a_text_to_the_other_user()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        await using var screen = new ScreenContext(anna);
        var app = screen.Render<BuzzApp>();
        app.WaitForElement("button[title='Neuer Chat']");

        await app.ActAsync("button[title='Neuer Chat']", x => x.ClickAsync(new MouseEventArgs()));
        await app.TypeAsync("Name oder E-Mail", ben.Email);
        await app.ActAsync("form.search", x => x.SubmitAsync());
        await app.ActAsync("article.chat", x => x.ClickAsync(new MouseEventArgs()));
        // Set up before sending; it completes with the conversation the message arrived in, which
        // is then used to load Ben's messages.
        var arrival = MessageTests.Arrival(ben.Client);
        await app.TypeAsync("Gib eine Nachricht ein", "Hallo Ben");
        await app.ActAsync("button.send", x => x.ClickAsync(new MouseEventArgs()));

        // Ben's side must hold exactly one message, carrying the sent text.
        Assert.Equal("Hallo Ben", Assert.Single(await ben.Client.LoadMessagesAsync(await arrival)).PlainText);
        app.WaitForAssertion(() => Assert.Equal("Hallo Ben", app.Find(".bubble-wrap.mine .text-message").TextContent));
    }

    [Fact]
    public async Task A_quick_reaction_on_a_received_message_reaches_its_sender()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await ben.Client.CreateConversationAsync(anna.Client.Auth!.UserId);
        var annaArrival = MessageTests.Arrival(anna.Client);
        var messageId = await ben.Client.SendTextAsync(conversationId, "Hallo Anna");
        // Anna's client must hold the message before her screen renders, so the chat opens with it
        // shown.
        await annaArrival;
        await using var screen = new ScreenContext(anna);
        var chat = screen.Render<ChatView>(x => x.Add(c => c.ConversationId, conversationId));
        chat.WaitForElement(".bubble-wrap.theirs");

        var benArrival = MessageTests.Arrival(ben.Client);
        // Clicks the first quick-reaction suggestion, which sends a reaction message instead of
        // adding a new bubble.
        await chat.ActAsync(".quick-react-suggestions button", x => x.ClickAsync(new MouseEventArgs()));

        await benArrival;
        var reaction = Assert.Single(await ben.Client.LoadMessagesAsync(conversationId), x => x.Type == MessageType.Reaction);
        // The reaction's plain text is JSON naming the message it reacts to, and that must be
        // Ben's original message.
        Assert.Equal(messageId, JsonSerializer.Deserialize<ReactionPayload>(reaction.PlainText)!.MessageId);
        Assert.Contains("1", chat.Find(".reaction-chip").TextContent);
        // The reaction shows as a chip with the count 1 and adds no bubble of its own.
        Assert.Single(chat.FindAll(".bubble-wrap"));
    }

    [Fact]
    public async Task A_link_at_the_end_of_a_sentence_keeps_the_punctuation_after_it()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await ben.Client.CreateConversationAsync(anna.Client.Auth!.UserId);
        var annaArrival = MessageTests.Arrival(anna.Client);
        // One link is followed by a period and one is wrapped in parentheses; neither trailing
        // mark may become part of its link.
        await ben.Client.SendTextAsync(conversationId, "Siehe https://example.com/a. Danke (https://example.com/b)");
        await annaArrival;
        await using var screen = new ScreenContext(anna);
        var chat = screen.Render<ChatView>(x => x.Add(c => c.ConversationId, conversationId));

        chat.WaitForAssertion(() => Assert.Equal("Siehe https://example.com/a. Danke (https://example.com/b)", chat.Find(".bubble-wrap.theirs .text-message").TextContent));
        // Each href must stop before the period or the closing parenthesis.
        Assert.Equal(["https://example.com/a", "https://example.com/b"], chat.FindAll("a.chat-link").Select(x => x.GetAttribute("href")));
    }

    [Fact]
    public async Task A_group_created_from_the_create_menu_is_shared_with_the_ticked_contact()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        await using var screen = new ScreenContext(anna);
        var app = screen.Render<BuzzApp>();
        app.WaitForElement("button[title='Erstellen']");

        await app.ActAsync("button[title='Erstellen']", x => x.ClickAsync(new MouseEventArgs()));
        await app.ClickAsync("Gruppe");
        await app.ActAsync("input[placeholder='Gruppenname']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Wandergruppe" }));
        await app.TypeAsync("Kontakte suchen", ben.Email);
        // Sends a key-up after typing, as a user would, before the checkbox of the found contact
        // is ticked.
        await app.ActAsync("input[placeholder='Kontakte suchen']", x => x.KeyUpAsync(new KeyboardEventArgs()));
        await app.ActAsync(".event-contact input", x => x.ChangeAsync(new ChangeEventArgs { Value = true }));
        await app.ClickAsync("Gruppe erstellen");

        // Ben's conversation list is reloaded from the server, so the group must already be stored
        // with him as a member.
        await ben.Client.RefreshAsync();
        var group = Assert.Single(ben.Client.Conversations);
        Assert.Equal(("Wandergruppe", ConversationKind.Group), (group.Title, group.Kind));
        // The creator's app opens the new group chat, whose header shows the name.
        app.WaitForAssertion(() => Assert.Contains("Wandergruppe", app.Find(".chat-header").TextContent));
    }
}
