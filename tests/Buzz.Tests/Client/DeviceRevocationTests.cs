/*
 * Checks that a client loses its session when the server ends its access. A token revoked straight
 * in the server state fails the next API call with 401 and clears the stored token. A device
 * revoked by another device of the same account signs itself out and removes its keys.
 */
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class DeviceRevocationTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_token_ended_by_the_server_ends_the_session_on_the_next_call()
    {
        await using var device = await server.SignedInUserAsync("Emil");
        var deviceId = device.Client.Auth!.DeviceId;
        var changed = 0;
        device.Client.Changed += () => changed++;
        // The revocation goes straight into the server state, so the client only learns of it on
        // its next request.
        server.State.RevokeTokens(x => x.DeviceId == deviceId);

        var error = await Assert.ThrowsAsync<BuzzApiException>(() => device.Client.GetSyncDevicesAsync());
        Assert.Contains("401", error.Message);
        Assert.Null(device.Client.Auth);
        Assert.Null(await device.Store.GetAsync("token"));
        Assert.True(changed > 0);
    }

    [Fact]
    public async Task A_revoked_device_wipes_itself_and_is_signed_out()
    {
        await using var first = await server.SignedInUserAsync("Frida");
        await using var second = server.NewDevice();
        await second.Client.InitializeAsync();
        await second.Client.LoginAsync(first.Email, "passwort123");
        // The mailed recovery code approves the second device, so it is a full device of the
        // account before it is revoked.
        await second.Client.RequestDeviceRecoveryAsync(first.Email);
        await second.Client.ConfirmDeviceRecoveryAsync(first.Email, server.LastCode(first.Email));
        var secondId = second.Client.Auth!.DeviceId;
        var identity = second.Client.Identity;

        await first.Client.RevokeDeviceAsync(secondId);
        // Revocation reaches the second device asynchronously, so this polls at most 100 times, 50
        // ms apart (about 5 s), and stops as soon as Auth is null.
        for (var i = 0; i < 100 && second.Client.Auth is not null; i++) await Task.Delay(50);

        Assert.Null(second.Client.Auth);
        Assert.NotEqual(identity, second.Client.Identity);
        Assert.Null(await second.Store.GetAsync("buzz.sync.signing.privatekey"));
        Assert.Contains(await first.Client.GetSecurityDevicesAsync(), x => x.DeviceId == secondId && x.IsRevoked);
    }
}
