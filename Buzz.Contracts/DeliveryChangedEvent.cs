/*
 * Reports that a message in a conversation moved to a new local delivery state, with the time of
 * the change.
 */
namespace Buzz.Contracts;

public sealed record DeliveryChangedEvent(
    Guid MessageId,
    Guid ConversationId,
    LocalDeliveryState State,
    DateTimeOffset ChangedUtc);
