using Buzz.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Channels;

namespace Buzz.SharedUI.Services;

public sealed class SignalRRelayPeerConnectionService(HttpClient http, ILocalStore store, BuzzClient client)
    : IPeerConnectionService
{
    public async Task<IPeerConnection> ConnectAsync(Guid remoteDeviceId, CancellationToken cancellationToken)
    {
        var token = await store.GetAsync("token");
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Relay sync requires an authenticated SignalR token.");
        var localDeviceId = client.Auth?.DeviceId
            ?? throw new InvalidOperationException("Relay sync requires an authenticated local device.");
        // Holds up to 64 frames; the hub handler uses TryWrite, so when the buffer is full further
        // frames are dropped rather than awaited.
        var channel = Channel.CreateBounded<SyncProtocolEnvelope>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(http.BaseAddress!, "syncRelayHub"),
                options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .WithAutomaticReconnect()
            .Build();
        // The hub may deliver frames for other device pairs; only frames from the remote device
        // addressed to this device are queued.
        hub.On<SyncProtocolEnvelope>("SyncRelayFrame", envelope =>
        {
            if (envelope.TargetDeviceId == localDeviceId && envelope.SourceDeviceId == remoteDeviceId)
            {
                channel.Writer.TryWrite(envelope);
            }
        });
        // The handler is registered before starting so no frame arriving right after connect is
        // missed.
        await hub.StartAsync(cancellationToken);
        // Presence is announced only after the connection is up; the token is captured once and
        // reused on automatic reconnects.
        await hub.InvokeAsync("AnnouncePresence",
            new HashSet<SyncFeature>
            {
                SyncFeature.Pairing,
                SyncFeature.Metadata,
                SyncFeature.RatchetMessages,
                SyncFeature.GroupControl,
                SyncFeature.SenderKeys
            }, 1, cancellationToken);
        return new SignalRRelayPeerConnection(remoteDeviceId, hub, channel);
    }

    private sealed class SignalRRelayPeerConnection(Guid remoteDeviceId, HubConnection hub,
        Channel<SyncProtocolEnvelope> channel) : IPeerConnection, IAsyncDisposable
    {
        public Guid RemoteDeviceId { get; } = remoteDeviceId;
        public Task SendAsync(SyncProtocolEnvelope envelope, CancellationToken cancellationToken) =>
            hub.InvokeAsync("RelayFrame", envelope, cancellationToken);
        public async Task<SyncProtocolEnvelope> ReceiveAsync(CancellationToken cancellationToken) =>
            await channel.Reader.ReadAsync(cancellationToken);
        public async ValueTask DisposeAsync()
        {
            // Completing the writer first makes pending and later ReceiveAsync calls fail instead
            // of waiting forever.
            channel.Writer.TryComplete();
            await hub.DisposeAsync();
        }
    }
}
