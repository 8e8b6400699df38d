/*
 * Checks the profile screen: a saved name and status reach other users through the server and
 * update the own auth state. It also checks that an empty name renders a placeholder initial.
 */
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace Buzz.Tests.Screens;

public class ProfileScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_new_name_and_status_are_saved_and_seen_by_other_users()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        await using var screen = new ScreenContext(anna);
        var profile = screen.Render<ProfileView>();

        // The surrounding spaces must be trimmed, since the saved name is expected to be "Anna
        // Berg".
        await profile.ActAsync("input[placeholder='Dein Name']", x => x.ChangeAsync(new ChangeEventArgs { Value = " Anna Berg " }));
        await profile.ActAsync("textarea[placeholder='Conversations. Secured.']", x => x.ChangeAsync(new ChangeEventArgs { Value = "Im Urlaub" }));
        await profile.ClickAsync("Profil speichern");

        Assert.Equal("Profil gespeichert.", profile.Find(".profile-message").TextContent);
        var seen = await ben.Client.GetPublicProfileAsync(anna.Client.Auth!.UserId);
        Assert.Equal(("Anna Berg", "Im Urlaub"), (seen?.DisplayName, seen?.StatusText));
        Assert.Equal("Anna Berg", anna.Client.Auth.DisplayName);
    }

    [Fact]
    public async Task A_profile_with_an_empty_name_shows_a_placeholder_initial()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        // Empties the name directly in server state under its lock; the refresh then loads it into
        // the client before the profile renders.
        lock (server.State.Sync) server.State.Users[anna.Client.Auth!.UserId].DisplayName = "";
        await anna.Client.RefreshAsync();
        await using var screen = new ScreenContext(anna);

        var profile = screen.Render<ProfileView>();

        Assert.Equal("?", profile.Find(".avatar.profile").TextContent);
    }
}
