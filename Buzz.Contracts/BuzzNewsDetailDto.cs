using System;

namespace Buzz.Contracts;

/// <summary>
/// Full news item including the <see cref="Content"/> body.
/// </summary>
public sealed record BuzzNewsDetailDto(
    Guid Id,
    string Product,
    string Title,
    string Summary,
    string Content,
    BuzzNewsPriority Priority,
    bool RequiresAcknowledgement,
    string Language,
    string? TargetPlatform,
    string? MinimumVersion,
    string? MaximumVersion,
    int ContentVersion,
    DateTimeOffset PublishedUtc,
    DateTimeOffset? ExpiresUtc);
