/*
 * Declares short-backed enums for sync error codes, sync event types, sync features, per-item
 * replication states and sync protocol message types. Every member has an explicit number.
 */
namespace Buzz.Contracts;

/// <summary>
/// Codes run from 1 to 19 without gaps, and there is no zero member.
/// </summary>
public enum SyncErrorCode : short
{
    UnknownDevice = 1,
    RevokedDevice = 2,
    InvalidSignature = 3,
    DuplicateEvent = 4,
    SequenceConflict = 5,
    SequenceGap = 6,
    InvalidVersionVector = 7,
    IncompatibleProtocolVersion = 8,
    TamperedPacket = 9,
    ExpiredSession = 10,
    ReplayDetected = 11,
    InsufficientLocalStorage = 12,
    CorruptAttachment = 13,
    ConnectionInterrupted = 14,
    RelayUnavailable = 15,
    PartialReplicationByPolicy = 16,
    ConcurrentEdit = 17,
    MissingPublicKey = 18,
    MalformedSnapshot = 19
}

/// <summary>
/// Event types fall in numeric blocks with gaps: messages from 1, conversations from 20, groups
/// from 40, contacts from 60, devices from 80, attachments from 100, profile at 120, blocks from
/// 140, and a single member at 200. A cast from an unlisted number yields an unnamed value.
/// </summary>
public enum SyncEventType : short
{
    MessageCreated = 1,
    MessageEdited = 2,
    MessageDeleted = 3,
    MessageReceived = 4,
    MessageRead = 5,
    ReactionAdded = 6,
    ReactionRemoved = 7,
    MessageMarkedUnread = 8,
    ConversationCreated = 20,
    ConversationMuted = 21,
    ConversationArchived = 22,
    GroupCreated = 40,
    GroupMemberAdded = 41,
    GroupMemberRemoved = 42,
    GroupRoleChanged = 43,
    ContactAdded = 60,
    ContactRemoved = 61,
    DeviceAdded = 80,
    DeviceRevoked = 81,
    DeviceMetadataChanged = 82,
    AttachmentAdded = 100,
    AttachmentRemoved = 101,
    ProfileChanged = 120,
    BlockAdded = 140,
    BlockRemoved = 141,
    SecurityAlert = 200
}

/// <summary>
/// DeviceDirectoryEntryDto.SupportedFeatures holds an optional collection of these values.
/// </summary>
public enum SyncFeature : short
{
    EventGossip = 1,
    AttachmentChunking = 2,
    RelayTransport = 3,
    Compression = 4,
    PairingQr = 5,
    TombstoneAck = 6,
    PartialReplication = 7,
    KeyRotation = 8,
    Metadata = 9,
    RatchetMessages = 10,
    GroupControl = 11,
    SenderKeys = 12
}

/// <summary>
/// No member is zero, so default(SyncItemReplicationState) matches no named state.
/// </summary>
public enum SyncItemReplicationState : short
{
    LocalOnly = 1,
    Pending = 2,
    PartiallySynchronized = 3,
    ReplicatedToMultipleDevices = 4,
    FullySynchronized = 5,
    Failed = 6
}

/// <summary>
/// Values run from 1 to 15 without gaps, so Enum.IsDefined holds for exactly that range.
/// </summary>
public enum SyncProtocolMessageType : short
{
    SyncHello = 1,
    SyncHelloAck = 2,
    VersionVectorRequest = 3,
    VersionVectorResponse = 4,
    MissingEventsRequest = 5,
    EventBatch = 6,
    EventBatchAck = 7,
    AttachmentManifestRequest = 8,
    AttachmentManifestResponse = 9,
    AttachmentChunk = 10,
    AttachmentChunkAck = 11,
    SyncCheckpoint = 12,
    SyncCompleted = 13,
    SyncError = 14,
    DeviceRevokedNotice = 15
}
