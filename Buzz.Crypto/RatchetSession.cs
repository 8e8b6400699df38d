/*
 * Holds an identity key pair as strings, plus the mutable per-peer state that the ratchet reads
 * and rewrites on every encrypt and decrypt, with Base64 keys and message counters starting at
 * zero.
 */
namespace Buzz.Crypto;

public sealed record RatchetIdentity(string PrivateKeyPkcs8, string PublicKeySpki);

public sealed class RatchetSession
{
    public string RootKey { get; set; } = "";
    public string SendingChainKey { get; set; } = "";
    public string ReceivingChainKey { get; set; } = "";
    public string OwnRatchetPrivateKey { get; set; } = "";
    public string OwnRatchetPublicKey { get; set; } = "";
    public string RemoteRatchetPublicKey { get; set; } = "";

    public uint SendingMessageNumber { get; set; }
    public uint ReceivingMessageNumber { get; set; }
    public uint PreviousSendingChainLength { get; set; }
    public Dictionary<string, string> SkippedMessageKeys { get; set; } = new();
}
