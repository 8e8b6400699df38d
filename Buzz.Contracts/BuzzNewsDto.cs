using System;

namespace Buzz.Contracts;

/// <summary>
/// Lightweight DTO for browsing the news index. Excludes the full content body;
/// see <see cref="BuzzNewsDetailDto"/> for the full item.
/// </summary>
public sealed record BuzzNewsDto(
    Guid Id,
    string Product,
    string Title,
    string Summary,
    BuzzNewsPriority Priority,
    bool RequiresAcknowledgement,
    string Language,
    string? TargetPlatform,
    string? MinimumVersion,
    string? MaximumVersion,
    int ContentVersion,
    DateTimeOffset PublishedUtc,
    DateTimeOffset? ExpiresUtc);
