namespace Buzz.Contracts;

/// <summary>
/// Response for a successful community creation, carrying the new community and its
/// <see cref="DefaultConversationId"/>.
/// </summary>
public sealed record CommunityCreateResponse(
    Guid CommunityId,
    Guid DefaultConversationId);
