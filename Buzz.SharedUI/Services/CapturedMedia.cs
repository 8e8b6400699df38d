/*
 * Immutable record of one captured media item; duration, transcript and preview stay null unless
 * given.
 */
namespace Buzz.SharedUI.Services;

public sealed record CapturedMedia(
    string FileName, string MimeType, Stream Content,
    double? DurationSeconds = null, string? Transcript = null,
    string? PreviewSource = null);
