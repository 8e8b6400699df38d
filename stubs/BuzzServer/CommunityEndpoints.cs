// Stand-in of the Buzz server (not the real server): communities, events with tasks, checklists,
// polls and reminders, and news.
using System.Security.Claims;
using Buzz.Contracts;

namespace Buzz.Server;

public static class CommunityEndpoints
{
    public static void MapCommunityEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/communities", (ClaimsPrincipal principal, ServerState state) => new List<CommunityDto>());
    }
}
