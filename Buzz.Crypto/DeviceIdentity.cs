/*
 * Holds one device key pair as Base64 PKCS#8 private and SPKI public text.
 */
namespace Buzz.Crypto;

public sealed record DeviceIdentity(string PrivateKeyPkcs8, string PublicKeySpki);
