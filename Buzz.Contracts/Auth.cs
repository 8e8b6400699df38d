/*
 * Immutable positional records carry the request and response data for registration, login, email
 * verification, password reset and device recovery.
 */
namespace Buzz.Contracts;

/// <summary>
/// Platform defaults to "unknown" and the invite code and signing key default to null, so callers
/// may leave out the last three arguments.
/// </summary>
public sealed record RegisterRequest(
    string Email,
    string Password,
    string DisplayName,
    string PhoneNumber,
    string DeviceName,
    string PublicKey,
    string? PilotInviteCode = null,
    string Platform = "unknown",
    string? SigningPublicKey = null);

/// <summary>
/// Login holds the sign-in identifier as a single string.
/// </summary>
public sealed record LoginRequest(
    string Login,
    string Password,
    string DeviceName,
    string PublicKey,
    string Platform = "unknown",
    string? SigningPublicKey = null);

public sealed record RegisterResponse(
    bool VerificationRequired,
    string Message);

public sealed record VerifyEmailRequest(
    string Email,
    string Token);

public sealed record ResendEmailVerificationRequest(string Email);

public sealed record RequestPasswordResetRequest(string Email);

public sealed record ResetPasswordRequest(
    string Email,
    string Code,
    string NewPassword);

public sealed record RequestDeviceRecoveryRequest(string Email);
