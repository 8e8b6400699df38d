/*
 * Declares the service contracts the shared UI codes against: device signing keys and trust,
 * signed sync events with verification, replication policy and tombstones, peer connections for
 * sync sessions, local message and workspace stores, and platform features such as media capture,
 * notifications, QR pairing and calls. ILocalStore is the string key-value layer under several of
 * them. The security log, replication policy and tombstone services in this document each keep one
 * JSON value under a fixed key in it.
 */
using Buzz.Contracts;
using Buzz.Crypto;

namespace Buzz.SharedUI.Services;

/// <summary>
/// Values are plain strings. The implementations in this document treat a null or whitespace result
/// from GetAsync as nothing stored, and they read, change and write back the whole value on each
/// update.
/// </summary>
public interface ILocalStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task RemoveAsync(string key);
}
public interface IDeviceSigningKeyStore
{
    Task<DevicePublicKey> GetOrCreatePublicKeyAsync(CancellationToken cancellationToken);
    Task<byte[]> SignAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
}
public interface IDeviceTrustService
{
    Task<bool> IsTrustedAsync(Guid deviceId, CancellationToken cancellationToken);
    Task<bool> IsRevokedAsync(Guid deviceId, CancellationToken cancellationToken);
    Task<DevicePublicKey?> GetPublicKeyAsync(Guid deviceId, CancellationToken cancellationToken);
}
public interface IEventVerifier
{
    Task<EventVerificationResult> VerifyAsync(SyncEvent syncEvent, CancellationToken cancellationToken);
}
public interface ILocalEventStore
{
    Task<bool> ContainsEventAsync(Guid eventId, CancellationToken cancellationToken);
    Task AppendAsync(SyncEvent syncEvent, CancellationToken cancellationToken);
    /// <summary>
    /// Going by the parameter names, the window excludes fromExclusiveSequence and includes
    /// toInclusiveSequence for one source device, and limit caps how many events come back.
    /// </summary>
    Task<IReadOnlyList<SyncEvent>> GetEventsAsync(
        Guid sourceDeviceId,
        long fromExclusiveSequence,
        long toInclusiveSequence,
        int limit,
        CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<Guid, long>> GetVersionVectorAsync(CancellationToken cancellationToken);
}
/// <summary>
/// The connection is IAsyncDisposable, so whoever gets one from ConnectAsync owns it and should
/// dispose it when the session ends.
/// </summary>
public interface IPeerConnection : IAsyncDisposable
{
    Guid RemoteDeviceId { get; }
    Task SendAsync(SyncProtocolEnvelope envelope, CancellationToken cancellationToken);
    Task<SyncProtocolEnvelope> ReceiveAsync(CancellationToken cancellationToken);
}
public interface IPeerConnectionService
{
    Task<IPeerConnection> ConnectAsync(Guid remoteDeviceId, CancellationToken cancellationToken);
    /// <summary>
    /// Hands the first frame of each session another device opens with this one to answer, until
    /// the result is disposed.
    /// </summary>
    Task<IAsyncDisposable> ListenAsync(Func<SyncProtocolEnvelope, Task> answer, CancellationToken cancellationToken);
}
public interface IReplicationPolicyService
{
    Task<ReplicationPolicy> GetLocalPolicyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The policy is passed in rather than read here, so one GetLocalPolicyAsync result can be
    /// checked against many events.
    /// </summary>
    Task<bool> ShouldReplicateAsync(SyncEvent syncEvent, ReplicationPolicy policy, CancellationToken cancellationToken);
}
public interface ISyncCoordinator
{
    Task<SyncResult> SynchronizeAsync(Guid remoteDeviceId, CancellationToken cancellationToken);
}
public interface ISyncEventFactory
{
    /// <summary>
    /// The payload is passed already encrypted, and the nullable ids may be left null. The
    /// tombstone service in this document ignores delete events whose entity id is null, so a
    /// delete that should leave a tombstone needs one.
    /// </summary>
    Task<SyncEvent> CreateAsync(
    SyncEventType eventType,
    byte[] encryptedPayload,
    Guid? conversationId,
    Guid? entityId,
    Guid? causationEventId,
    Guid? correlationId,
    bool isTombstone,
    CancellationToken cancellationToken);
}
public interface ISyncSecurityLog
{
    /// <summary>
    /// The local implementation keeps only the 200 newest entries by CreatedUtc, so older entries
    /// drop out as new ones arrive.
    /// </summary>
    Task RecordAsync(SyncSecurityLogEntry entry, CancellationToken cancellationToken);
}
public interface ITombstoneService
{
    /// <summary>
    /// In the local implementation, a later delete of the same entity replaces the record but keeps
    /// its acknowledgement set. CanPruneAsync answers true for an entity that has no tombstone.
    /// </summary>
    Task RegisterAsync(SyncEvent deleteEvent, CancellationToken cancellationToken);
    Task<bool> IsDeletedAsync(Guid entityId, CancellationToken cancellationToken);
    Task<bool> CanPruneAsync(Guid entityId, CancellationToken cancellationToken);
}
public interface IEventProjector
{
    Task ApplyAsync(SyncEvent syncEvent, CancellationToken cancellationToken);
}
public interface IRatchetSessionStore
{
    /// <summary>
    /// GetAsync has a nullable result for a device with no saved session, and ClearAsync takes no
    /// device id.
    /// </summary>
    Task<RatchetSession?> GetAsync(Guid remoteDeviceId);
    Task SaveAsync(Guid remoteDeviceId, RatchetSession session);
    Task ClearAsync();
}
/// <summary>
/// Local message records; LoadConversationAsync pages back from the newest with take and skip, 100
/// records by default.
/// </summary>
public interface ILocalMessageStore
{
    Task SaveAsync(LocalMessageRecord message, CancellationToken ct = default);
    Task<IReadOnlyList<LocalMessageRecord>> LoadConversationAsync(Guid conversationId, int take = 100, int skip = 0, CancellationToken ct = default);
    Task<bool> ContainsAsync(Guid messageId, CancellationToken ct = default);
    Task UpdateDeliveryStateAsync(Guid messageId, LocalDeliveryState state, CancellationToken ct = default);
}
public interface IEncryptedWorkspaceStore
{
    Task SaveAsync(LocalWorkspaceSnapshot snapshot);
    Task<LocalWorkspaceSnapshot?> GetAsync(Guid workspaceId);
    Task<IReadOnlyList<LocalWorkspaceSnapshot>> GetAllAsync();
}
public interface IMediaCaptureService
{
    bool SupportsNativeCapture { get; }
    bool IsVoiceRecording { get; }
    Task<CapturedMedia?> CapturePhotoAsync(CancellationToken ct = default);
    Task<CapturedMedia?> PickPhotoAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CapturedMedia>> PickPhotosAsync(CancellationToken ct = default);
    Task<CapturedMedia?> CaptureVideoAsync(CancellationToken ct = default);
    Task<CapturedMedia?> PickVideoAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CapturedMedia>> PickVideosAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CapturedMedia>> PickFilesAsync(CancellationToken ct = default);
    /// <summary>
    /// Start and stop bracket one recording. The stop result is nullable, so callers must handle a
    /// recording that yields no media.
    /// </summary>
    Task StartVoiceRecordingAsync(CancellationToken ct = default);
    Task<CapturedMedia?> StopVoiceRecordingAsync(CancellationToken ct = default);
}
public interface IMediaViewer
{
    Task OpenAsync(string fileName, string mimeType, Stream content, CancellationToken ct = default);
}
public interface IContactBookService
{
    Task<bool> HasPermissionAsync();
    Task<bool> RequestPermissionAsync();
    Task<IReadOnlyList<LocalContactDto>> GetContactsAsync(CancellationToken ct = default);
}
public interface ILocalWipeService
{
    Task SecureWipeAsync(string reason, CancellationToken cancellationToken);
}
public interface IPlatformNotifications
{
    Task SetUnreadAsync(int count);
    Task ShowAsync(string title, string body);
    Task<string?> GetPushTokenAsync();
    string Platform { get; }
    string ClientVersion { get; }
    string ClientVersionLabel { get; }
}
public interface IShareInviteService
{
    Task ShareInviteAsync(string contactDisplayName, string inviteUrl);
}
public interface IStartupLaunchService
{
    bool IsSupported { get; }
    Task<bool> IsEnabledAsync();
    Task SetEnabledAsync(bool enabled);
}
public interface IPairingQrCodeService
{
    string CreateSvg(string payload);
}
public interface IPairingQrScanner
{
    Task<string?> ScanAsync(CancellationToken cancellationToken);
}
public interface IWebRtcService
{
    /// <summary>
    /// LocalSignal carries two strings, the same shape as the type and payload parameters of
    /// HandleSignalAsync.
    /// </summary>
    event Func<string, string, Task>? LocalSignal;
    event Func<string?, Task>? SpeakingHostChanged;
    Task StartLocalMediaAsync(bool video);
    Task CreateOfferAsync();
    Task HandleSignalAsync(string type, string payload);
    Task SetMicrophoneEnabledAsync(bool enabled);
    Task SetCameraEnabledAsync(bool enabled);
    Task UpgradeToVideoAsync();
    Task SetSpeakerphoneEnabledAsync(bool enabled);
    Task ResetAudioRouteAsync();
    Task StartRecordingAsync();
    Task<CapturedMedia?> StopRecordingAsync();
    Task StartTranscriptAsync();
    Task<string?> StopTranscriptAsync();
    Task StartScreenShareAsync();
    Task StopScreenShareAsync();
    Task EndAsync();
}
