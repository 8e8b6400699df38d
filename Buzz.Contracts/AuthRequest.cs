/*
 * Immutable request records for beginning a login, beginning device recovery and confirming
 * recovery; DataAnnotations attributes declare required fields and maximum lengths, enforced only
 * where a validator checks them.
 */
using System.ComponentModel.DataAnnotations;

namespace Buzz.Contracts;

public sealed record BeginLoginRequest(
    [Required, EmailAddress, StringLength(320)] string Email,
    [StringLength(200)] string DeviceName,
    [StringLength(50)] string Platform = "unknown");

public sealed record BeginDeviceRecoveryRequest(
    [Required, EmailAddress, StringLength(320)] string Email,
    [Required, StringLength(200)] string NewDeviceName,
    [StringLength(50)] string Platform = "unknown");

/// <summary>
/// Platform defaults to "unknown" and SigningPublicKey to null when callers omit them.
/// </summary>
public sealed record ConfirmDeviceRecoveryRequest(
    [Required, EmailAddress, StringLength(320)] string Email,
    [Required, StringLength(64)] string Code,
    [Required, StringLength(200)] string DeviceName,
    [Required, StringLength(500)] string PublicKey,
    [StringLength(50)] string Platform = "unknown",
    [StringLength(500)] string? SigningPublicKey = null);
