namespace Buzz.Contracts;

/// <summary>
/// Event as the server lists it; the response counts are the participants' answers.
/// </summary>
public sealed record EventDto(
    Guid Id,
    Guid? ConversationId,
    string Title,
    string? Description,
    string? Location,
    DateTimeOffset StartsUtc,
    DateTimeOffset? EndsUtc,
    BuzzEventLifecycleStatus LifecycleStatus,
    int AcceptedCount = 0,
    int MaybeCount = 0,
    int DeclinedCount = 0);

/// <summary>
/// CreateConversation asks the server to open the event's chat together with the event.
/// </summary>
public sealed record CreateEventRequest(
    string Title,
    string? Description,
    string? Location,
    DateTimeOffset StartsUtc,
    DateTimeOffset? EndsUtc,
    IReadOnlyList<Guid> InvitedUserIds,
    bool CreateConversation,
    Guid? CommunityId,
    CommunityEventInviteMode InviteMode);

public sealed record EventParticipantDto(
    Guid UserId,
    string DisplayName);
