namespace Buzz.Contracts;

/// <summary>
/// Errors returned by the sync protocol.
/// </summary>
public sealed record SyncError(
    SyncErrorCode Code,
    string Message,
    Guid? RelatedEventId = null,
    Guid? RelatedDeviceId = null);

/// <summary>
/// Emitted when one device learns that another device has been revoked.
/// </summary>
public sealed record DeviceRevokedNotice(
    Guid RevokedDeviceId,
    Guid RevocationEventId,
    DateTimeOffset RevokedUtc);

/// <summary>
/// Revocation status for the attached-devices UI.
/// </summary>
public sealed record DeviceRevocationStatusDto(
    Guid DeviceId,
    bool Revoked,
    DateTimeOffset? RevokedUtc,
    string? Reason,
    bool PairingApproved = true);

/// <summary>
/// Per-device replication policy.
/// </summary>
public sealed class ReplicationPolicy
{
    public Guid DeviceId { get; set; }

    // Default-on: an enabled device receives media, unread and archived state.
    public bool DownloadMedia { get; set; } = true;
    public bool SyncReadState { get; set; } = true;
    public bool SyncArchivedState { get; set; } = true;
    /// <summary>
    /// Both sets start empty, and the class never checks them against each other, so the same id
    /// can be in both; which one takes precedence is decided by whatever code reads the policy.
    /// </summary>
    public HashSet<Guid> IncludedConversationIds { get; set; } = new();
    public HashSet<Guid> ExcludedConversationIds { get; set; } = new();

    /// <summary>
    /// Null means no limit is set here. Zero and negative values are not rejected by this class.
    /// </summary>
    public int? HistoryRetentionDays { get; set; }
    /// <summary>
    /// Null means no size cap. The value is a count of bytes, so a 10 MB cap is 10 * 1024 * 1024 =
    /// 10485760.
    /// </summary>
    public long? MaximumAttachmentSizeBytes { get; set; }
    /// <summary>
    /// Defaults to false, unlike the other switches, so media is not held back to Wi-Fi unless
    /// asked.
    /// </summary>
    public bool WifiOnlyMedia { get; set; }
    public bool AutomaticSync { get; set; } = true;
}

/// <summary>
/// One successful or partial synchronization session.
/// </summary>
public sealed record SyncResult(
    Guid SessionId,
    Guid RemoteDeviceId,
    bool Success,
    int EventsSent,
    int EventsReceived,
    IReadOnlyDictionary<Guid, long> VersionVector,
    SyncError? Error = null);

/// <summary>
/// Result of verifying a replication event.
/// </summary>
public sealed record EventVerificationResult(
    bool Success,
    SyncErrorCode? ErrorCode = null,
    string? ErrorMessage = null);
