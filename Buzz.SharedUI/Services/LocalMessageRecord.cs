/*
 * Holds one message as kept on this device, with its plain text, direction, delivery state and
 * optional error.
 */
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed record LocalMessageRecord(
    Guid MessageId,
    Guid ConversationId,
    Guid SenderUserId,
    MessageType Type,
    Guid? ReplyToMessageId,
    DateTimeOffset CreatedUtc,
    string PlainText,
    LocalMessageDirection Direction,
    LocalDeliveryState DeliveryState,
    string? ErrorMessage = null);
