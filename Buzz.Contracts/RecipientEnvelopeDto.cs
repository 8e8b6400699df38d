namespace Buzz.Contracts;

/// <summary>
/// Per-device ciphertext + Double Ratchet header.
/// </summary>
public sealed record RecipientEnvelopeDto(
    Guid RecipientDeviceId,
    string CipherText,
    string Nonce,
    string Tag,
    string SenderRatchetPublicKey,
    uint MessageNumber,
    uint PreviousChainLength);
