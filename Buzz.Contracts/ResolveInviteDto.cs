/*
 * Holds the result of resolving an invite code: the inviter, an optional event, and whether the
 * invite is valid.
 */
namespace Buzz.Contracts;

public sealed record ResolveInviteDto(
    string Code,
    Guid InviterUserId,
    string InviterDisplayName,
    Guid? EventId,
    bool IsValid);
