/*
 * Creates a public community through the app's create menu with one contact ticked, then checks
 * both sides. The creator lands on the community page, and the added member sees the community
 * after a refresh. The visibility select is set by enum name, so the option values must match the
 * CommunityVisibility names.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.Tests.Screens;

public class CommunityScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_community_created_from_the_create_menu_opens_with_the_added_member()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        await using var screen = new ScreenContext(anna);
        var app = screen.Render<BuzzApp>();
        app.WaitForElement("button[title='Erstellen']");

        await app.ActAsync("button[title='Erstellen']", x => x.ClickAsync(new MouseEventArgs()));
        await app.ClickAsync("Community");
        await app.ActAsync("input[placeholder='Community-Name']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Imker" }));
        await app.ActAsync("select", x => x.ChangeAsync(new ChangeEventArgs { Value = nameof(CommunityVisibility.Public) }));
        await app.TypeAsync("Kontakte hinzufügen", ben.Email);
        await app.ActAsync("input[placeholder='Kontakte hinzufügen']", x => x.KeyUpAsync(new KeyboardEventArgs()));
        await app.ActAsync(".event-contact input", x => x.ChangeAsync(new ChangeEventArgs { Value = true }));
        await app.ClickAsync("Community erstellen");

        Assert.Equal("Imker", app.Find(".communities-page .page-head h1").TextContent);
        await ben.Client.RefreshAsync();
        var community = Assert.Single(ben.Client.Communities);
        // A member count of 2 is the creator plus Ben.
        Assert.Equal(("Imker", CommunityVisibility.Public, 2), (community.Name, community.Visibility, community.MemberCount));
    }
}
