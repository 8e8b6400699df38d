/*
 * Covers the event planner view. One test creates an event with an invited contact and then opens
 * it in its workspace. The other checks that a new create request replaces an open event with the
 * create form. Event creation is verified through the invitee's client, and the workspace through
 * the rendered planner.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.Tests.Screens;

public class EventScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task An_event_with_an_invited_contact_is_created_and_opens_in_its_workspace()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        await using var screen = new ScreenContext(anna);
        var planner = screen.Render<EventPlannerView>();

        // The full-width plus button opens the create form.
        await planner.ClickAsync("＋");
        await planner.ActAsync("input[placeholder='Titel']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Sommerfest" }));
        await planner.ActAsync("input[placeholder='Ort']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Stadtpark" }));
        await planner.TypeAsync("Buzz Kontakte suchen", ben.Email);
        await planner.ActAsync("input[placeholder='Buzz Kontakte suchen']", x => x.KeyUpAsync(new KeyboardEventArgs()));
        await planner.ActAsync(".event-contact input", x => x.ChangeAsync(new ChangeEventArgs { Value = true }));
        // Submitting stores the event on the server, so Ben's event list must hold it right
        // afterwards.
        await planner.ClickAsync("Event verschlüsselt erstellen");

        Assert.Equal("Sommerfest", Assert.Single(await ben.Client.GetEventsAsync()).Title);
        await planner.ActAsync(".event-card", x => x.ClickAsync(new MouseEventArgs()));
        Assert.Equal("Sommerfest", planner.Find(".event-workspace h1").TextContent);
        Assert.Contains("Ort: Stadtpark", planner.Find(".event-overview-card").TextContent);
        // Member names may load after the workspace appears, hence the wait.
        planner.WaitForAssertion(() => Assert.Contains("Ben", planner.FindAll(".event-member-strip span").Select(x => x.TextContent)));
    }

    [Fact]
    public async Task A_new_create_request_shows_the_form_in_place_of_the_open_event()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        // The event is created directly through the client, dated one day ahead, so the view has
        // an existing event to open.
        await anna.Client.CreateEventAsync(new("Sommerfest", null, null, DateTimeOffset.Now.AddDays(1), null, [], true, null, CommunityEventInviteMode.SelectedMembers));
        var eventId = Assert.Single(await anna.Client.GetEventsAsync()).Id;
        await using var screen = new ScreenContext(anna);
        var planner = screen.Render<EventPlannerView>(x => x.Add(c => c.OpenEventId, eventId));
        planner.WaitForElement(".event-workspace");

        // Re-rendering with a CreateRequestId must close the workspace and show exactly one title
        // field.
        planner.Render(x => x.Add(c => c.CreateRequestId, 1));

        Assert.Empty(planner.FindAll(".event-workspace"));
        Assert.Single(planner.FindAll("input[placeholder='Titel']"));
    }
}
