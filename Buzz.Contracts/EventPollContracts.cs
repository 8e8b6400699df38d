/*
 * Immutable data records for an event poll: its question and flags, plus options with vote counts.
 */
namespace Buzz.Contracts;

public sealed record EventPollDto(
    Guid Id,
    Guid EventId,
    string Question,
    bool MultipleChoice,
    bool Closed,
    IReadOnlyList<EventPollOptionDto> Options);

public sealed record EventPollOptionDto(
    Guid Id,
    string Text,
    int VoteCount,
    bool VotedByCurrentUser);
