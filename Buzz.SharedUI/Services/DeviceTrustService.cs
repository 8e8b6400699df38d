/*
 * Answers device trust questions by fetching the synced device list from the client on every call
 * and matching by device id, with no caching. Being listed is enough for IsTrustedAsync, so a
 * revoked device still counts as trusted there.
 */
using Buzz.Contracts;
using System.Security.Cryptography;

namespace Buzz.SharedUI.Services;

public sealed class DeviceTrustService(BuzzClient client) : IDeviceTrustService
{
    public async Task<bool> IsTrustedAsync(Guid deviceId, CancellationToken cancellationToken)
        => (await client.GetSyncDevicesAsync()).Any(x => x.DeviceId == deviceId);

    public async Task<bool> IsRevokedAsync(Guid deviceId, CancellationToken cancellationToken)
        => (await client.GetSyncDevicesAsync()).Any(x => x.DeviceId == deviceId && x.Revoked);

    public async Task<DevicePublicKey?> GetPublicKeyAsync(Guid deviceId, CancellationToken cancellationToken)
    {
        var device = (await client.GetSyncDevicesAsync()).FirstOrDefault(x => x.DeviceId == deviceId);
        if (device is null) return null;
        try
        {
            // The stored key is read as Base64 first. On FormatException its UTF-8 bytes are used
            // instead. Either way the fingerprint is the uppercase hex SHA-256 of the chosen
            // bytes.
            var raw = Convert.FromBase64String(device.PublicKey);
            return new DevicePublicKey(device.DeviceId, "ECDSA-P256-SHA256", raw,
                Convert.ToHexString(SHA256.HashData(raw)), device.LastOnlineUtc);
        }
        catch (FormatException)
        {
            var raw = System.Text.Encoding.UTF8.GetBytes(device.PublicKey);
            return new DevicePublicKey(device.DeviceId, "ECDSA-P256-SHA256", raw,
                Convert.ToHexString(SHA256.HashData(raw)), device.LastOnlineUtc);
        }
    }
}
