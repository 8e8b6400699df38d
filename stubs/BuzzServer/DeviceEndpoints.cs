// Stand-in of the Buzz server (not the real server): device status, pairing, recovery and the
// device lists of an account.
using System.Security.Claims;
using System.Security.Cryptography;
using Buzz.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

public static class DeviceEndpoints
{
    public static void MapDeviceEndpoints(this WebApplication app)
    {
        // What a device that waits for approval may call: its status, its own pairing session and
        // the recovery by e-mail code.
        var pending = app.MapGroup("/api").RequireAuthorization(BuzzServerHost.AnyDevice);
        pending.MapGet("/devices/current/status", (ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                var device = state.Devices[principal.Caller().DeviceId];
                return new DeviceRevocationStatusDto(device.Id, device.Revoked, device.RevokedUtc, null, device.Approved);
            }
        });

        pending.MapPost("/pairing/sessions", (CreatePairingSessionRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var (userId, deviceId) = principal.Caller();
            lock (state.Sync)
            {
                string code;
                do code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
                while (state.PairingSessions.Values.Any(x => x.IsOpen && x.ManualCode == code));
                var session = new PairingSession
                {
                    UserId = userId,
                    DeviceId = deviceId,
                    DeviceName = request.DeviceName,
                    DeviceType = request.DeviceType,
                    PublicDeviceKey = request.PublicDeviceKey,
                    PublicSigningKey = request.PublicSigningKey,
                    ManualCode = code,
                };
                state.PairingSessions[session.Id] = session;
                return new PairingQrPayload(session.Id, deviceId, session.PublicDeviceKey, session.Token, session.ExpiresUtc, session.Nonce,
                    request.ServerEndpoint, 1, code);
            }
        });

        pending.MapGet("/pairing/sessions/{id:guid}/status", (Guid id, string token, ServerState state) =>
        {
            lock (state.Sync)
            {
                return state.PairingSessions.TryGetValue(id, out var session) && session.Token == token
                    ? Results.Ok(new PairingSessionStatusDto(session.Id, session.Approved, session.Rejected,
                        session.ExpiresUtc <= DateTimeOffset.UtcNow, session.ExpiresUtc))
                    : BuzzServerHost.Error(404, "Die Kopplung ist unbekannt.");
            }
        });

