namespace Buzz.Contracts;

/// <summary>
/// Recipient device acknowledges local storage of a pending message.
/// </summary>
public sealed record DeliveryAckRequest(
    Guid MessageId,
    Guid RecipientDeviceId,
    DateTimeOffset StoredLocallyUtc);
