/*
 * Round-trip and rejection tests for MediaCrypto's stream encryption. EncryptAsync writes the
 * cipher stream and returns the key, and DecryptAsync must reproduce the plain bytes. It must
 * throw a CryptographicException on flipped bits, on a cut stream, or on a key with a different
 * tag.
 */
using System.Security.Cryptography;
using Buzz.Crypto;

namespace Buzz.Tests.Crypto;

public class MediaCryptoTests
{
    private static async Task<(byte[] Cipher, MediaCrypto.MediaKey Key)> Encrypt(byte[] plain)
    {
        using var output = new MemoryStream();
        var key = await MediaCrypto.EncryptAsync(new MemoryStream(plain), output);
        return (output.ToArray(), key);
    }

    private static async Task<byte[]> Decrypt(byte[] cipher, MediaCrypto.MediaKey key)
    {
        using var output = new MemoryStream();
        await MediaCrypto.DecryptAsync(new MemoryStream(cipher), output, key);
        return output.ToArray();
    }

    [Fact]
    public async Task Media_of_several_chunks_round_trips()
    {
        // 2 MiB plus 123 bytes spans more than two 1 MiB chunks, so the last chunk is partial.
        var plain = RandomNumberGenerator.GetBytes(2 * 1024 * 1024 + 123);
        var (cipher, key) = await Encrypt(plain);

        Assert.NotEqual(plain, cipher.Take(plain.Length));
        Assert.Equal(plain, await Decrypt(cipher, key));
    }

    [Fact]
    public async Task Tampered_truncated_or_wrongly_keyed_media_is_rejected()
    {
        var plain = RandomNumberGenerator.GetBytes(1024 * 1024 + 10);
        var (cipher, key) = await Encrypt(plain);
        var flipped = (byte[])cipher.Clone();
        flipped[100] ^= 0x40;
        // The test keeps the first 4 + 1 MiB + 16 bytes as the first chunk alone. Of the 1 MiB +
        // 10 byte input, the last 10 bytes are cut off, and decryption must notice the truncation.
        var firstChunkOnly = cipher.Take(4 + 1024 * 1024 + 16).ToArray();

        await Assert.ThrowsAnyAsync<CryptographicException>(() => Decrypt(flipped, key));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Decrypt(firstChunkOnly, key));
        // Only the key's Tag is replaced by a different 16-byte value. The rest of the key stays
        // the same.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Decrypt(cipher, key with { Tag = new byte[16] }));
    }
}
