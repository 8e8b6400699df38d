// Stand-in of the Buzz server (not the real server): the app's live hub. Each connection joins the
// groups of its user and of its device; the server pushes BuzzEvents to them.
using Buzz.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

[Authorize]
public sealed class BuzzHub(ServerState state) : Hub
{
    public static string UserGroup(Guid userId) => $"user:{userId:N}";
    public static string DeviceGroup(Guid deviceId) => $"device:{deviceId:N}";

    public override async Task OnConnectedAsync()
    {
        var (userId, deviceId) = Context.User!.Caller();
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(userId));
        await Groups.AddToGroupAsync(Context.ConnectionId, DeviceGroup(deviceId));
    }

    /// <summary>
    /// Passes a call signal on to every device of the conversation's other members, except those
    /// who blocked the conversation or the caller; the sender is always the signed-in user.
    /// </summary>
    public async Task SendCallSignal(CallSignalEvent signal)
    {
        var userId = Context.User!.Caller().UserId;
        List<string> groups;
        lock (state.Sync)
        {
            var conversation = state.MemberConversation(signal.ConversationId, userId) ?? throw new HubException("Unterhaltung nicht gefunden.");
            groups = conversation.Members.Where(x => x != userId && state.Receives(x, conversation, userId)).Select(UserGroup).ToList();
        }

        await Clients.Groups(groups).SendAsync(BuzzEvents.CallSignal, signal with { FromUserId = userId });
    }
}