        pending.MapPost("/auth/device-recovery", (BeginDeviceRecoveryRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var (userId, deviceId) = principal.Caller();
            string code = ServerState.NewCode();
            string address;
            lock (state.Sync)
            {
                var user = state.Users[userId];
                if (!string.Equals(user.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return BuzzServerHost.Error(400, "Die E-Mail-Adresse gehört nicht zu diesem Konto.");
                }

                address = user.Email;
                state.RecoveryCodes[deviceId] = code;
            }

            state.Mail(address, $"Dein Buzz-Freigabecode für das Gerät „{request.NewDeviceName}“: {code}");
            return Results.Ok();
        });

        pending.MapPost("/auth/device-recovery/confirm", (ConfirmDeviceRecoveryRequest request, HttpContext context, ServerState state) =>
        {
            var (userId, deviceId) = context.User.Caller();
            lock (state.Sync)
            {
                var user = state.Users[userId];
                if (!string.Equals(user.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !state.RecoveryCodes.TryGetValue(deviceId, out var code) || code != request.Code.Trim())
                {
                    return BuzzServerHost.Error(400, "Der Code ist ungültig.");
                }

                state.RecoveryCodes.Remove(deviceId);
                state.Devices[deviceId].Approved = true;
                var token = context.Request.Headers.Authorization.ToString()["Bearer ".Length..];
                return Results.Ok(new AuthResponse(user.Id, deviceId, user.DisplayName, token));
            }
        });

        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/pairing/pending-count", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return new PairingApprovalBadgeDto(state.PairingSessions.Values.Count(x =>
                    x.UserId == userId && x.IsOpen && state.Devices.TryGetValue(x.DeviceId, out var device) && !device.Approved && !device.Revoked));
            }
        });

        api.MapGet("/pairing/sessions/{id:guid}", (Guid id, string token, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                return FindSession(state, principal, id, token) is { } session
                    ? Results.Ok(state.ToDto(session))
                    : BuzzServerHost.Error(404, "Die Kopplung ist unbekannt.");
            }
        });

        api.MapPost("/pairing/sessions/{id:guid}/approve", (Guid id, ApprovePairingSessionRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (FindSession(state, principal, id, request.PairingToken) is not { } session) return BuzzServerHost.Error(404, "Die Kopplung ist unbekannt.");
                return state.Approve(session, principal.Caller().DeviceId, request.SignedDeviceGrant) is { } error
                    ? BuzzServerHost.Error(400, error)
                    : Results.Ok();
            }
        });

        api.MapPost("/pairing/sessions/{id:guid}/reject", (Guid id, RejectPairingSessionRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (FindSession(state, principal, id, request.PairingToken) is not { IsOpen: true } session) return BuzzServerHost.Error(404, "Die Kopplung ist nicht mehr offen.");
                session.Rejected = true;
                return Results.Ok();
            }
        });

        api.MapPost("/pairing/manual", (ManualPairingCodeRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                return FindOpenSession(state, principal, request.Code) is { } session
                    ? Results.Ok(state.ToDto(session))
                    : BuzzServerHost.Error(404, "Kein offener Kopplungscode gefunden.");
            }
        });

        api.MapPost("/pairing/manual/approve", (ApproveManualPairingRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (FindOpenSession(state, principal, request.Code) is not { } session) return BuzzServerHost.Error(404, "Kein offener Kopplungscode gefunden.");
                return state.Approve(session, principal.Caller().DeviceId, request.SignedDeviceGrant) is { } error
                    ? BuzzServerHost.Error(400, error)
                    : Results.Ok();
            }
        });

        // Both lists hold the account's approved devices, revoked ones included; devices that
        // still wait for approval are in neither. Online: seen in the last five minutes.
        api.MapGet("/devices", (ClaimsPrincipal principal, ServerState state) =>
        {
            var (userId, deviceId) = principal.Caller();
            lock (state.Sync)
            {
                return AccountDevices(state, userId).Select(x => new DeviceSecurityDto(
                    x.Id, x.Name, x.Platform, x.PublicKey, ServerState.Fingerprint(x.PublicKey), x.LastSeenUtc, x.Id == deviceId, x.Revoked)).ToList();
            }
        });

        api.MapGet("/devices/directory", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return AccountDevices(state, userId).Select(x => new DeviceDirectoryEntryDto(
                    userId, x.Id, x.Name, x.Platform, x.SigningPublicKey ?? "", x.RegisteredUtc, x.LastSeenUtc,
                    !x.Revoked && x.LastSeenUtc > DateTimeOffset.UtcNow.AddMinutes(-5), 1, null, x.Revoked, x.RevokedUtc, x.SignedGrant, [])).ToList();
            }
        });

        api.MapPost("/devices/{id:guid}/revoke", async (Guid id, ClaimsPrincipal principal, ServerState state, IHubContext<BuzzHub> hub) =>
        {
            var userId = principal.Caller().UserId;
            DeviceRevokedNotice notice;
            lock (state.Sync)
            {
                if (!state.Devices.TryGetValue(id, out var device) || device.UserId != userId) return BuzzServerHost.Error(404, "Das Gerät ist unbekannt.");
                device.Revoked = true;
                device.RevokedUtc ??= DateTimeOffset.UtcNow;
                notice = new DeviceRevokedNotice(id, Guid.NewGuid(), device.RevokedUtc.Value);
            }

            state.RevokeTokens(x => x.DeviceId == id);
            await hub.Clients.Group(BuzzHub.UserGroup(userId)).SendAsync(BuzzEvents.DeviceRevoked, notice);
            return Results.Ok();
        });

        api.MapPost("/devices/current/push-token", (PushTokenRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync) state.Devices[principal.Caller().DeviceId].PushToken = request.Token;
            return Results.Ok();
        });

        // The pilot is open: anyone may register, without an invite, with any number of devices (0: no limit).
        api.MapGet("/pilot/status", (ServerState state) =>
        {
            lock (state.Sync) return new PilotStatusDto(true, false, state.Users.Count, 0, "Aktiv");
        });
    }

    private static PairingSession? FindSession(ServerState state, ClaimsPrincipal principal, Guid id, string token) =>
        state.PairingSessions.TryGetValue(id, out var session) && session.Token == token && session.UserId == principal.Caller().UserId ? session : null;

    private static PairingSession? FindOpenSession(ServerState state, ClaimsPrincipal principal, string code) =>
        state.PairingSessions.Values.FirstOrDefault(x => x.IsOpen && x.ManualCode == code.Trim() && x.UserId == principal.Caller().UserId);

    private static IEnumerable<Device> AccountDevices(ServerState state, Guid userId) =>
        state.Devices.Values.Where(x => x.UserId == userId && x.Approved).OrderBy(x => x.RegisteredUtc);
}
