using Buzz.Crypto;
using Buzz.Mobile.Services;
using Buzz.SharedUI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Plugin.Maui.Audio;

namespace Buzz.Mobile;

/// <summary>
/// Builds the app: the MAUI app with its web view, the client of the server, the screens' services and
/// the platform services of this app.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();
        builder.AddAudio();

        var services = builder.Services;
        // One HttpClient for the server: BuzzClient puts the session's token on it, and the workspace
        // and the sync relay send with it too.
        var serverUrl = Environment.GetEnvironmentVariable("BUZZ_SERVER_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:5180/";
        services.AddSingleton(new HttpClient { BaseAddress = new Uri(serverUrl) });
        services.AddSingleton<BuzzClient>();

        // Platform services of this app. The Windows Run key holds the start with Windows; where
        // there is no Windows registry, starting with the system is not offered.
        services.AddSingleton<IPlatformNotifications, MauiNotifications>();
        services.AddSingleton<ILocalStore, MauiStore>();
        services.AddSingleton<IShareInviteService, MauiShareInviteService>();
        services.AddSingleton<IMediaViewer, MauiMediaViewer>();
        services.AddSingleton<IContactBookService, MauiContactBookService>();
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IStartupLaunchService, MauiStartupLaunchService>();
        else
            services.AddSingleton<IStartupLaunchService, NullStartupLaunchService>();
        // These call the page's scripts, so they live as long as the page's JS runtime.
        services.AddScoped<IMediaCaptureService, MauiMediaCaptureService>();
        services.AddScoped<IWebRtcService, MauiWebRtcService>();
        services.AddScoped<IPairingQrScanner, BrowserPairingQrScanner>();

        // The screens' services and the local stores, one of each for the app.
        services.AddSingleton<AppBackNavigation>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<ContactSyncService>();
        services.AddSingleton<IPairingQrCodeService, QrCoderPairingQrCodeService>();
        services.AddSingleton<IRatchetSessionCrypto, RatchetSessionCrypto>();
        services.AddSingleton<IRatchetSessionStore, RatchetSessionStore>();
        services.AddSingleton<ILocalMessageStore, EncryptedLocalMessageStore>();
        services.AddSingleton<IDeviceSigningKeyStore, DeviceSigningKeyStore>();
        services.AddSingleton<ILocalWipeService, LocalWipeService>();
        services.AddSingleton<IEncryptedWorkspaceStore, EncryptedWorkspaceStore>();
        services.AddSingleton<EncryptedWorkspaceService>();
        services.AddSingleton<ISyncEventFactory, SyncEventFactory>();
        services.AddSingleton<ISyncCoordinator, SyncCoordinator>();
        services.AddSingleton<ILocalEventStore, EncryptedLocalEventStore>();
        services.AddSingleton<IEventVerifier, EventVerifier>();
        services.AddSingleton<IDeviceTrustService, DeviceTrustService>();
        services.AddSingleton<IEventProjector, EventProjector>();
        services.AddSingleton<ITombstoneService, TombstoneService>();
        services.AddSingleton<ISyncSecurityLog, LocalSyncSecurityLog>();
        services.AddSingleton<IReplicationPolicyService, ReplicationPolicyService>();
        services.AddSingleton<IPeerConnectionService, SignalRRelayPeerConnectionService>();

        return builder.Build();
    }
}
