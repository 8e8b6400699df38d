/*
 * Contract for creating a device identity, encrypting a payload to one recipient device's public
 * key, and decrypting with an identity.
 */
using Buzz.Contracts;

namespace Buzz.Crypto;

public interface IConversationCrypto
{
    DeviceIdentity CreateIdentity();
    RecipientEnvelopeDto Encrypt(Guid recipientDeviceId, string recipientPublicKey, ReadOnlySpan<byte> plain);
    byte[] Decrypt(DeviceIdentity identity, RecipientEnvelopeDto envelope);
}
