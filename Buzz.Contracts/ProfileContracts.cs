/*
 * Immutable records for profile display and updates, account confirmation, and a two-step email
 * change whose challenge and confirmation share a RequestId.
 */
using System;

namespace Buzz.Contracts;

/// <summary>
/// An omitted PhoneDiscoveryEnabled is false here but true in UpdateProfileRequest.
/// </summary>
public sealed record PublicProfileDto(
    Guid UserId,
    string DisplayName,
    string StatusText,
    Guid? ProfileImageId,
    bool PhoneDiscoveryEnabled = false);

public sealed record UpdateProfileRequest(
    string DisplayName,
    string StatusText,
    string? PhoneNumber = null,
    bool PhoneDiscoveryEnabled = true);

public sealed record AccountConfirmationRequest(
    string Password,
    string Confirmation);

public sealed record RequestEmailChangeRequest(
    string? CurrentEmail,
    string NewEmail,
    string Password);

/// <summary>
/// The current-address fields may be null; the new-address fields may not.
/// </summary>
public sealed record ConfirmEmailChangeRequest(
    Guid RequestId,
    string? CurrentEmail,
    string NewEmail,
    string? CurrentEmailCode,
    string NewEmailCode);

public sealed record EmailChangeChallengeDto(
    Guid RequestId,
    DateTimeOffset ExpiresUtc);
