// Stand-in of the Buzz server (not the real server): composition of the in-memory state, bearer
// authentication, the HTTP routes and the SignalR hubs.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Buzz.Server;

public static class BuzzServerHost
{
    public const string Scheme = "Bearer";

    /// <summary>Policy of the routes a device may call before it is approved: its pairing and recovery.</summary>
    public const string AnyDevice = "AnyDevice";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5180");
        builder.Services.AddSingleton<ServerState>();
        builder.Services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(Scheme, null);
        builder.Services.AddAuthorization(o =>
        {
            // Every route not marked AnyDevice needs an approved device.
            o.DefaultPolicy = new AuthorizationPolicyBuilder(Scheme).RequireAuthenticatedUser().RequireClaim("approved").Build();
            o.AddPolicy(AnyDevice, p => p.AddAuthenticationSchemes(Scheme).RequireAuthenticatedUser());
        });
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapAccountEndpoints();
        app.MapMessageEndpoints();
        app.MapCommunityEndpoints();
        app.MapDeviceEndpoints();
        app.MapHub<BuzzHub>("/buzzHub");
        app.MapHub<SyncRelayHub>("/syncRelayHub");
        return app;
    }

    /// <summary>The signed-in user and device of a request or hub connection.</summary>
    public static (Guid UserId, Guid DeviceId) Caller(this ClaimsPrincipal user) =>
        (Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!), Guid.Parse(user.FindFirstValue("device")!));

    /// <summary>Error answers carry their text as the body, which the app shows.</summary>
    public static IResult Error(int status, string message) => Results.Text(message, statusCode: status);
}

/// <summary>
/// Accepts the tokens handed out at sign-in, from the Authorization header or, for hub
/// connections, the access_token query value. Tokens of revoked devices no longer count; those of
/// approved devices carry the claim "approved". Each use marks the device as seen.
/// </summary>
public sealed class TokenAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, ServerState state)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : Request.Query["access_token"].ToString();
        if (string.IsNullOrEmpty(token)) return Task.FromResult(AuthenticateResult.NoResult());
        var session = state.FindSession(token);
        if (session is null) return Task.FromResult(AuthenticateResult.Fail("Unknown token"));
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, session.Value.UserId.ToString()), new Claim("device", session.Value.DeviceId.ToString())],
            BuzzServerHost.Scheme);
        if (state.TouchDevice(session.Value.DeviceId)) identity.AddClaim(new Claim("approved", "true"));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), BuzzServerHost.Scheme)));
    }
}
