namespace Buzz.Contracts;

/// <summary>
/// Community member row. <see cref="SuspendedUtc"/> is null when no suspension is reported.
/// </summary>
public sealed record CommunityMemberDto(
    Guid UserId,
    string DisplayName,
    Guid? ProfileImageId,
    CommunityRole Role,
    DateTimeOffset JoinedUtc,
    DateTimeOffset? SuspendedUtc);
