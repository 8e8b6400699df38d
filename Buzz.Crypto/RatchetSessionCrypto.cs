/*
 * Implements a double-ratchet style message session over P-256 ECDH, HKDF-SHA256 and AES-GCM,
 * keeping every key as base64 text inside a mutable RatchetSession. An initiator session is built
 * from the peer's identity public key, and a responder session from the peer's first envelope.
 * After that, Encrypt advances the sending chain and Decrypt advances the receiving chain. Decrypt
 * performs a DH ratchet whenever an envelope carries a new sender ratchet key. Out-of-order
 * messages are handled by storing skipped message keys per chain and number. Decrypt restores the
 * session's fields and skipped keys if any step throws.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Buzz.Contracts;

namespace Buzz.Crypto;

public interface IRatchetSessionCrypto
{
    RatchetIdentity CreateIdentity();
    RatchetSession CreateInitiatorSession(RatchetIdentity own, string remoteIdentityPublicKey);
    RatchetSession CreateResponderSession(RatchetIdentity own, RecipientEnvelopeDto firstEnvelope);
    RecipientEnvelopeDto Encrypt(Guid recipientDeviceId, RatchetSession session, ReadOnlySpan<byte> plaintext);
    byte[] Decrypt(RatchetIdentity own, RatchetSession session, RecipientEnvelopeDto envelope);
}

public sealed class RatchetSessionCrypto : IRatchetSessionCrypto
{
    /// <summary>
    /// These HKDF info labels keep root, chain and message derivations apart even when they take
    /// the same input key.
    /// </summary>
    private static readonly byte[] RootInfo = Encoding.UTF8.GetBytes("Buzz-Ratchet-Root-v1");
    private static readonly byte[] ChainInfo = Encoding.UTF8.GetBytes("Buzz-Ratchet-Chain-v1");
    private static readonly byte[] MessageInfo = Encoding.UTF8.GetBytes("Buzz-Ratchet-Message-v1");
    /// <summary>
    /// This cap counts stored skipped keys over all chains together; StoreSkippedKeys throws when
    /// the dictionary already holds this many, before adding another.
    /// </summary>
    private const int MaxSkippedKeys = 256;

    /// <summary>
    /// The private key goes out as base64 PKCS#8 and the public key as base64 SPKI, the forms
    /// ImportPrivate and ImportPublic read back.
    /// </summary>
    public RatchetIdentity CreateIdentity()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new RatchetIdentity(
            Convert.ToBase64String(ecdh.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The first root key comes from a fresh ratchet key pair and the peer's identity key. The
    /// responder, holding the identity private key, gets the same secret from the ratchet public
    /// key carried in the envelope. Both chains come from the root key by HKDF with distinct
    /// labels.
    /// </summary>
    public RatchetSession CreateInitiatorSession(RatchetIdentity own, string remoteIdentityPublicKey)
    {
        using var remote = ImportPublic(remoteIdentityPublicKey);
        using var ownRatchet = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var sharedSecret = ownRatchet.DeriveKeyMaterial(remote.PublicKey);
        var rootKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, null, RootInfo);
        var sendingChain = HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, 32, null, Encoding.UTF8.GetBytes("initiator-send"));
        var receivingChain = HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, 32, null, Encoding.UTF8.GetBytes("initiator-receive"));
        try
        {
            // RemoteRatchetPublicKey starts as the peer's identity key, so the first envelope from
            // the responder carries a different key and triggers the DH ratchet in Decrypt.
            return new RatchetSession
            {
                RootKey = Convert.ToBase64String(rootKey),
                SendingChainKey = Convert.ToBase64String(sendingChain),
                ReceivingChainKey = Convert.ToBase64String(receivingChain),
                OwnRatchetPrivateKey = Convert.ToBase64String(ownRatchet.ExportPkcs8PrivateKey()),
                OwnRatchetPublicKey = Convert.ToBase64String(ownRatchet.ExportSubjectPublicKeyInfo()),
                RemoteRatchetPublicKey = remoteIdentityPublicKey,
            };
        }
        finally
        {
            // The raw intermediate bytes are wiped once the session holds base64 copies of them.
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(rootKey);
            CryptographicOperations.ZeroMemory(sendingChain);
            CryptographicOperations.ZeroMemory(receivingChain);
        }
    }

    public RatchetSession CreateResponderSession(RatchetIdentity own, RecipientEnvelopeDto firstEnvelope)
    {
        using var localPrivate = ImportPrivate(own.PrivateKeyPkcs8);
        using var remote = ImportPublic(firstEnvelope.SenderRatchetPublicKey);
        using var ownRatchet = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // This equals the initiator's secret at creation: DH of the identity private key with the
        // initiator's ratchet public key.
        var sharedSecret = localPrivate.DeriveKeyMaterial(remote.PublicKey);
        var rootKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, null, RootInfo);
        // The responder's receiving chain is the initiator's sending chain, hence the same
        // "initiator-send" label.
        var receivingChain = HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, 32, null, Encoding.UTF8.GetBytes("initiator-send"));
        // The sending chain comes from a DH step with the fresh ratchet key, the step the initiator
        // mirrors when that key first reaches it: new root key (first 32 bytes), chain key (last 32).
        var dhSend = ownRatchet.DeriveKeyMaterial(remote.PublicKey);
        var newRootForSend = HKDF.DeriveKey(HashAlgorithmName.SHA256, dhSend, 64, rootKey, RootInfo);
        try
        {
            // Setting RemoteRatchetPublicKey to the envelope's sender key means Decrypt on this
            // first envelope finds the keys equal and takes no DH step.
            return new RatchetSession
            {
                RootKey = Convert.ToBase64String(newRootForSend[..32]),
                SendingChainKey = Convert.ToBase64String(newRootForSend[32..]),
                ReceivingChainKey = Convert.ToBase64String(receivingChain),
                OwnRatchetPrivateKey = Convert.ToBase64String(ownRatchet.ExportPkcs8PrivateKey()),
                OwnRatchetPublicKey = Convert.ToBase64String(ownRatchet.ExportSubjectPublicKeyInfo()),
                RemoteRatchetPublicKey = firstEnvelope.SenderRatchetPublicKey,
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(rootKey);
            CryptographicOperations.ZeroMemory(dhSend);
            CryptographicOperations.ZeroMemory(newRootForSend);
            CryptographicOperations.ZeroMemory(receivingChain);
        }
    }

    public RecipientEnvelopeDto Encrypt(Guid recipientDeviceId, RatchetSession session, ReadOnlySpan<byte> plaintext)
    {
        // The key for message number n comes from the current chain key with n in the HKDF info.
        // The chain key and counter are replaced only after encryption succeeds, so a throw leaves
        // the session unchanged.
        var chainKey = Convert.FromBase64String(session.SendingChainKey);
        var (nextChainKey, messageKey) = AdvanceChain(chainKey, session.SendingMessageNumber);
        // A random 12-byte nonce is drawn for each message, and the 16-byte tag matches the tag
        // size given to AesGcm.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipherText = new byte[plaintext.Length];
        var tag = new byte[16];
        // The number is captured before the increment so the envelope and associated data carry
        // the number whose key was used. For example, with SendingMessageNumber 3 the envelope
        // says 3 and the session moves on to 4.
        var messageNumber = session.SendingMessageNumber;
        // The associated data binds the recipient device, sender ratchet key, number and previous
        // chain length into the tag, so altering any of these envelope fields makes decryption
        // fail.
        var associatedData = BuildAssociatedData(
            recipientDeviceId,
            session.OwnRatchetPublicKey,
            messageNumber,
            session.PreviousSendingChainLength);

        try
        {
            using var aesgcm = new AesGcm(messageKey, 16);
            aesgcm.Encrypt(nonce, plaintext, cipherText, tag, associatedData);
            session.SendingChainKey = Convert.ToBase64String(nextChainKey);
            session.SendingMessageNumber++;
            return new RecipientEnvelopeDto(
                recipientDeviceId,
                Convert.ToBase64String(cipherText),
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(tag),
                session.OwnRatchetPublicKey,
                messageNumber,
                session.PreviousSendingChainLength);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chainKey);
            CryptographicOperations.ZeroMemory(nextChainKey);
            CryptographicOperations.ZeroMemory(messageKey);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    public byte[] Decrypt(RatchetIdentity own, RatchetSession session, RecipientEnvelopeDto envelope)
    {
        // This is a snapshot of every scalar session field, restored in the catch block if any
        // step throws, so a bad envelope cannot leave a half-ratcheted session.
        var savedRootKey = session.RootKey;
        var savedSendingChainKey = session.SendingChainKey;
        var savedReceivingChainKey = session.ReceivingChainKey;
        var savedOwnPrivateKey = session.OwnRatchetPrivateKey;
        var savedOwnPublicKey = session.OwnRatchetPublicKey;
        var savedRemotePublicKey = session.RemoteRatchetPublicKey;
        var savedSendingNumber = session.SendingMessageNumber;
        var savedReceivingNumber = session.ReceivingMessageNumber;
        var savedPreviousSendingLength = session.PreviousSendingChainLength;
        // This log records skipped-key writes made during this call, each paired with the value it
        // replaced or null, so they can be undone in reverse order.
        var storedSkipped = new List<(string Id, string? Previous)>();
        var skippedId = SkippedKeyId(envelope.SenderRatchetPublicKey, envelope.MessageNumber);
        // This check runs before any ratchet. A key stored for this sender key and number marks
        // the message as late, even when its chain is no longer the current one.
        var late = session.SkippedMessageKeys.ContainsKey(skippedId);
        string? takenSkipped = null;

        try
        {
            // A different sender key means the peer has ratcheted, unless a key of that earlier
            // chain was stored for this message. The rest of the current receiving chain, up to the
            // length the peer gives, is stored before the DH step resets both counters to zero.
            if (!late && !string.Equals(session.RemoteRatchetPublicKey, envelope.SenderRatchetPublicKey, StringComparison.Ordinal))
            {
                StoreSkippedKeys(envelope.PreviousChainLength);
                PerformDhRatchet(own, session, envelope.SenderRatchetPublicKey, envelope.PreviousChainLength);
            }

            // An older number, or one of an earlier chain, can only be decrypted from a stored
            // skipped key, which is removed so that message cannot be decrypted twice.
            if (late || envelope.MessageNumber < session.ReceivingMessageNumber)
            {
                // A number below the counter with no stored key was already decrypted or is out of
                // reach, so it throws; for example, replaying message 2 after it was read.
                if (!session.SkippedMessageKeys.Remove(skippedId, out var skippedKeyBase64))
                {
                    throw new CryptographicException("Message key no longer available.");
                }

                // The taken key is remembered so the catch block can put it back if authentication
                // fails.
                takenSkipped = skippedKeyBase64;
                var skippedKey = Convert.FromBase64String(skippedKeyBase64);
                try
                {
                    return DecryptWithKey(skippedKey, envelope);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(skippedKey);
                }
            }

            // Keys for the gap numbers of the current chain are stored before the key for this
            // message is derived.
            StoreSkippedKeys(envelope.MessageNumber);

            // Derives and stores keys, under the chain's sender key, for every gap number of the
            // receiving chain so late messages remain decryptable; e.g. receiving at 2 with an
            // envelope of 5 stores keys 2, 3 and 4.
            void StoreSkippedKeys(uint until)
            {
                // Each pass advances the chain one step and files its message key under
                // RemoteRatchetPublicKey as read at that moment. Because of this, the call made
                // before the DH ratchet files keys under the old chain's sender key.
                while (session.ReceivingMessageNumber < until)
                {
                    if (session.SkippedMessageKeys.Count >= MaxSkippedKeys)
                    {
                        throw new CryptographicException("Too many skipped message keys.");
                    }

                    var receivingChain = Convert.FromBase64String(session.ReceivingChainKey);
                    var (nextReceivingChain, skippedKey) = AdvanceChain(receivingChain, session.ReceivingMessageNumber);
                    session.ReceivingChainKey = Convert.ToBase64String(nextReceivingChain);
                    var id = SkippedKeyId(session.RemoteRatchetPublicKey, session.ReceivingMessageNumber);
                    // The overwritten value, if any, is recorded so rollback can restore it rather
                    // than just delete the entry.
                    storedSkipped.Add((id, session.SkippedMessageKeys.TryGetValue(id, out var previousSkipped) ? previousSkipped : null));
                    session.SkippedMessageKeys[id] = Convert.ToBase64String(skippedKey);
                    session.ReceivingMessageNumber++;
                    CryptographicOperations.ZeroMemory(receivingChain);
                    CryptographicOperations.ZeroMemory(skippedKey);
                }
            }

            // After storing, the counter equals the envelope number; this step derives that
            // message's own key and moves the counter one past it.
            var currentChain = Convert.FromBase64String(session.ReceivingChainKey);
            var (nextChain, messageKey) = AdvanceChain(currentChain, session.ReceivingMessageNumber);
            session.ReceivingChainKey = Convert.ToBase64String(nextChain);
            session.ReceivingMessageNumber++;

            try
            {
                return DecryptWithKey(messageKey, envelope);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(currentChain);
                CryptographicOperations.ZeroMemory(nextChain);
                CryptographicOperations.ZeroMemory(messageKey);
            }
        }
        catch
        {
            // Undoing in reverse means that if one id was written twice, its oldest previous value
            // is what remains.
            for (var i = storedSkipped.Count - 1; i >= 0; i--)
            {
                var (id, previous) = storedSkipped[i];
                if (previous is null)
                {
                    session.SkippedMessageKeys.Remove(id);
                }
                else
                {
                    session.SkippedMessageKeys[id] = previous;
                }
            }

            // The skipped key removed for this message is put back so a later valid copy can still
            // be decrypted.
            if (takenSkipped is not null)
            {
                session.SkippedMessageKeys[skippedId] = takenSkipped;
            }

            // The scalar fields return to their snapshot before the original exception is
            // rethrown.
            session.RootKey = savedRootKey;
            session.SendingChainKey = savedSendingChainKey;
            session.ReceivingChainKey = savedReceivingChainKey;
            session.OwnRatchetPrivateKey = savedOwnPrivateKey;
            session.OwnRatchetPublicKey = savedOwnPublicKey;
            session.RemoteRatchetPublicKey = savedRemotePublicKey;
            session.SendingMessageNumber = savedSendingNumber;
            session.ReceivingMessageNumber = savedReceivingNumber;
            session.PreviousSendingChainLength = savedPreviousSendingLength;
            throw;
        }
    }

    /// <summary>
    /// Both outputs come from the same chain key under different labels, each followed by the
    /// big-endian message number; for example, number 5 appends the bytes 00 00 00 05.
    /// </summary>
    private static (byte[] NextChainKey, byte[] MessageKey) AdvanceChain(byte[] chainKey, uint messageNumber)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(number, messageNumber);
        var messageInfo = MessageInfo.Concat(number.ToArray()).ToArray();
        var chainInfo = ChainInfo.Concat(number.ToArray()).ToArray();
        return (
            HKDF.DeriveKey(HashAlgorithmName.SHA256, chainKey, 32, null, chainInfo),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, chainKey, 32, null, messageInfo));
    }

    /// <summary>A skipped key belongs to one chain, named by its sender ratchet key, and one number.</summary>
    private static string SkippedKeyId(string senderRatchetPublicKey, uint messageNumber) =>
        senderRatchetPublicKey + ":" + messageNumber.ToString(CultureInfo.InvariantCulture);

    private static byte[] DecryptWithKey(byte[] messageKey, RecipientEnvelopeDto envelope)
    {
        // The associated data is rebuilt from the envelope's own fields, so it matches Encrypt's
        // only if none were changed. On a tag mismatch, AesGcm.Decrypt throws
        // CryptographicException, which Decrypt's catch turns into a rollback.
        var cipherText = Convert.FromBase64String(envelope.CipherText);
        var nonce = Convert.FromBase64String(envelope.Nonce);
        var tag = Convert.FromBase64String(envelope.Tag);
        var associatedData = BuildAssociatedData(
            envelope.RecipientDeviceId,
            envelope.SenderRatchetPublicKey,
            envelope.MessageNumber,
            envelope.PreviousChainLength);
        var plain = new byte[cipherText.Length];
        try
        {
            using var aesgcm = new AesGcm(messageKey, 16);
            aesgcm.Decrypt(nonce, cipherText, tag, plain, associatedData);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    private static byte[] BuildAssociatedData(
        Guid recipientDeviceId,
        string senderRatchetPublicKey,
        uint messageNumber,
        uint previousChainLength)
    {
        // The fields are joined with newlines behind a version label, and both sides must build
        // this string identically for the tag to verify.
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            "Buzz-Ratchet-Envelope-v2",
            recipientDeviceId.ToString("D"),
            senderRatchetPublicKey,
            messageNumber.ToString(CultureInfo.InvariantCulture),
            previousChainLength.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// This performs two DH steps. First, the current own ratchet key with the peer's new key gives
    /// the receiving chain. Then a freshly generated key pair with the same peer key gives the
    /// sending chain. Each step uses the current root key as HKDF salt and splits 64 bytes into the
    /// next root key and a chain key.
    /// </summary>
    private static void PerformDhRatchet(
        RatchetIdentity _,
        RatchetSession session,
        string remoteRatchetPublicKey,
        uint previousChainLength)
    {
        // The count sent on the outgoing chain becomes PreviousSendingChainLength, which later
        // envelopes carry so the peer can store keys for messages of that chain it has not yet
        // seen.
        session.PreviousSendingChainLength = session.SendingMessageNumber;
        session.SendingMessageNumber = 0;
        session.ReceivingMessageNumber = 0;

        using (var ownRatchet = ImportPrivate(session.OwnRatchetPrivateKey))
        using (var remote = ImportPublic(remoteRatchetPublicKey))
        {
            var dhReceive = ownRatchet.DeriveKeyMaterial(remote.PublicKey);
            var rootForReceive = Convert.FromBase64String(session.RootKey);
            var newRootForReceive = HKDF.DeriveKey(HashAlgorithmName.SHA256, dhReceive, 64, rootForReceive, RootInfo);
            session.RootKey = Convert.ToBase64String(newRootForReceive[..32]);
            session.ReceivingChainKey = Convert.ToBase64String(newRootForReceive[32..]);
            session.RemoteRatchetPublicKey = remoteRatchetPublicKey;
            CryptographicOperations.ZeroMemory(dhReceive);
            CryptographicOperations.ZeroMemory(rootForReceive);
            CryptographicOperations.ZeroMemory(newRootForReceive);
        }

        // The new pair's public key goes out in later envelopes, and its change is what triggers
        // the peer's own DH step.
        using var nextRatchet = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var remoteForSend = ImportPublic(remoteRatchetPublicKey);
        var dhSend = nextRatchet.DeriveKeyMaterial(remoteForSend.PublicKey);
        var rootForSend = Convert.FromBase64String(session.RootKey);
        var newRootForSend = HKDF.DeriveKey(HashAlgorithmName.SHA256, dhSend, 64, rootForSend, RootInfo);
        session.RootKey = Convert.ToBase64String(newRootForSend[..32]);
        session.SendingChainKey = Convert.ToBase64String(newRootForSend[32..]);
        // The old own ratchet private key is overwritten here, so messages of the replaced
        // receiving chain can afterwards be read only from stored skipped keys.
        session.OwnRatchetPrivateKey = Convert.ToBase64String(nextRatchet.ExportPkcs8PrivateKey());
        session.OwnRatchetPublicKey = Convert.ToBase64String(nextRatchet.ExportSubjectPublicKeyInfo());
        CryptographicOperations.ZeroMemory(dhSend);
        CryptographicOperations.ZeroMemory(rootForSend);
        CryptographicOperations.ZeroMemory(newRootForSend);
    }

    /// <summary>
    /// Create picks a default curve, but the import replaces the key, so the curve comes from the
    /// PKCS#8 data.
    /// </summary>
    private static ECDiffieHellman ImportPrivate(string pkcs8)
    {
        var ecdh = ECDiffieHellman.Create();
        ecdh.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _);
        return ecdh;
    }

    /// <summary>
    /// As in ImportPrivate, the curve comes from the imported SPKI data rather than from Create.
    /// </summary>
    private static ECDiffieHellman ImportPublic(string spki)
    {
        var ecdh = ECDiffieHellman.Create();
        ecdh.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
        return ecdh;
    }
}
