/*
 * Immutable record types that carry data for call history, media uploads and messages, call
 * sessions and push-token registration.
 */
namespace Buzz.Contracts;

/// <summary>
/// BuzzMeets and Missed default to false, so callers may omit them; nothing here ties
/// DurationSeconds to the two timestamps.
/// </summary>
public sealed record CallHistoryPayload(
    bool Video,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    int DurationSeconds,
    Guid EndedByUserId,
    bool BuzzMeets = false,
    bool Missed = false
);
public sealed record MediaUploadResponse(Guid MediaId, long Length, string MimeType);

public sealed record MediaMessagePayload(
    Guid MediaId,
    string MimeType,
    long Length,
    string MediaKey,
    string MediaNonce,
    string MediaTag,
    double? DurationSeconds,
    string? FileName,
    string? Transcript = null
);

/// <summary>
/// Record equality compares Items by reference, so two decks holding equal payloads in different
/// list instances are unequal.
/// </summary>
public sealed record MediaDeckPayload(IReadOnlyList<MediaMessagePayload> Items);

public sealed record CallSessionDto(
    Guid CallId,
    Guid ConversationId,
    Guid CallerUserId,
    bool Video,
    DateTimeOffset CreatedUtc);

public sealed record PushTokenRequest(string Platform, string Token);
