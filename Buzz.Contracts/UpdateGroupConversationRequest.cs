namespace Buzz.Contracts;

/// <summary>
/// Patch shape for a group conversation's editable properties: Title, Description and avatar.
/// </summary>
/// <param name="Title">The new conversation title.</param>
/// <param name="Description">The new conversation description, or null to keep/clear it.</param>
/// <param name="AvatarMediaId">
/// Uploaded media id of the new conversation avatar, or null to keep / clear it.
/// </param>
public sealed record UpdateGroupConversationRequest(
    string Title,
    string? Description = null,
    Guid? AvatarMediaId = null);
