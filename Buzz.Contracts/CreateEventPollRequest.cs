/*
 * Carries a new poll's question, its option texts and a multiple-choice flag.
 */
namespace Buzz.Contracts;

public sealed record CreateEventPollRequest(string Question, bool MultipleChoice, IReadOnlyList<string> Options);
