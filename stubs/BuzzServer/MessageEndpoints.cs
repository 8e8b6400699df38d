// Stand-in of the Buzz server (not the real server): conversations, encrypted envelopes per
// recipient device, media blobs and call signals.
using System.Security.Claims;
using Buzz.Contracts;

namespace Buzz.Server;

public static class MessageEndpoints
{
    public static void MapMessageEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/conversations", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Conversations.Values.Where(x => x.Members.Contains(userId)).Select(x => state.ToDto(x, userId)).ToList();
            }
        });
    }
}
