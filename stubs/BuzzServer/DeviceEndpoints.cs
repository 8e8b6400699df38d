// Stand-in of the Buzz server (not the real server): device status, pairing, recovery and the
// device lists of an account.
using System.Security.Claims;
using Buzz.Contracts;

namespace Buzz.Server;

public static class DeviceEndpoints
{
    public static void MapDeviceEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/devices/current/status", (ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                var device = state.Devices[principal.Caller().DeviceId];
                return new DeviceRevocationStatusDto(device.Id, device.Revoked, device.RevokedUtc, null, device.Approved);
            }
        });

        api.MapGet("/pairing/pending-count", (ClaimsPrincipal principal, ServerState state) => new PairingApprovalBadgeDto(0));
    }
}
