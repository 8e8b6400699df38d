/*
 * Holds one event reminder: its offset in minutes and whether it is enabled.
 */
namespace Buzz.Contracts;

public sealed record EventReminderDto(Guid Id, Guid EventId, int MinutesBefore, bool Enabled);
