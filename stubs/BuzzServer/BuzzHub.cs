// Stand-in of the Buzz server (not the real server): the app's live hub. Each connection joins the
// groups of its user and of its device; the server pushes BuzzEvents to them.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

[Authorize]
public sealed class BuzzHub : Hub
{
    public static string UserGroup(Guid userId) => $"user:{userId:N}";
    public static string DeviceGroup(Guid deviceId) => $"device:{deviceId:N}";

    public override async Task OnConnectedAsync()
    {
        var (userId, deviceId) = Context.User!.Caller();
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(userId));
        await Groups.AddToGroupAsync(Context.ConnectionId, DeviceGroup(deviceId));
    }
}
