namespace Buzz.Contracts;

/// <summary>
/// Information about a member of a conversation.
/// </summary>
public sealed record ConversationMemberDto(
    Guid UserId,
    string? DisplayName,
    Guid? ProfileImageId,
    bool IsCreator);
