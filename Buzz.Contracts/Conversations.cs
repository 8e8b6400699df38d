/*
 * Immutable records that carry conversation summaries and the inputs for creating direct, group
 * and community conversations.
 */
namespace Buzz.Contracts;

/// <summary>
/// Omitted trailing arguments give a non-group Direct conversation with no community or
/// description.
/// </summary>
public sealed record ConversationDto(
    Guid Id,
    string Title,
    Guid? AvatarMediaId,
    int UnreadCount,
    string? LastPreview,
    DateTimeOffset? LastActivityUtc,
    bool IsGroup = false,
    Guid? CommunityId = null,
    ConversationKind Kind = ConversationKind.Direct,
    string? Description = null);

public sealed record CreateConversationRequest(Guid PeerUserId);

/// <summary>
/// Kind defaults to Group here, while ConversationDto defaults to Direct.
/// </summary>
public sealed record CreateGroupConversationRequest(
    string Title,
    IReadOnlyList<Guid> MemberUserIds,
    string? Description = null,
    Guid? AvatarMediaId = null,
    ConversationKind Kind = ConversationKind.Group);

public sealed record CreateCommunityRequest(
    string Name,
    string? Description,
    CommunityVisibility Visibility,
    IReadOnlyList<Guid> MemberUserIds,
    Guid? AvatarMediaId = null);

/// <summary>
/// Kind must be given, and MemberUserIds may be null rather than empty.
/// </summary>
public sealed record CreateCommunityConversationRequest(
    string Title,
    ConversationKind Kind,
    string? Description = null,
    Guid? AvatarMediaId = null,
    IReadOnlyList<Guid>? MemberUserIds = null);
