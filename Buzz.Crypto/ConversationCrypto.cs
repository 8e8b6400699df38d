/*
 * Seals one payload for one recipient device using P-256 ECDH between a fresh per-message sender
 * key and the recipient's public key. HKDF-SHA256 stretches the shared secret into an AES-256-GCM
 * key. Encrypt stores the ephemeral sender public key in the envelope's SenderRatchetPublicKey
 * field. Decrypt rebuilds the same secret from the recipient's PKCS#8 private key and that field.
 * Keys travel as Base64 text, and CreateIdentity produces the key pair whose halves feed the two
 * sides.
 */
using System.Security.Cryptography;
using Buzz.Contracts;

namespace Buzz.Crypto;

/// <summary>
/// Legacy ECDH envelope retained for migration compatibility.
/// Production clients must use RatchetSessionCrypto.
/// </summary>
[Obsolete("Use RatchetSessionCrypto. Legacy envelope retained only for migration compatibility.")]
public sealed class ConversationCrypto : IConversationCrypto
{
    /// <summary>
    /// HKDF info label; both sides must use identical bytes, or the derived keys differ and
    /// decryption fails.
    /// </summary>
    private static readonly byte[] Info = "Buzz-E2EE-preview-v2"u8.ToArray();

    public DeviceIdentity CreateIdentity()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceIdentity(
            Convert.ToBase64String(ecdh.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()));
    }

    public RecipientEnvelopeDto Encrypt(Guid recipientDeviceId, string recipientPublicKey, ReadOnlySpan<byte> plain)
    {
        // A new sender key per call gives each message its own shared secret; its private half is
        // discarded on dispose.
        using var sender = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var recipient = ECDiffieHellman.Create();
        // Created without a curve; importing the SPKI takes the curve from the key itself.
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKey), out _);
        var secret = sender.DeriveKeyMaterial(recipient.PublicKey);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: Info);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        CryptographicOperations.ZeroMemory(secret);
        CryptographicOperations.ZeroMemory(key);
        // The two trailing zero values fill envelope fields this scheme does not use.
        return new RecipientEnvelopeDto(recipientDeviceId, Convert.ToBase64String(cipher), Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(sender.ExportSubjectPublicKeyInfo()), 0u, 0u);
    }

    public byte[] Decrypt(DeviceIdentity identity, RecipientEnvelopeDto envelope)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKeyPkcs8), out _);
        using var sender = ECDiffieHellman.Create();
        sender.ImportSubjectPublicKeyInfo(Convert.FromBase64String(envelope.SenderRatchetPublicKey), out _);
        var secret = recipient.DeriveKeyMaterial(sender.PublicKey);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: Info);
        var cipher = Convert.FromBase64String(envelope.CipherText);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, 16);
        // Throws CryptographicException when the tag does not match, so plain is never returned
        // unauthenticated.
        aes.Decrypt(Convert.FromBase64String(envelope.Nonce), cipher, Convert.FromBase64String(envelope.Tag), plain);
        CryptographicOperations.ZeroMemory(secret);
        CryptographicOperations.ZeroMemory(key);
        return plain;
    }
}
