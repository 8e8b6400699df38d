/*
 * Pairs a conversation's safety number with a read-only list of per-device security details.
 */
namespace Buzz.Contracts;

public sealed record ConversationSecurityDto(
    Guid ConversationId,
    string SafetyNumber,
    IReadOnlyList<DeviceSecurityDto> Devices);
