/*
 * Drives call flows in rendered screens against the live server with two signed-in users. One side
 * sends call signals through its client while the other side's rendered app reacts. Before the
 * first signal, each test waits for a known element so the app has finished loading. The tests
 * cover the incoming call card, a new offer after an accepted call has ended, a call hung up
 * before any answer, and creating a second meet from a new create request.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.Tests.Screens;

public class CallScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    /// <summary>
    /// A minimal SDP audio offer, with a version line and one audio media line, used as the body of
    /// every offer signal.
    /// </summary>
    private const string AudioOffer = "v=0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\n";

    [Fact]
    public async Task An_incoming_call_in_a_private_chat_names_the_caller()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);
        await using var screen = new ScreenContext(ben);
        var app = screen.Render<BuzzApp>();
        // Waiting for the create button makes sure the app has loaded before Anna's offer is sent.
        app.WaitForElement("button[title='Erstellen']");

        await anna.Client.SendCallSignalAsync(new CallSignalEvent(conversationId, anna.Client.Auth!.UserId, "offer", AudioOffer));

        app.WaitForAssertion(() => Assert.Equal("Anna ruft an", app.Find(".incoming-call-card p").TextContent));
    }

    [Fact]
    public async Task A_second_call_in_the_chat_of_an_accepted_one_rings_and_waits_for_annehmen()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);
        var annaId = anna.Client.Auth!.UserId;
        await using var screen = new ScreenContext(ben);
        var app = screen.Render<BuzzApp>();
        app.WaitForElement("button[title='Erstellen']");
        await anna.Client.SendCallSignalAsync(new CallSignalEvent(conversationId, annaId, "offer", AudioOffer));
        app.WaitForElement(".incoming-call-card");
        await app.ClickAsync("Annehmen");
        app.WaitForElement(".chat-page.call-active");
        // Anna's hangup ends the accepted call; the next assertion waits for the active-call class
        // to disappear.
        await anna.Client.SendCallSignalAsync(new CallSignalEvent(conversationId, annaId, "hangup", ""));
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".chat-page.call-active")));

        // The chat's own handler runs before this one, so the second offer has been through it.
        var handled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.Client.CallSignalReceived += _ => { handled.TrySetResult(); return Task.CompletedTask; };
        // The extra attribute line makes the second offer differ from the first one.
        await anna.Client.SendCallSignalAsync(new CallSignalEvent(conversationId, annaId, "offer", AudioOffer + "a=second\r\n"));
        await handled.Task.WaitAsync(TimeSpan.FromSeconds(10));

        app.WaitForElement(".incoming-call-card");
        // The second call must ring and wait for an answer instead of being joined because of the
        // earlier accepted call.
        Assert.Empty(app.FindAll(".chat-page.call-active"));
    }

    [Fact]
    public async Task A_call_ended_before_anyone_answered_is_recorded_as_missed()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);
        await using var screen = new ScreenContext(anna);
        var chat = screen.Render<ChatView>(x => x.Add(c => c.ConversationId, conversationId));

        // Anna starts a call from the chat header and hangs up before Ben answers.
        await chat.ActAsync("button[title='Anruf']", x => x.ClickAsync(new MouseEventArgs()));
        await chat.ClickAsync("Auflegen");

        // Joins the text of the first two history elements, which hold the call type and its
        // status, and compares them as one string.
        chat.WaitForAssertion(() => Assert.Equal("Audioanruf Verpasst", string.Join(" ", chat.FindAll(".call-history strong, .call-history span").Take(2).Select(x => x.TextContent))));
    }

    [Fact]
    public async Task A_second_create_request_in_the_meet_list_creates_a_new_meet()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var screen = new ScreenContext(anna);
        // CreateRequestId works as a trigger: rendering with a new value asks the list to start a
        // fresh create form.
        var meets = screen.Render<MeetList>(x => x.Add(c => c.CreateRequestId, 1));
        await meets.ActAsync("input[placeholder='Titel']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Planung" }));
        await meets.ClickAsync("Anlegen");
        var firstLink = meets.Find(".copy-row input").GetAttribute("value");

        // After a re-render with a changed id, the title field must be empty and the next Anlegen
        // must produce a different link.
        meets.Render(x => x.Add(c => c.CreateRequestId, 2));

        Assert.Equal("", meets.Find("input[placeholder='Titel']").GetAttribute("value"));
        await meets.ActAsync("input[placeholder='Titel']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Rückblick" }));
        await meets.ClickAsync("Anlegen");
        Assert.NotEqual(firstLink, meets.Find(".copy-row input").GetAttribute("value"));
        // Both meets exist as conversations titled with the prefix; Order makes the check
        // independent of list order.
        Assert.Equal(new[] { "BuzzMeets: Planung", "BuzzMeets: Rückblick" }, anna.Client.Conversations.Select(x => x.Title).Order());
    }
}
