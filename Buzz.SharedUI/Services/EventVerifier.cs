/*
 * Validates an incoming sync event and returns either the first failure, as an error code with a
 * message, or success with both fields null. The checks run in order over identity and clock
 * fields, the payload hash, device trust, revocation, key presence, signature presence and key
 * algorithm. The last check verifies an ECDSA signature over the bytes built by SyncEventSigning.
 */
using Buzz.Contracts;
using System.Security.Cryptography;

namespace Buzz.SharedUI.Services;

public sealed class EventVerifier : IEventVerifier
{
    private readonly IDeviceTrustService trust;

    public EventVerifier(IDeviceTrustService trust)
    {
        this.trust = trust;
    }

    public async Task<EventVerificationResult> VerifyAsync(SyncEvent syncEvent, CancellationToken cancellationToken)
    {
        // Zero or negative sequence numbers and Lamport timestamps are rejected, so valid clocks
        // start at 1.
        if (syncEvent.EventId == Guid.Empty || syncEvent.AccountId == Guid.Empty || syncEvent.DeviceId == Guid.Empty ||
            syncEvent.DeviceSequenceNumber <= 0 || syncEvent.LamportTimestamp <= 0)
        {
            return new EventVerificationResult(false, SyncErrorCode.MalformedSnapshot, "Sync event has invalid identity or clock fields.");
        }

        // FixedTimeEquals also returns false when the lengths differ. The hash is part of the
        // signed bytes, so a valid signature covers the payload through it.
        var actualHash = SHA256.HashData(syncEvent.EncryptedPayload);
        if (!CryptographicOperations.FixedTimeEquals(actualHash, syncEvent.PayloadHash))
        {
            return new EventVerificationResult(false, SyncErrorCode.MalformedSnapshot, "Encrypted payload hash mismatch.");
        }

        // Trust is checked before revocation, so a device that is both untrusted and revoked
        // reports UnknownDevice.
        if (!await trust.IsTrustedAsync(syncEvent.DeviceId, cancellationToken))
        {
            return new EventVerificationResult(false, SyncErrorCode.UnknownDevice, "Device is not trusted for this account.");
        }

        if (await trust.IsRevokedAsync(syncEvent.DeviceId, cancellationToken))
        {
            return new EventVerificationResult(false, SyncErrorCode.RevokedDevice, "Revoked devices cannot publish sync events.");
        }

        var publicKey = await trust.GetPublicKeyAsync(syncEvent.DeviceId, cancellationToken);
        if (publicKey is null)
        {
            return new EventVerificationResult(false, SyncErrorCode.MissingPublicKey, "Missing device signing public key.");
        }

        if (syncEvent.Signature.Length == 0)
        {
            return new EventVerificationResult(false, SyncErrorCode.InvalidSignature, "Missing sync event signature.");
        }

        if (!string.Equals(publicKey.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal))
        {
            return new EventVerificationResult(false, SyncErrorCode.InvalidSignature, "Unsupported device signing key algorithm.");
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // The key material must be DER SubjectPublicKeyInfo. Malformed material throws
            // CryptographicException, which is reported below as InvalidSignature with its
            // message.
            ecdsa.ImportSubjectPublicKeyInfo(publicKey.KeyMaterial, out _);
            var signingBytes = SyncEventSigning.GetSigningBytes(syncEvent);
            // This overload expects the signature in IEEE P1363 form, with r and s concatenated,
            // which is 64 bytes for P-256.
            var valid = ecdsa.VerifyData(signingBytes, syncEvent.Signature, HashAlgorithmName.SHA256);
            return valid
                ? new EventVerificationResult(true, null, null)
                : new EventVerificationResult(false, SyncErrorCode.InvalidSignature, "Invalid sync event signature.");
        }
        catch (CryptographicException exception)
        {
            return new EventVerificationResult(false, SyncErrorCode.InvalidSignature, exception.Message);
        }
    }
}
