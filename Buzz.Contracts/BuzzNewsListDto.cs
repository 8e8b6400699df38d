using System.Collections.Generic;

namespace Buzz.Contracts;

/// <summary>
/// Response body for the news list, with the latest catalog version and its ETag.
/// </summary>
public sealed record BuzzNewsListDto(
    IReadOnlyList<BuzzNewsDto> Items,
    long LatestVersion,
    string ETag);
