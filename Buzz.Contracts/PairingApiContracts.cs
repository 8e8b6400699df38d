/*
 * Immutable records carrying device pairing data: a pending session, approval or rejection by
 * pairing token or manual code, session status, and a pending-approval count.
 */
namespace Buzz.Contracts;

using System;

public sealed record PairingSessionDto(
    Guid PairingSessionId,
    Guid AccountId,
    Guid NewDeviceId,
    string DeviceName,
    string DeviceType,
    string PublicDeviceKey,
    string PublicSigningKey,
    string Fingerprint,
    DateTimeOffset ExpiresUtc,
    bool Approved,
    bool Rejected);

/// <summary>
/// Record equality compares the SignedDeviceGrant array by reference, so two requests holding equal
/// bytes are not equal.
/// </summary>
public sealed record ApprovePairingSessionRequest(
    string PairingToken,
    byte[] SignedDeviceGrant);

public sealed record ManualPairingCodeRequest(
    string Code);

public sealed record ApproveManualPairingRequest(
    string Code,
    byte[] SignedDeviceGrant);

public sealed record RejectPairingSessionRequest(
    string PairingToken,
    string Reason);

public sealed record PairingSessionStatusDto(
    Guid PairingSessionId,
    bool Approved,
    bool Rejected,
    bool Expired,
    DateTimeOffset ExpiresUtc);

public sealed record PairingApprovalBadgeDto(
    int PendingCount);
