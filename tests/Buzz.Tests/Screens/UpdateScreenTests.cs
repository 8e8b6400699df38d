/*
 * Runs the app against a server whose minimum version is far above the app's own. It checks that
 * the required-update alert shows its heading and that version.
 */
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;

namespace Buzz.Tests.Screens;

/// <summary>The server stand-in publishing a minimum version above the app's own.</summary>
public sealed class OutdatedAppServerFixture : BuzzServerFixture
{
    /// <summary>
    /// Passed to the host as a command-line setting after the address.
    /// </summary>
    protected override string[] Settings => ["--Buzz:MinimumVersion=99.0.0"];
}

public class UpdateScreenTests(OutdatedAppServerFixture server) : IClassFixture<OutdatedAppServerFixture>
{
    [Fact]
    public async Task An_app_below_the_servers_minimum_version_shows_that_an_update_is_required()
    {
        await using var device = await server.SignedInUserAsync("Anna");
        await using var screen = new ScreenContext(device);
        var app = screen.Render<BuzzApp>();

        app.WaitForAssertion(() => Assert.Equal("Update erforderlich", app.Find(".update-alert.required span").TextContent));
        Assert.Contains("99.0.0", app.Find(".update-alert.required").TextContent);
    }
}
