/*
 * Carries the poll option ids chosen in a single vote.
 */
namespace Buzz.Contracts;

public sealed record VoteEventPollRequest(IReadOnlyList<Guid> OptionIds);
