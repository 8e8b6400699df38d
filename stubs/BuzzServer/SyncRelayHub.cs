// Stand-in of the Buzz server (not the real server): relays sync frames between devices of one account.
using Buzz.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

[Authorize]
public sealed class SyncRelayHub(ServerState state) : Hub
{
    public override async Task OnConnectedAsync() =>
        await Groups.AddToGroupAsync(Context.ConnectionId, BuzzHub.DeviceGroup(Context.User!.Caller().DeviceId));

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state.Sync) state.SyncPresence.Remove(Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>The connection's sync features and protocol version, shown in the device directory while it is connected.</summary>
    public void AnnouncePresence(HashSet<SyncFeature> features, int protocolVersion)
    {
        lock (state.Sync) state.SyncPresence[Context.ConnectionId] = (Context.User!.Caller().DeviceId, features, protocolVersion);
    }

    /// <summary>
    /// Passes a frame on to the connections of its target device, an approved device of the same
    /// account; the source is always the calling device.
    /// </summary>
    public async Task RelayFrame(SyncProtocolEnvelope envelope)
    {
        var (userId, deviceId) = Context.User!.Caller();
        lock (state.Sync)
        {
            if (!state.Devices.TryGetValue(envelope.TargetDeviceId, out var target) || target.UserId != userId || !target.Approved || target.Revoked)
            {
                throw new HubException("Das Gerät ist unbekannt.");
            }
        }

        await Clients.Group(BuzzHub.DeviceGroup(envelope.TargetDeviceId)).SendAsync("SyncRelayFrame", envelope with { SourceDeviceId = deviceId });
    }
}

public sealed partial class ServerState
{
    /// <summary>The devices connected to the sync relay, by connection, with what they announced.</summary>
    public Dictionary<string, (Guid DeviceId, HashSet<SyncFeature> Features, int ProtocolVersion)> SyncPresence { get; } = new();
}
