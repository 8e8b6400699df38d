// Stand-in of the Buzz server (not the real server): the state of conversations beyond their
// members: relayed envelopes and their per-device queues, read markers, blocks, media blobs, meet
// guests and encrypted workspaces. The server never sees plaintext, only ciphertext and metadata.
using Buzz.Contracts;

namespace Buzz.Server;

public sealed partial class ServerState
{
    private long messageSequence;

    public Dictionary<Guid, StoredMessage> Messages { get; } = new();

    /// <summary>When each member last read each conversation.</summary>
    public Dictionary<(Guid ConversationId, Guid UserId), DateTimeOffset> ReadMarkers { get; } = new();

    /// <summary>Users each user blocked, and group conversations each user blocked.</summary>
    public Dictionary<Guid, HashSet<Guid>> BlockedUsers { get; } = new();
    public Dictionary<Guid, HashSet<Guid>> BlockedConversations { get; } = new();

    public Dictionary<Guid, MediaBlob> Media { get; } = new();
    public Dictionary<Guid, GuestBuzzMeetsKnockResponse> Guests { get; } = new();
    public Dictionary<Guid, EncryptedWorkspaceDescriptorDto> Workspaces { get; } = new();
    public List<StoredWorkspaceControl> WorkspaceControls { get; } = new();

    public long NextMessageSequence() => ++messageSequence;

    public Conversation? MemberConversation(Guid conversationId, Guid userId) =>
        Conversations.TryGetValue(conversationId, out var conversation) && conversation.Members.Contains(userId) ? conversation : null;

    /// <summary>The approved, unrevoked devices of the conversation's members: where messages go.</summary>
    public IEnumerable<Device> MemberDevices(Conversation conversation) =>
        Devices.Values.Where(x => conversation.Members.Contains(x.UserId) && x.Approved && !x.Revoked);

    /// <summary>A user has blocked a conversation: a group by itself, a direct chat through its peer.</summary>
    public bool IsBlockedFor(Guid userId, Conversation conversation) =>
        BlockedConversations.TryGetValue(userId, out var conversations) && conversations.Contains(conversation.Id)
        || conversation.Kind == ConversationKind.Direct && conversation.Members.Any(x => x != userId && HasBlocked(userId, x));

    public bool HasBlocked(Guid userId, Guid otherUserId) => BlockedUsers.TryGetValue(userId, out var users) && users.Contains(otherUserId);

    /// <summary>What someone sends in a conversation reaches no member who blocked it or the sender.</summary>
    public bool Receives(Guid userId, Conversation conversation, Guid senderUserId) =>
        !IsBlockedFor(userId, conversation) && !HasBlocked(userId, senderUserId);

    /// <summary>Messages of the others that reached the user since the user last read the conversation.</summary>
    public int UnreadCount(Guid conversationId, Guid userId)
    {
        var since = ReadMarkers.GetValueOrDefault((conversationId, userId), DateTimeOffset.MinValue);
        return Messages.Values.Count(x => x.ConversationId == conversationId && x.SenderUserId != userId && x.RecipientUserIds.Contains(userId) && x.CreatedUtc > since);
    }
}

/// <summary>
/// A sent message: its metadata and, until each recipient device acknowledged it, that device's
/// envelope.
/// </summary>
public sealed class StoredMessage
{
    public required Guid Id { get; init; }
    public required long Sequence { get; init; }
    public required Guid ConversationId { get; init; }
    public required Guid ClientMessageId { get; init; }
    public required Guid SenderUserId { get; init; }
    public required Guid SenderDeviceId { get; init; }
    public required MessageType Type { get; init; }
    public Guid? ReplyToMessageId { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public IReadOnlyList<Guid> MediaObjectIds { get; init; } = [];
    public required HashSet<Guid> RecipientUserIds { get; init; }
    public required Dictionary<Guid, RecipientEnvelopeDto> PendingEnvelopes { get; init; }
    public bool Delivered { get; set; }
}

public sealed record MediaBlob(Guid Id, Guid OwnerUserId, string MimeType, string? FileName, byte[] Content, DateTimeOffset CreatedUtc);

/// <summary>One control message of an encrypted workspace, with the envelopes not yet acknowledged.</summary>
public sealed record StoredWorkspaceControl(
    Guid MessageId, Guid WorkspaceId, WorkspaceControlKind Kind, DateTimeOffset CreatedUtc, Dictionary<Guid, RecipientEnvelopeDto> PendingEnvelopes);
