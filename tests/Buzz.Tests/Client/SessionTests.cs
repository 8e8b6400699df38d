/*
 * Session tests: a signed-in user's session and profile come back from the device store after a
 * restart, and a wrong password is refused with 401 while leaving the client signed out.
 */
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class SessionTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_registered_user_signs_in_and_the_session_survives_a_restart()
    {
        await using var device = await server.SignedInUserAsync("Anna");
        Assert.Equal("Anna", device.Client.Auth!.DisplayName);
        Assert.False(device.Client.PairingRequired);

        // Reusing the store simulates a restart. InitializeAsync restores the session from it
        // without logging in again.
        await using var restarted = server.NewDevice(device.Store);
        await restarted.Client.InitializeAsync();
        Assert.Equal(device.Client.Auth.UserId, restarted.Client.Auth?.UserId);
        Assert.Equal("Anna", restarted.Client.Profile?.DisplayName);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_401()
    {
        await using var device = await server.SignedInUserAsync("Ben");
        await using var other = server.NewDevice();
        await other.Client.InitializeAsync();

        // ThrowsAnyAsync also accepts exceptions derived from HttpRequestException.
        var error = await Assert.ThrowsAnyAsync<HttpRequestException>(() => other.Client.LoginAsync(device.Email, "falsch123"));
        Assert.Contains("401", error.Message);
        Assert.Null(other.Client.Auth);
    }
}
