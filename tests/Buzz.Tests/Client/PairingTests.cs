/*
 * Pairing tests: after login, a new device of an existing account stays unpaired. The API refuses
 * it with 403 until the first device approves its QR payload or a code mailed to the account
 * confirms it. Then both device lists include it.
 */
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class PairingTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task A_second_device_waits_until_the_first_approves_its_QR_payload()
    {
        await using var first = await server.SignedInUserAsync("Clara");
        await using var second = server.NewDevice();
        await second.Client.InitializeAsync();
        await second.Client.LoginAsync(first.Email, "passwort123");

        Assert.True(second.Client.PairingRequired);
        var payload = second.Client.PairingPayload!;
        // False while the session is still unapproved. The call may be repeated and later returns
        // true.
        Assert.False(await second.Client.CompletePairingAsync());
        // An unpaired device is signed in, but the server refuses its API calls with 403 rather
        // than 401.
        var refused = await Assert.ThrowsAsync<BuzzApiException>(() => second.Client.GetSecurityDevicesAsync());
        Assert.Contains("403", refused.Message);

        await first.Client.RefreshPendingPairingApprovalCountAsync();
        Assert.Equal(1, first.Client.PendingPairingApprovalCount);
        // The first device reads the pairing session from the same payload the second device would
        // show as a QR code.
        Assert.Equal(payload.NewDeviceId, (await first.Client.GetPairingSessionAsync(payload)).NewDeviceId);
        await first.Client.ApprovePairingSessionAsync(payload);

        Assert.True(await second.Client.CompletePairingAsync());
        Assert.False(second.Client.PairingRequired);
        Assert.Null(second.Client.PairingPayload);
        // Approval clears the first device's pending count without another refresh.
        Assert.Equal(0, first.Client.PendingPairingApprovalCount);
        var devices = await first.Client.GetSecurityDevicesAsync();
        var syncDevices = await first.Client.GetSyncDevicesAsync();
        // The security list and the sync list name the same devices in the same order.
        Assert.Equal(devices.Select(x => x.DeviceId), syncDevices.Select(x => x.DeviceId));
        Assert.Contains(payload.NewDeviceId, devices.Select(x => x.DeviceId));
    }

    [Fact]
    public async Task A_waiting_device_is_approved_by_a_code_mailed_to_the_account()
    {
        await using var first = await server.SignedInUserAsync("Dirk");
        await using var second = server.NewDevice();
        await second.Client.InitializeAsync();
        await second.Client.LoginAsync(first.Email, "passwort123");

        await second.Client.RequestDeviceRecoveryAsync(first.Email);
        // A wrong code is rejected, and the right one still works afterwards.
        await Assert.ThrowsAsync<BuzzApiException>(() => second.Client.ConfirmDeviceRecoveryAsync(first.Email, "000000x"));
        // LastCode reads the code the server mailed to this address.
        await second.Client.ConfirmDeviceRecoveryAsync(first.Email, server.LastCode(first.Email));

        Assert.False(second.Client.PairingRequired);
        Assert.Equal("Dirk", second.Client.Profile?.DisplayName);
    }
}
