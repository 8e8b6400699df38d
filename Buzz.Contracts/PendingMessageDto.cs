namespace Buzz.Contracts;

/// <summary>
/// A queued envelope addressed to one device.
/// </summary>
public sealed record PendingMessageDto(
    Guid MessageId,
    Guid ConversationId,
    DateTimeOffset CreatedUtc);
