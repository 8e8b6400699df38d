/*
 * Summarizes one emoji's reactions on a message: the count, the display names and whether the
 * current user reacted.
 */
namespace Buzz.Contracts;

public sealed record ReactionAggregateDto(
    Guid MessageId,
    string Emoji,
    int Count,
    bool ReactedByCurrentUser,
    IReadOnlyList<string> DisplayNames);
