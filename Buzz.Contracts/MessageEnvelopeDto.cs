/*
 * Describes one sent message by its ids, sending device, type, optional reply target and creation
 * time, plus its recipient envelope.
 */
namespace Buzz.Contracts;

public sealed record MessageEnvelopeDto(
    Guid MessageId,
    Guid ConversationId,
    Guid ClientMessageId,
    Guid SenderUserId,
    Guid SenderDeviceId,
    MessageType Type,
    Guid? ReplyToMessageId,
    DateTimeOffset CreatedUtc,
    RecipientEnvelopeDto Envelope);
