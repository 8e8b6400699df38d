using Buzz.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Buzz.SharedUI.Services;

public sealed class SignalRRelayPeerConnectionService(HttpClient http, ILocalStore store, BuzzClient client)
    : IPeerConnectionService
{
    /// <summary>How long a session waits for the peer's next frame before it fails.</summary>
    private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(30);

    // The sessions this device opened or answers; the listener hands on the first frame of any other.
    private readonly ConcurrentDictionary<Guid, bool> sessions = new();

    public async Task<IPeerConnection> ConnectAsync(Guid remoteDeviceId, CancellationToken cancellationToken)
    {
        // Holds up to 64 frames; the hub handler uses TryWrite, so when the buffer is full further
        // frames are dropped rather than awaited.
        var channel = Channel.CreateBounded<SyncProtocolEnvelope>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // The hub may deliver frames for other device pairs; only frames from the remote device
        // addressed to this device are queued.
        var hub = await StartHubAsync(envelope =>
        {
            if (envelope.SourceDeviceId == remoteDeviceId)
            {
                channel.Writer.TryWrite(envelope);
            }
        }, cancellationToken);
        return new SignalRRelayPeerConnection(remoteDeviceId, hub, channel, sessions);
    }

    /// <summary>
    /// Listens on the relay for this device: the first frame of each session that another device
    /// opens with it goes to answer. Disposing the result stops listening.
    /// </summary>
    public async Task<IAsyncDisposable> ListenAsync(Func<SyncProtocolEnvelope, Task> answer, CancellationToken cancellationToken) =>
        await StartHubAsync(envelope =>
        {
            if (sessions.TryAdd(envelope.SessionId, true))
            {
                _ = answer(envelope);
            }
        }, cancellationToken);

    private async Task<HubConnection> StartHubAsync(Action<SyncProtocolEnvelope> onFrame, CancellationToken cancellationToken)
    {
        var token = await store.GetAsync("token");
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Relay sync requires an authenticated SignalR token.");
        var localDeviceId = client.Auth?.DeviceId
            ?? throw new InvalidOperationException("Relay sync requires an authenticated local device.");
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(http.BaseAddress!, "syncRelayHub"),
                options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .WithAutomaticReconnect()
            .Build();
        hub.On<SyncProtocolEnvelope>("SyncRelayFrame", envelope =>
        {
            if (envelope.TargetDeviceId == localDeviceId)
            {
                onFrame(envelope);
            }
        });
        // The handler is registered before starting so no frame arriving right after connect is
        // missed. A failed start or announcement disposes the connection, which has no owner yet.
        try
        {
            await hub.StartAsync(cancellationToken);
            // Presence is announced only after the connection is up; the token is captured once and
            // reused on automatic reconnects.
            await hub.InvokeAsync("AnnouncePresence",
                new HashSet<SyncFeature>
                {
                    SyncFeature.PairingQr,
                    SyncFeature.Metadata,
                    SyncFeature.RatchetMessages,
                    SyncFeature.GroupControl,
                    SyncFeature.SenderKeys
                }, 1, cancellationToken);
        }
        catch
        {
            await hub.DisposeAsync();
            throw;
        }

        return hub;
    }

    private sealed class SignalRRelayPeerConnection(Guid remoteDeviceId, HubConnection hub,
        Channel<SyncProtocolEnvelope> channel, ConcurrentDictionary<Guid, bool> sessions) : IPeerConnection, IAsyncDisposable
    {
        public Guid RemoteDeviceId { get; } = remoteDeviceId;
        public Task SendAsync(SyncProtocolEnvelope envelope, CancellationToken cancellationToken)
        {
            // Known before its first frame goes out, the session's answers are left to this connection.
            sessions.TryAdd(envelope.SessionId, true);
            return hub.InvokeAsync("RelayFrame", envelope, cancellationToken);
        }
        public async Task<SyncProtocolEnvelope> ReceiveAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await channel.Reader.ReadAsync(cancellationToken).AsTask().WaitAsync(ReceiveTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("Das andere Gerät antwortet nicht.");
            }
        }
        public async ValueTask DisposeAsync()
        {
            // Completing the writer first makes pending and later ReceiveAsync calls fail instead
            // of waiting forever.
            channel.Writer.TryComplete();
            await hub.DisposeAsync();
        }
    }
}
