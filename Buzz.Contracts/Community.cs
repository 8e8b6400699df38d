/*
 * Declares short-backed enums for community roles, community visibility and conversation kinds.
 */
namespace Buzz.Contracts;

/// <summary>
/// Roles start at 1, so the default value 0 is unnamed.
/// </summary>
public enum CommunityRole : short
{
    Member = 1,
    Moderator = 2,
    Admin = 3,
    Owner = 4
}

public enum CommunityVisibility : short
{
    Private = 0,
    LinkOnly = 1,
    Public = 2
}

public enum ConversationKind : short
{
    Direct = 0,
    Group = 1,
    CommunityChannel = 2,
    CommunityGroup = 3,
    BuzzMeet = 4
}
