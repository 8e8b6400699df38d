/*
 * Immutable record pairing an account ID with a conversation ID that may be null.
 */
namespace Buzz.Contracts;

public sealed record VersionVectorRequest(
    Guid AccountId,
    Guid? ConversationId);
