namespace Buzz.Contracts;

/// <summary>
/// Request to add members to a group conversation.
/// </summary>
public sealed record AddGroupMembersRequest(
    IReadOnlyList<Guid> UserIds);
