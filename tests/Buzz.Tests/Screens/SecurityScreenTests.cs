using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;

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
        lock (server.State.Sync) Assert.Equal(server.State.Devices[payload.NewDeviceId].Name, security.Find(".pairing-review strong").TextContent);
        await security.ClickAsync("Code bestätigen");

        Assert.Equal("Gerät per Code freigegeben. Die erste Synchronisation kann starten.", security.Find(".pairing-status").TextContent);
        Assert.Equal(2, security.FindAll("article.security-device").Count);
        Assert.True(await second.Client.CompletePairingAsync());
    }
}
