using AngleSharp.Dom;
using Buzz.SharedUI.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Buzz.Tests.Support;

/// <summary>
/// Renders screens as the app joins them: the device's real BuzzClient against the server stand-in,
/// the real services of Buzz.SharedUI, and bUnit's JS interop in loose mode in place of the scripts.
/// </summary>
public sealed class ScreenContext : BunitContext
{
    public ScreenContext(TestDevice device)
    {
        Device = device;
        // Screens load from the server stand-in while the other test classes run beside them.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(device.Client);
        Services.AddSingleton<ILocalStore>(device.Store);
        Services.AddSingleton(device.Http);
        Services.AddSingleton<ThemeService>();
        Services.AddSingleton<AppBackNavigation>();
        Services.AddSingleton<IPairingQrCodeService, QrCoderPairingQrCodeService>();
        Services.AddScoped<IPairingQrScanner, BrowserPairingQrScanner>();
        Services.AddSingleton<IPlatformNotifications, NullPlatformNotifications>();
        Services.AddSingleton<IStartupLaunchService, NullStartupLaunchService>();
        Services.AddSingleton<ISyncCoordinator, SyncCoordinator>();
        Services.AddSingleton<ILocalEventStore, EncryptedLocalEventStore>();
        Services.AddSingleton<IEventVerifier, EventVerifier>();
        Services.AddSingleton<IDeviceTrustService, DeviceTrustService>();
        Services.AddSingleton<IEventProjector, EventProjector>();
        Services.AddSingleton<ITombstoneService, TombstoneService>();
        Services.AddSingleton<ISyncSecurityLog, LocalSyncSecurityLog>();
        Services.AddSingleton<IReplicationPolicyService, ReplicationPolicyService>();
        Services.AddSingleton<IPeerConnectionService, SignalRRelayPeerConnectionService>();
        Services.AddSingleton<IDeviceSigningKeyStore, DeviceSigningKeyStore>();
        Services.AddScoped<IMediaCaptureService, TempCapture>(); // TEMP
        Services.AddScoped<IWebRtcService, TempRtc>(); // TEMP
        Services.AddSingleton<IMediaViewer, TempViewer>(); // TEMP
    }

    public TestDevice Device { get; }
}

public static class ScreenExtensions
{
    /// <summary>The one button whose text is the given text.</summary>
    public static IElement Button<T>(this IRenderedComponent<T> screen, string text) where T : IComponent =>
        screen.FindAll("button").Single(x => x.TextContent.Trim() == text);

    public static Task ClickAsync<T>(this IRenderedComponent<T> screen, string buttonText) where T : IComponent =>
        screen.InvokeAsync(() => screen.Button(buttonText).ClickAsync(new MouseEventArgs()));

    public static Task TypeAsync<T>(this IRenderedComponent<T> screen, string placeholder, string value) where T : IComponent =>
        screen.ActAsync($"[placeholder='{placeholder}']", x => x.InputAsync(new ChangeEventArgs { Value = value }));

    /// <summary>
    /// Finds the element and acts on it on the renderer's thread, so a render from the client's events
    /// can't come in between and take the element's handler away.
    /// </summary>
    public static Task ActAsync<T>(this IRenderedComponent<T> screen, string selector, Func<IElement, Task> act) where T : IComponent =>
        screen.InvokeAsync(() => act(screen.Find(selector)));
}
