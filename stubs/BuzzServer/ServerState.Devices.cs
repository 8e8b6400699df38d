// Stand-in of the Buzz server (not the real server): the state of pairing, device recovery,
// password reset and e-mail change.
using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.Server;

public sealed partial class ServerState
{
    public Dictionary<Guid, PairingSession> PairingSessions { get; } = new();

    /// <summary>Password reset codes by lower-case address.</summary>
    public Dictionary<string, string> ResetCodes { get; } = new();

    /// <summary>Device recovery codes by the device they approve.</summary>
    public Dictionary<Guid, string> RecoveryCodes { get; } = new();

    public Dictionary<Guid, EmailChange> EmailChanges { get; } = new();

    /// <summary>Marks a signed-in device as seen now; true when it is approved.</summary>
    public bool TouchDevice(Guid deviceId)
    {
        lock (Sync)
        {
            if (!Devices.TryGetValue(deviceId, out var device)) return false;
            device.LastSeenUtc = DateTimeOffset.UtcNow;
            return device.Approved && !device.Revoked;
        }
    }

    /// <summary>Upper-case hex SHA-256 of a base64 key, as the app shows and checks it.</summary>
    public static string Fingerprint(string? publicKey)
    {
        try { return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKey ?? ""))); }
        catch (FormatException) { return ""; }
    }

    public PairingSessionDto ToDto(PairingSession session) => new(
        session.Id, session.UserId, session.DeviceId, session.DeviceName, session.DeviceType, session.PublicDeviceKey,
        session.PublicSigningKey, Fingerprint(session.PublicDeviceKey), session.ExpiresUtc, session.Approved, session.Rejected);

    /// <summary>
    /// Approves the session's device when the grant matches the session and carries a valid
    /// signature of the approving device, an approved device of the same account. Null when
    /// approved, otherwise the reason.
    /// </summary>
    public string? Approve(PairingSession session, Guid approvingDeviceId, byte[] signedGrant)
    {
        if (session.Approved || session.Rejected || session.ExpiresUtc <= DateTimeOffset.UtcNow) return "Die Kopplung ist nicht mehr offen.";
        SignedDevicePairingGrant? envelope;
        DevicePairingGrant? grant;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedDevicePairingGrant>(signedGrant);
            grant = envelope is null ? null : JsonSerializer.Deserialize<DevicePairingGrant>(envelope.Grant);
        }
        catch (JsonException)
        {
            return "Die Freigabe ist ungültig.";
        }

        if (envelope is null || grant is null
            || grant.PairingSessionId != session.Id || grant.AccountId != session.UserId || grant.NewDeviceId != session.DeviceId
            || grant.ApprovingDeviceId != approvingDeviceId || grant.PublicDeviceKey != session.PublicDeviceKey
            || grant.PublicSigningKey != session.PublicSigningKey || grant.ExpiresUtc != session.ExpiresUtc)
        {
            return "Die Freigabe passt nicht zur Kopplung.";
        }

        if (!Devices.TryGetValue(approvingDeviceId, out var approver) || approver.UserId != session.UserId || string.IsNullOrEmpty(approver.SigningPublicKey))
        {
            return "Das freigebende Gerät hat keinen Signaturschlüssel.";
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(approver.SigningPublicKey), out _);
        if (!ecdsa.VerifyData(envelope.Grant, envelope.Signature, HashAlgorithmName.SHA256)) return "Die Signatur der Freigabe ist ungültig.";
        if (!Devices.TryGetValue(session.DeviceId, out var device) || device.Revoked) return "Das Gerät ist nicht mehr angemeldet.";

        session.Approved = true;
        device.Approved = true;
        device.SignedGrant = signedGrant;
        if (session.PublicSigningKey.Length > 0) device.SigningPublicKey = session.PublicSigningKey;
        return null;
    }
}

/// <summary>A new device's request to be approved, open for ten minutes.</summary>
public sealed class PairingSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string DeviceType { get; init; }
    public required string PublicDeviceKey { get; init; }
    public required string PublicSigningKey { get; init; }
    public required string ManualCode { get; init; }
    public string Token { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public byte[] Nonce { get; } = RandomNumberGenerator.GetBytes(16);
    public DateTimeOffset ExpiresUtc { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
    public bool Approved { get; set; }
    public bool Rejected { get; set; }
    public bool IsOpen => !Approved && !Rejected && ExpiresUtc > DateTimeOffset.UtcNow;
}

/// <summary>A change of an account's address, confirmed by one code to each address.</summary>
public sealed class EmailChange
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string NewEmail { get; init; }
    public required string CurrentCode { get; init; }
    public required string NewCode { get; init; }
    public DateTimeOffset ExpiresUtc { get; } = DateTimeOffset.UtcNow.AddMinutes(30);
}
