/*
 * Encrypts a stream in chunks under a fresh random 32-byte key and writes each chunk as a frame: a
 * 4-byte big-endian length, then the ciphertext, then a 16-byte tag. Each chunk gets its own nonce
 * and associated data built from its index and length, so a chunk that is swapped or resized fails
 * authentication. An HMAC-SHA256 transcript over all frames, truncated to 16 bytes, becomes
 * MediaKey.Tag and catches dropped, added or reordered frames. AES-GCM is used where the platform
 * offers it, and an HMAC-SHA256 keystream and tag otherwise. DecryptAsync needs the MediaKey from
 * EncryptAsync and checks the transcript only after all chunks are written to output.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Buzz.Crypto;

public static class MediaCrypto
{
    // 1 MiB: bounds per-chunk memory.
    private const int ChunkPlaintextSize = 1 * 1024 * 1024;
    private const int GcmTagSize = 16;
    // Per-chunk nonces are derived from a random 12-byte base nonce XORed with
    // the big-endian chunk index. This preserves the external MediaKey.Nonce
    // contract while preventing nonce reuse across chunks under one key.
    private const int GcmNonceSize = 12;

    /// <summary>
    /// Everything a reader needs to decrypt: the key, the base nonce and the truncated transcript
    /// HMAC; callers must keep all three together.
    /// </summary>
    public sealed record MediaKey(byte[] Key, byte[] Nonce, byte[] Tag);

    public static async Task<MediaKey> EncryptAsync(Stream input, Stream output, CancellationToken ct = default)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var baseNonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
        using var transcript = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        // Probed once per stream, so every chunk of one stream uses the same scheme.
        var useAesGcm = AesGcmSupported(key);
        using var aes = useAesGcm ? new AesGcm(key, GcmTagSize) : null!;
        var plain = new byte[ChunkPlaintextSize];
        long chunkIndex = 0;

        while (true)
        {
            // Returns between 1 and ChunkPlaintextSize bytes, possibly fewer than the buffer
            // holds, so chunk lengths vary with how the stream delivers data; 0 means end of
            // input.
            var read = await input.ReadAtLeastAsync(plain, 1, throwOnEndOfStream: false, ct);
            if (read == 0) break;

            var nonce = DeriveChunkNonce(baseNonce, chunkIndex);
            var cipher = new byte[read];
            var tag = new byte[GcmTagSize];
            // Example: chunk 2 of 1000 bytes gives associated data 00 00 00 00 00 00 00 02, then
            // 00 00 03 E8, then the 13 label bytes.
            var associatedData = BuildChunkAssociatedData(chunkIndex, read);
            if (useAesGcm)
            {
                aes.Encrypt(nonce, plain.AsSpan(0, read), cipher, tag, associatedData);
            }
            else
            {
                XorWithKeyStream(key, nonce, plain.AsSpan(0, read), cipher);
                ComputePortableTag(key, nonce, cipher, tag, associatedData);
            }

            await WriteInt32Async(output, read, ct);
            await output.WriteAsync(cipher, ct);
            await output.WriteAsync(tag, ct);
            // Hashes exactly what was written (length, ciphertext, tag) so DecryptAsync can
            // rebuild the same transcript from the bytes it reads; the length goes in BitConverter
            // byte order, which the decrypt side repeats.
            transcript.AppendData(BitConverter.GetBytes(read));
            transcript.AppendData(cipher);
            transcript.AppendData(tag);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(associatedData);
            // Clearing only the used prefix keeps the whole buffer zero between chunks, since each
            // earlier chunk cleared its own prefix.
            Array.Clear(plain, 0, read);
            chunkIndex++;
        }

        // An empty input writes nothing and still returns a tag, the HMAC of no data.
        return new MediaKey(key, baseNonce, transcript.GetHashAndReset().AsSpan(0, GcmTagSize).ToArray());
    }

    public static async Task DecryptAsync(Stream input, Stream output, MediaKey mediaKey, CancellationToken ct = default)
    {
        using var transcript = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, mediaKey.Key);
        var useAesGcm = AesGcmSupported(mediaKey.Key);
        using var aes = useAesGcm ? new AesGcm(mediaKey.Key, GcmTagSize) : null!;
        long chunkIndex = 0;
        while (true)
        {
            // Null means the input ended exactly on a frame boundary.
            var lengthBytes = await TryReadInt32Async(input, ct);
            if (lengthBytes is null) break;
            var length = lengthBytes.Value;
            // Rejects zero and anything above the writer's buffer size before allocating, so a
            // corrupt header cannot request a huge array.
            if (length <= 0 || length > ChunkPlaintextSize) throw new CryptographicException("Invalid media chunk length.");
            var cipher = new byte[length];
            var tag = new byte[GcmTagSize];
            await input.ReadExactlyAsync(cipher, ct);
            await input.ReadExactlyAsync(tag, ct);
            // Fed in the same order as EncryptAsync, so the transcript matches the writer's byte
            // for byte.
            transcript.AppendData(BitConverter.GetBytes(length));
            transcript.AppendData(cipher);
            transcript.AppendData(tag);
            var plain = new byte[length];
            var nonce = DeriveChunkNonce(mediaKey.Nonce, chunkIndex);
            var associatedData = BuildChunkAssociatedData(chunkIndex, length);
            if (useAesGcm)
            {
                try
                {
                    // On a tag failure the chunk is retried under the portable scheme, so a stream
                    // written on a platform without AES-GCM still decrypts here; if that also
                    // fails, it throws.
                    aes.Decrypt(nonce, cipher, tag, plain, associatedData);
                }
                catch (CryptographicException)
                {
                    DecryptPortable(mediaKey.Key, nonce, cipher, tag, plain, associatedData);
                }
            }
            else
            {
                DecryptPortable(mediaKey.Key, nonce, cipher, tag, plain, associatedData);
            }

            await output.WriteAsync(plain, ct);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(associatedData);
            chunkIndex++;
        }
        var actual = transcript.GetHashAndReset();
        try
        {
            // Spans of different lengths compare unequal, so a Tag that is not 16 bytes long
            // fails.
            if (!CryptographicOperations.FixedTimeEquals(actual.AsSpan(0, GcmTagSize), mediaKey.Tag))
                throw new CryptographicException("Media authentication failed.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// XORs the big-endian index into the last 8 nonce bytes: index 1 flips only the lowest bit of
    /// the final byte, and the first 4 bytes never change.
    /// </summary>
    private static byte[] DeriveChunkNonce(byte[] baseNonce, long chunkIndex)
    {
        if (baseNonce.Length != GcmNonceSize)
            throw new CryptographicException("Invalid media nonce.");
        var nonce = baseNonce.ToArray();
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, chunkIndex);
        for (var i = 0; i < counter.Length; i++)
            nonce[nonce.Length - counter.Length + i] ^= counter[i];
        return nonce;
    }

    /// <summary>
    /// The layout is 25 bytes: index (8), length (4), then a 13-byte label, binding each chunk to
    /// its position and size.
    /// </summary>
    private static byte[] BuildChunkAssociatedData(long chunkIndex, int plaintextLength)
    {
        var aad = new byte[8 + 4 + 13];
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(0, 8), chunkIndex);
        BinaryPrimitives.WriteInt32BigEndian(aad.AsSpan(8, 4), plaintextLength);
        "Buzz-Media-v2"u8.CopyTo(aad.AsSpan(8 + 4));
        return aad;
    }

    /// <summary>
    /// Constructs AesGcm only to see whether the platform allows it; any exception other than
    /// PlatformNotSupportedException propagates.
    /// </summary>
    private static bool AesGcmSupported(byte[] key)
    {
        try
        {
            using var aes = new AesGcm(key, GcmTagSize);
            return true;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies before decrypting, so nothing is written to plain when the tag is wrong.
    /// </summary>
    private static void DecryptPortable(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, Span<byte> plain, byte[] associatedData)
    {
        Span<byte> expectedTag = stackalloc byte[GcmTagSize];
        ComputePortableTag(key, nonce, cipher, expectedTag, associatedData);
        if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
            throw new CryptographicException("Media authentication failed.");
        XorWithKeyStream(key, nonce, cipher, plain);
    }

    /// <summary>
    /// Counter-mode keystream from HMAC-SHA256(key, nonce || counter), 32 bytes per block; a
    /// 70-byte chunk uses counters 0, 1 and 2, taking 6 bytes of the last block. The same call both
    /// encrypts and decrypts.
    /// </summary>
    private static void XorWithKeyStream(byte[] key, byte[] nonce, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var hmac = new HMACSHA256(key);
        var produced = 0;
        var counter = 0;
        while (produced < input.Length)
        {
            // Counter bytes use BitConverter order, which both sides share.
            var keyBlock = BitConverter.GetBytes(counter++);
            var material = new byte[nonce.Length + keyBlock.Length];
            nonce.CopyTo(material, 0);
            keyBlock.CopyTo(material, nonce.Length);
            var block = hmac.ComputeHash(material);
            var count = Math.Min(block.Length, input.Length - produced);
            for (var i = 0; i < count; i++)
                output[produced + i] = (byte)(input[produced + i] ^ block[i]);
            CryptographicOperations.ZeroMemory(keyBlock);
            CryptographicOperations.ZeroMemory(material);
            CryptographicOperations.ZeroMemory(block);
            produced += count;
        }
    }

    /// <summary>
    /// The tag is HMAC-SHA256 over associated data, nonce and ciphertext, cut to the tag span's
    /// length (16 here).
    /// </summary>
    private static void ComputePortableTag(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, Span<byte> tag, byte[] associatedData)
    {
        using var hmac = new HMACSHA256(key);
        var material = new byte[associatedData.Length + nonce.Length + cipher.Length];
        associatedData.AsSpan().CopyTo(material);
        nonce.AsSpan().CopyTo(material.AsSpan(associatedData.Length));
        cipher.CopyTo(material.AsSpan(associatedData.Length + nonce.Length));
        var hash = hmac.ComputeHash(material);
        hash.AsSpan(0, tag.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(material);
        CryptographicOperations.ZeroMemory(hash);
    }

    private static async Task WriteInt32Async(Stream output, int value, CancellationToken ct)
    {
        var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        await output.WriteAsync(bytes, ct);
    }

    private static async Task<int?> TryReadInt32Async(Stream input, CancellationToken ct)
    {
        var buffer = new byte[4];
        var offset = 0;
        // ReadAsync may return fewer bytes than asked for, so the header is gathered in a loop.
        while (offset < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(offset), ct);
            if (read == 0)
            {
                // End of stream before any header byte is a normal finish; mid-header it is
                // truncation.
                if (offset == 0) return null;
                throw new CryptographicException("Truncated media chunk header.");
            }
            offset += read;
        }
        return BinaryPrimitives.ReadInt32BigEndian(buffer);
    }
}
