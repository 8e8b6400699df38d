/*
 * Carries a list of minute offsets for an event's reminders.
 */
namespace Buzz.Contracts;

public sealed record SetEventRemindersRequest(IReadOnlyList<int> MinutesBefore);
