/*
 * Keeps one persisted signing key per device in the local store and uses it to sign bytes and
 * describe its public half. Each call reloads the key: an ECDSA P-256 key saved as Base64 PKCS#8,
 * created and saved on first use. When the ECDSA path throws PlatformNotSupportedException, both
 * public methods fall back to a separate 32-byte random HMAC-SHA256 secret kept under its own
 * store key.
 */
using System.Security.Cryptography;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class DeviceSigningKeyStore : IDeviceSigningKeyStore
{
    /// <summary>
    /// Renaming either store key makes the saved secret unreachable, so a new key and fingerprint
    /// are created on next use.
    /// </summary>
    private const string PrivateKeyName = "buzz.sync.signing.privatekey";
    private const string PortablePrivateKeyName = "buzz.sync.signing.portablekey";
    private const string PortableAlgorithm = "HMAC-SHA256-PORTABLE-DEVELOPMENT";
    private readonly ILocalStore store;

    public DeviceSigningKeyStore(ILocalStore store)
    {
        this.store = store;
    }

    public async Task<DevicePublicKey> GetOrCreatePublicKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var ecdsa = await GetOrCreateKeyAsync();
            // The fingerprint is uppercase hex of SHA-256 over the DER SubjectPublicKeyInfo, 64
            // characters, and changes only when the stored key changes.
            var publicKeyBytes = ecdsa.ExportSubjectPublicKeyInfo();
            var fingerprint = Convert.ToHexString(SHA256.HashData(publicKeyBytes));

            return new DevicePublicKey(
                Guid.Empty,
                "ECDSA-P256-SHA256",
                publicKeyBytes,
                fingerprint,
                DateTimeOffset.UtcNow,
                null);
        }
        catch (PlatformNotSupportedException)
        {
            var portableKey = await GetOrCreatePortableKeyAsync();
            // The portable key is a secret HMAC key without a public half, so no key material is given out.
            return new DevicePublicKey(
                Guid.Empty,
                PortableAlgorithm,
                [],
                Convert.ToHexString(SHA256.HashData(portableKey)),
                DateTimeOffset.UtcNow,
                null);
        }
    }

    public async Task<byte[]> SignAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        try
        {
            using var ecdsa = await GetOrCreateKeyAsync();
            // SignData returns the IEEE P1363 r||s form by default, 64 bytes for P-256; the HMAC
            // fallback gives 32 bytes.
            return ecdsa.SignData(data.Span, HashAlgorithmName.SHA256);
        }
        catch (PlatformNotSupportedException)
        {
            var portableKey = await GetOrCreatePortableKeyAsync();
            using var portableHmac = new HMACSHA256(portableKey);
            return portableHmac.ComputeHash(data.ToArray());
        }
    }

    private async Task<ECDsa> GetOrCreateKeyAsync()
    {
        var privateKeyText = await store.GetAsync(PrivateKeyName);
        // The new instance starts with a freshly generated key; importing a stored PKCS#8 key
        // replaces it, otherwise that generated key is the one saved. The caller owns and disposes
        // the returned object.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        if (!string.IsNullOrWhiteSpace(privateKeyText))
        {
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyText), out _);
            return ecdsa;
        }

        var privateKeyBytes = ecdsa.ExportPkcs8PrivateKey();
        await store.SetAsync(PrivateKeyName, Convert.ToBase64String(privateKeyBytes));
        return ecdsa;
    }

    private async Task<byte[]> GetOrCreatePortableKeyAsync()
    {
        var privateKeyText = await store.GetAsync(PortablePrivateKeyName);
        if (!string.IsNullOrWhiteSpace(privateKeyText))
        {
            return Convert.FromBase64String(privateKeyText);
        }

        var created = RandomNumberGenerator.GetBytes(32);
        await store.SetAsync(PortablePrivateKeyName, Convert.ToBase64String(created));
        return created;
    }
}
