/*
 * Gives two devices matching send and receive keys for a message-by-message symmetric chain, then
 * seals and opens envelopes with per-message keys. Both session constructors hash the two public
 * identity strings, in sorted order, into a shared root. They split that root into a low-to-high
 * and a high-to-low chain, so each side's sending chain equals the other's receiving chain.
 * Encrypt and Decrypt step their chain with HKDF keyed on the message number and write the new
 * chain key and counter back into the mutable RatchetSession, which the caller must keep between
 * calls. Sealing uses AES-GCM, falling back to an HMAC-SHA256 keystream and tag where AES-GCM
 * throws PlatformNotSupportedException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Buzz.Contracts;

namespace Buzz.Crypto;

/// <summary>
/// Portable deterministic development ratchet.
///
/// This intentionally does not require OpenSsl. It provides browser/headless-build
/// compatible deterministic development crypto semantics while native crypto remains
/// unavailable. Production crypto must replace this with a native/audited engine.
/// </summary>
public sealed class PortableDevelopmentRatchetSessionCrypto : IRatchetSessionCrypto
{
    /// <summary>
    /// HKDF info labels that keep root, chain and message derivations apart even when they start
    /// from the same key bytes.
    /// </summary>
    private static readonly byte[] RootInfo = Encoding.UTF8.GetBytes("Buzz-Portable-Root-v1");
    private static readonly byte[] ChainInfo = Encoding.UTF8.GetBytes("Buzz-Portable-Chain-v1");
    private static readonly byte[] MessageInfo = Encoding.UTF8.GetBytes("Buzz-Portable-Message-v1");
    // Bounds how far one envelope may move the receiving chain ahead.
    private const uint MaxSkip = 256;

    public RatchetIdentity CreateIdentity()
    {
        // The same Base64 string of 32 random bytes fills both the private and the public field of
        // the returned identity.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return new RatchetIdentity(secret, secret);
    }

    public RatchetSession CreateInitiatorSession(RatchetIdentity own, string remoteIdentityPublicKey)
    {
        // DeriveRoot sorts its two inputs, so the initiator and the responder reach the same root
        // whichever side calls.
        var root = DeriveRoot(own.PublicKeySpki, remoteIdentityPublicKey);
        // The own public key is passed both as the secret and as the key that picks direction; the
        // side whose key sorts lower ordinally sends on the low-to-high chain.
        var (sending, receiving) = DeriveDirectionalChains(own.PublicKeySpki, remoteIdentityPublicKey, own.PublicKeySpki);

        return new RatchetSession
        {
            RootKey = root,
            SendingChainKey = sending,
            ReceivingChainKey = receiving,
            OwnRatchetPrivateKey = own.PrivateKeyPkcs8,
            OwnRatchetPublicKey = own.PublicKeySpki,
            RemoteRatchetPublicKey = remoteIdentityPublicKey,
        };
    }

    public RatchetSession CreateResponderSession(RatchetIdentity own, RecipientEnvelopeDto firstEnvelope)
    {
        // Mirrors the initiator path but takes the peer key from the first envelope's sender
        // field; because derivation is symmetric, this receiving chain equals the initiator's
        // sending chain, starting at message number 0.
        var root = DeriveRoot(own.PublicKeySpki, firstEnvelope.SenderRatchetPublicKey);
        var (sending, receiving) = DeriveDirectionalChains(own.PublicKeySpki, firstEnvelope.SenderRatchetPublicKey, own.PublicKeySpki);

        return new RatchetSession
        {
            RootKey = root,
            SendingChainKey = sending,
            ReceivingChainKey = receiving,
            OwnRatchetPrivateKey = own.PrivateKeyPkcs8,
            OwnRatchetPublicKey = own.PublicKeySpki,
            RemoteRatchetPublicKey = firstEnvelope.SenderRatchetPublicKey,
        };
    }

    /// <summary>
    /// Uses the current sending number's key, seals, then stores the next chain key and increments
    /// the counter in place, so two calls on one session give numbers 0 and 1 under different keys.
    /// </summary>
    public RecipientEnvelopeDto Encrypt(Guid recipientDeviceId, RatchetSession session, ReadOnlySpan<byte> plaintext)
    {
        var chainKey = Convert.FromBase64String(session.SendingChainKey);
        var (nextChainKey, messageKey) = AdvanceChain(chainKey, session.SendingMessageNumber);
        // A fresh random 12-byte nonce per message, the size AES-GCM expects; it travels in the
        // envelope.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[16];

        var messageNumber = session.SendingMessageNumber;
        // Binds recipient device, sender key, message number and previous chain length into the
        // tag, so altering any of these envelope fields makes the tag check in Decrypt fail.
        var associatedData = BuildAssociatedData(recipientDeviceId, session.OwnRatchetPublicKey, messageNumber, session.PreviousSendingChainLength);
        EncryptPortable(messageKey, nonce, plaintext, cipher, tag, associatedData);

        // Chain state changes only after sealing succeeds; if EncryptPortable throws, the session
        // keeps its old key and number.
        session.SendingChainKey = Convert.ToBase64String(nextChainKey);
        session.SendingMessageNumber++;

        CryptographicOperations.ZeroMemory(chainKey);
        CryptographicOperations.ZeroMemory(nextChainKey);
        CryptographicOperations.ZeroMemory(messageKey);
        CryptographicOperations.ZeroMemory(associatedData);

        return new RecipientEnvelopeDto(
            recipientDeviceId,
            Convert.ToBase64String(cipher),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            session.OwnRatchetPublicKey,
            messageNumber,
            session.PreviousSendingChainLength);
    }

    /// <summary>
    /// Steps the receiving chain forward to the envelope's number, keeps only that number's message
    /// key, then opens the envelope; on any failure the chain is rolled back.
    /// </summary>
    public byte[] Decrypt(RatchetIdentity own, RatchetSession session, RecipientEnvelopeDto envelope)
    {
        // Each session has one fixed peer key; a different sender key is rejected before any state
        // changes.
        if (!string.Equals(session.RemoteRatchetPublicKey, envelope.SenderRatchetPublicKey, StringComparison.Ordinal))
        {
            throw new CryptographicException("Portable development ratchet does not support DH ratchet key changes.");
        }

        // Limits forward jumps: with ReceivingMessageNumber 10, envelope 265 passes (gap 255) and
        // 266 is refused. The first test keeps the uint subtraction from wrapping when the
        // envelope number is behind.
        if (envelope.MessageNumber >= session.ReceivingMessageNumber && envelope.MessageNumber - session.ReceivingMessageNumber >= MaxSkip)
        {
            throw new CryptographicException("Too many skipped message keys.");
        }

        var chainKey = Convert.FromBase64String(session.ReceivingChainKey);
        var messageKey = Array.Empty<byte>();
        // Copies taken before the loop mutates the session, restored by the catch block.
        var savedChainKey = session.ReceivingChainKey;
        var savedNumber = session.ReceivingMessageNumber;

        try
        {
            // Example: expecting 3, envelope 5 runs steps 3, 4 and 5, leaves the counter at 6 and
            // keeps only step 5's key. For a number already passed, the loop does not run and
            // messageKey stays empty.
            while (session.ReceivingMessageNumber <= envelope.MessageNumber)
            {
                var (nextChainKey, nextMessageKey) = AdvanceChain(chainKey, session.ReceivingMessageNumber);
                CryptographicOperations.ZeroMemory(chainKey);
                chainKey = nextChainKey;
                session.ReceivingChainKey = Convert.ToBase64String(nextChainKey);
                session.ReceivingMessageNumber++;

                // The counter was just incremented, so minus one is the number whose key this step
                // produced; keys for skipped numbers are wiped, not kept.
                if (session.ReceivingMessageNumber - 1 == envelope.MessageNumber)
                {
                    messageKey = nextMessageKey;
                }
                else
                {
                    CryptographicOperations.ZeroMemory(nextMessageKey);
                }
            }

            var cipher = Convert.FromBase64String(envelope.CipherText);
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var tag = Convert.FromBase64String(envelope.Tag);
            var plain = new byte[cipher.Length];

            var associatedData = BuildAssociatedData(
                envelope.RecipientDeviceId,
                envelope.SenderRatchetPublicKey,
                envelope.MessageNumber,
                envelope.PreviousChainLength);

            DecryptPortable(messageKey, nonce, cipher, tag, plain, associatedData);
            return plain;
        }
        catch
        {
            // A forged or corrupt envelope leaves the receiving chain where it was.
            session.ReceivingChainKey = savedChainKey;
            session.ReceivingMessageNumber = savedNumber;
            throw;
        }
        finally
        {
            // chainKey is the last array already stored into the session as Base64, so wiping it
            // here leaves the stored string intact.
            CryptographicOperations.ZeroMemory(chainKey);
            CryptographicOperations.ZeroMemory(messageKey);
        }
    }

    private static string DeriveRoot(string ownSecret, string remoteSecret)
    {
        // Sorting makes the result order-independent: (a, b) and (b, a) join to the same
        // colon-separated string before HKDF-SHA256 with no salt.
        var ordered = new[] { ownSecret, remoteSecret }
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();

        var input = Encoding.UTF8.GetBytes($"{ordered[0]}:{ordered[1]}");
        var root = HKDF.DeriveKey(HashAlgorithmName.SHA256, input, 32, salt: null, info: RootInfo);
        CryptographicOperations.ZeroMemory(input);
        return Convert.ToBase64String(root);
    }

    private static (string sending, string receiving) DeriveDirectionalChains(
        string ownSecret,
        string remoteSecret,
        string ownPublicKey)
    {
        var root = Convert.FromBase64String(DeriveRoot(ownSecret, remoteSecret));
        // Example: with keys "A" and "B", side A sends on low-to-high and receives on high-to-low,
        // and side B the reverse.
        var low = new[] { ownPublicKey, remoteSecret }.OrderBy(x => x, StringComparer.Ordinal).First();
        var lowToHigh = HKDF.DeriveKey(HashAlgorithmName.SHA256, root, 32, salt: null, info: Encoding.UTF8.GetBytes("low-to-high"));
        var highToLow = HKDF.DeriveKey(HashAlgorithmName.SHA256, root, 32, salt: null, info: Encoding.UTF8.GetBytes("high-to-low"));
        var amLow = string.Equals(ownPublicKey, low, StringComparison.Ordinal);
        var sending = Convert.ToBase64String(amLow ? lowToHigh : highToLow);
        var receiving = Convert.ToBase64String(amLow ? highToLow : lowToHigh);

        CryptographicOperations.ZeroMemory(root);
        CryptographicOperations.ZeroMemory(lowToHigh);
        CryptographicOperations.ZeroMemory(highToLow);

        return (sending, receiving);
    }

    /// <summary>
    /// Appends the big-endian message number to the chain and message labels, so each number gets
    /// distinct derivations from the same chain key; the caller must wipe both returned arrays.
    /// </summary>
    private static (byte[] nextChainKey, byte[] messageKey) AdvanceChain(byte[] chainKey, uint messageNumber)
    {
        Span<byte> n = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(n, messageNumber);
        var messageInput = MessageInfo.Concat(n.ToArray()).ToArray();
        var chainInput = ChainInfo.Concat(n.ToArray()).ToArray();

        return (
            HKDF.DeriveKey(HashAlgorithmName.SHA256, chainKey, 32, salt: null, info: chainInput),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, chainKey, 32, salt: null, info: messageInput));
    }

    private static void EncryptPortable(
        byte[] key,
        byte[] nonce,
        ReadOnlySpan<byte> plain,
        Span<byte> cipher,
        Span<byte> tag,
        byte[] associatedData)
    {
        // The AES-GCM path and the fallback compute tags differently, so an envelope sealed by one
        // path does not verify under the other.
        try
        {
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Encrypt(nonce, plain, cipher, tag, associatedData);
        }
        catch (PlatformNotSupportedException)
        {
            XorWithKeyStream(key, nonce, plain, cipher);
            ComputeTag(key, nonce, cipher, tag, associatedData);
        }
    }

    private static void DecryptPortable(
        byte[] key,
        byte[] nonce,
        ReadOnlySpan<byte> cipher,
        ReadOnlySpan<byte> tag,
        Span<byte> plain,
        byte[] associatedData)
    {
        try
        {
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Decrypt(nonce, cipher, tag, plain, associatedData);
        }
        catch (PlatformNotSupportedException)
        {
            // The fallback checks the tag in constant time before any plaintext is written; on
            // mismatch plain stays untouched.
            var expectedTag = new byte[16];
            try
            {
                ComputeTag(key, nonce, cipher, expectedTag, associatedData);
                if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
                {
                    throw new CryptographicException("Portable message authentication failed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedTag);
            }

            XorWithKeyStream(key, nonce, cipher, plain);
        }
    }

    /// <summary>
    /// Keystream blocks are HMAC-SHA256(key, nonce || counter) with a 4-byte counter from
    /// BitConverter, so byte order follows the platform. Example: 70 input bytes use counters 0, 1
    /// and 2, and the last block contributes 6 bytes. The same call encrypts and decrypts.
    /// </summary>
    private static void XorWithKeyStream(byte[] key, byte[] nonce, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var hmac = new HMACSHA256(key);
        var offset = 0;
        var counter = 0;

        while (offset < input.Length)
        {
            var counterBytes = BitConverter.GetBytes(counter++);
            var block = hmac.ComputeHash(nonce.Concat(counterBytes).ToArray());
            var take = Math.Min(block.Length, input.Length - offset);
            for (var i = 0; i < take; i++)
            {
                output[offset + i] = (byte)(input[offset + i] ^ block[i]);
            }

            CryptographicOperations.ZeroMemory(block);
            CryptographicOperations.ZeroMemory(counterBytes);
            offset += take;
        }
    }

    /// <summary>
    /// HMAC-SHA256 over associated data, nonce and ciphertext concatenated, truncated from 32 bytes
    /// to tag.Length, which is 16 here.
    /// </summary>
    private static void ComputeTag(byte[] key, byte[] nonce, ReadOnlySpan<byte> cipher, Span<byte> tag, byte[] associatedData)
    {
        using var hmac = new HMACSHA256(key);
        var input = associatedData.Concat(nonce).Concat(cipher.ToArray()).ToArray();
        var fullTag = hmac.ComputeHash(input);
        fullTag.AsSpan(0, tag.Length).CopyTo(tag);

        CryptographicOperations.ZeroMemory(input);
        CryptographicOperations.ZeroMemory(fullTag);
    }

    private static byte[] BuildAssociatedData(
        Guid recipientDeviceId,
        string senderRatchetPublicKey,
        uint messageNumber,
        uint previousChainLength)
    {
        // Invariant-culture numbers and the D-format Guid make sender and receiver produce
        // identical bytes regardless of locale.
        return Encoding.UTF8.GetBytes(string.Join('\n',
            "Buzz-Portable-Ratchet-Envelope-v2",
            recipientDeviceId.ToString("D"),
            senderRatchetPublicKey,
            messageNumber.ToString(CultureInfo.InvariantCulture),
            previousChainLength.ToString(CultureInfo.InvariantCulture)));
    }
}
