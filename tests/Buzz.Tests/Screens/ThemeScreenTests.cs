/*
 * Picks dark mode and an accent color in the theme panel. A new ThemeService on the same device
 * store then shows that both choices were persisted.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Components;
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace Buzz.Tests.Screens;

public class ThemeScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_chosen_dark_mode_and_accent_are_kept_for_the_next_start()
    {
        await using var device = server.NewDevice();
        await using var screen = new ScreenContext(device);
        var panel = screen.Render<ThemeSettingsPanel>();

        await panel.ClickAsync("●Dunkel");
        // Index 3 depends on the panel's order of color inputs; the value set there is expected
        // back as the accent.
        await panel.FindAll("input[type=color]")[3].InputAsync(new ChangeEventArgs { Value = "#3366FF" });
        Assert.Equal("mode active", panel.Button("●Dunkel").ClassName);

        var restarted = new ThemeService(device.Store);
        await restarted.LoadAsync();
        Assert.Equal(ThemeMode.Dark, restarted.Current.Mode);
        Assert.Equal("#3366FF", restarted.Current.Accent);
    }
}
