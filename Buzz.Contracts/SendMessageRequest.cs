namespace Buzz.Contracts;

/// <summary>
/// Full payload for a message submission.
/// One RecipientEnvelopeDto per (member × device).
/// </summary>
public sealed record SendMessageRequest(
    Guid ConversationId,
    Guid ClientMessageId,
    MessageType Type,
    Guid? ReplyToMessageId,
    IReadOnlyList<RecipientEnvelopeDto> Recipients,
    IReadOnlyList<Guid>? MediaObjectIds = null);
