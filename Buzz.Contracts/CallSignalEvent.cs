namespace Buzz.Contracts;

/// <summary>
/// Call signal sent to the other members of a conversation (BuzzEvents.CallSignal); Type names the
/// signal ("offer", "answer", "hangup", ...), Payload carries its text.
/// </summary>
public sealed record CallSignalEvent(
    Guid ConversationId,
    Guid FromUserId,
    string Type,
    string Payload);
