namespace Buzz.Contracts;

/// <summary>
/// A contact from the device's address book.
/// </summary>
public sealed record LocalContactDto(
    string LocalId,
    string DisplayName,
    IReadOnlyList<string> PhoneNumbers);

/// <summary>
/// A local contact joined with the account found for one of its numbers, if any.
/// </summary>
public sealed record BuzzContactDto(
    string LocalId,
    string LocalDisplayName,
    Guid? BuzzUserId,
    string? BuzzDisplayName,
    Guid? ProfileImageId,
    bool IsOnBuzz,
    string NormalizedPhoneNumber);

/// <summary>
/// An account found by contact discovery; NormalizedPhoneNumber echoes the number as it was sent.
/// </summary>
public sealed record ContactDiscoveryMatchDto(
    string NormalizedPhoneNumber,
    Guid UserId,
    string DisplayName,
    Guid? ProfileImageId);
