// Stand-in of the Buzz server (not the real server): relays sync frames between devices of one account.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

[Authorize]
public sealed class SyncRelayHub : Hub
{
}
