namespace Buzz.Contracts;

/// <summary>
/// Community detail response: the community summary plus its conversations and members.
/// </summary>
public sealed record CommunityDetailDto(
    CommunityDto Community,
    IReadOnlyList<ConversationDto> Conversations,
    IReadOnlyList<CommunityMemberDto> Members);
