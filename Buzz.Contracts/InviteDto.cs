/*
 * Holds an invite's code, its URL and the time it expires.
 */
namespace Buzz.Contracts;

public sealed record InviteDto(
    string Code,
    string Url,
    DateTimeOffset ExpiresUtc);
