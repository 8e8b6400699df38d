/*
 * Peer transport that refuses both calls, so any sync attempt or session start needing a
 * connection fails with the same InvalidOperationException.
 */
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class UnavailablePeerConnectionService : IPeerConnectionService
{
    public Task<IPeerConnection> ConnectAsync(Guid remoteDeviceId, CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("No peer transport is connected. WebRTC DataChannel or relay transport must be provided by the host app.");
    }

    /// <summary>
    /// With this service, SyncCoordinator's session handler throws when a session starts, leaving
    /// its listener null.
    /// </summary>
    public Task<IAsyncDisposable> ListenAsync(Func<SyncProtocolEnvelope, Task> answer, CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("No peer transport is connected. WebRTC DataChannel or relay transport must be provided by the host app.");
    }
}
