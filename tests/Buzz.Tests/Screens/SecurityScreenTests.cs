/*
 * Exercises device pairing from the security view of a signed-in first device. Other devices log
 * in to the same account and then expose a pairing payload, which the first device approves by
 * typed code or by pasted payload. The second test checks that the scanned review and the code
 * review are kept apart. Only the most recently reviewed one can be confirmed.
 */
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using System.Text.Json;

namespace Buzz.Tests.Screens;

public class SecurityScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_second_device_is_approved_with_its_eight_digit_code()
    {
        await using var first = await server.SignedInUserAsync("Clara");
        await using var second = server.NewDevice();
        await second.Client.InitializeAsync();
        await second.Client.LoginAsync(first.Email, "passwort123");
        await using var screen = new ScreenContext(first);
        var security = screen.Render<SecurityView>();

        var payload = second.Client.PairingPayload!;

        await security.ActAsync("input[placeholder='12345678']", x => x.ChangeAsync(new ChangeEventArgs { Value = payload.ManualPairingCode }));
        await security.ClickAsync("Code prüfen");
        // The review must show the name the server holds for the device named in the payload.
        lock (server.State.Sync) Assert.Equal(server.State.Devices[payload.NewDeviceId].Name, security.Find(".pairing-review strong").TextContent);
        await security.ClickAsync("Code bestätigen");

        Assert.Equal("Gerät per Code freigegeben. Die erste Synchronisation kann starten.", security.Find(".pairing-status").TextContent);
        Assert.Equal(2, security.FindAll("article.security-device").Count);
        // After approval, the new device can finish pairing.
        Assert.True(await second.Client.CompletePairingAsync());
    }

    [Fact]
    public async Task Only_the_device_shown_for_review_can_be_approved_when_scan_and_code_are_both_used()
    {
        await using var first = await server.SignedInUserAsync("Clara");
        await using var scanned = server.NewDevice();
        await using var typed = server.NewDevice();
        foreach (var device in new[] { scanned, typed })
        {
            await device.Client.InitializeAsync();
            await device.Client.LoginAsync(first.Email, "passwort123");
        }
        await using var screen = new ScreenContext(first);
        var security = screen.Render<SecurityView>();

        // The scan path takes the whole payload, serialized as JSON and pasted into the textarea.
        await security.ActAsync("textarea", x => x.ChangeAsync(new ChangeEventArgs { Value = JsonSerializer.Serialize(scanned.Client.PairingPayload) }));
        await security.ClickAsync("Prüfen");
        Assert.False(security.Button("Bestätigen").HasAttribute("disabled"));
        await security.ActAsync("input[placeholder='12345678']", x => x.ChangeAsync(new ChangeEventArgs { Value = typed.Client.PairingPayload!.ManualPairingCode }));
        await security.ClickAsync("Code prüfen");

        // After the typed code is checked, both buttons of the scanned review are disabled and
        // only the code's confirm button is enabled.
        Assert.True(security.Button("Bestätigen").HasAttribute("disabled"));
        Assert.True(security.Button("Ablehnen").HasAttribute("disabled"));
        Assert.False(security.Button("Code bestätigen").HasAttribute("disabled"));

        // Checking the scan again switches back, which disables the code's confirm button.
        await security.ClickAsync("Prüfen");

        Assert.True(security.Button("Code bestätigen").HasAttribute("disabled"));
    }
}
