namespace Buzz.Contracts;

/// <summary>
/// Community summary used in list and detail responses. The <see cref="Role"/> is the
/// calling user's role in the community.
/// </summary>
public sealed record CommunityDto(
    Guid Id,
    string Name,
    string? Description,
    Guid? AvatarMediaId,
    CommunityRole Role,
    CommunityVisibility Visibility,
    int MemberCount,
    int ConversationCount,
    DateTimeOffset CreatedUtc);
