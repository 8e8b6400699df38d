/*
 * Runs the sign-in screen through registration, email verification and sign-in on a fresh device.
 * It also checks that a short password is refused before any request goes out. The verification
 * code is read from the server's outbox with LastCode.
 */
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.Tests.Screens;

public class LoginScreenTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_new_user_registers_verifies_the_address_and_signs_in()
    {
        await using var device = server.NewDevice();
        await using var screen = new ScreenContext(device);
        var login = screen.Render<LoginView>();
        var email = $"clara-{Guid.NewGuid():N}@example.org";

        await login.ClickAsync("Registrieren");
        await login.TypeAsync("Dein Name", "Clara");
        await login.TypeAsync("name@example.com", email);
        await login.TypeAsync("Passwort", "passwort123");
        await login.ClickAsync("Konto erstellen");
        Assert.Contains("wurde eine Verifikation gesendet", login.Find(".error").TextContent);

        await login.TypeAsync("Verifikationstoken", server.LastCode(email));
        await login.ClickAsync("E-Mail bestaetigen");
        Assert.Equal("E-Mail bestaetigt. Du kannst dich jetzt anmelden.", login.Find(".error").TextContent);

        // After verification the primary button is back to sign-in, and clicking it uses the email
        // and password typed earlier.
        Assert.Equal("Anmelden", login.Find("button.primary").TextContent);
        await login.Find("button.primary").ClickAsync(new MouseEventArgs());
        Assert.Equal("Clara", device.Client.Auth?.DisplayName);
    }

    [Fact]
    public async Task A_too_short_password_is_refused_before_anything_is_sent()
    {
        await using var device = server.NewDevice();
        await using var screen = new ScreenContext(device);
        var login = screen.Render<LoginView>();
        var email = $"dora-{Guid.NewGuid():N}@example.org";

        await login.ClickAsync("Registrieren");
        await login.TypeAsync("Dein Name", "Dora");
        await login.TypeAsync("name@example.com", email);
        // Seven characters, one below the eight-character minimum in the expected message.
        await login.TypeAsync("Passwort", "kurz123");
        await login.ClickAsync("Konto erstellen");

        Assert.Equal("Passwort muss mindestens 8 Zeichen lang sein.", login.Find(".error").TextContent);
        // Takes the server state's lock, as the fixture does, before reading the outbox; no mail
        // for this address means nothing was sent.
        lock (server.State.Sync) Assert.DoesNotContain(server.State.Outbox, x => x.Address == email);
    }
}
