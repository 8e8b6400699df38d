namespace Buzz.Contracts;

/// <summary>
/// Patch shape for community rename / description / avatar.
/// </summary>
/// <param name="AvatarMediaId">
/// Uploaded media id of the new community avatar, or null to keep / clear it.
/// </param>
public sealed record UpdateCommunityRequest(
    string Name,
    string? Description = null,
    Guid? AvatarMediaId = null);
