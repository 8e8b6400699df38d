/*
 * Immutable record of five strings describing a device, its public keys and a server endpoint.
 */
namespace Buzz.Contracts;

public sealed record CreatePairingSessionRequest(
    string DeviceName,
    string DeviceType,
    string PublicDeviceKey,
    string PublicSigningKey,
    string ServerEndpoint);
