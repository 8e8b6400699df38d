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
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(device.Client);
        Services.AddSingleton<ILocalStore>(device.Store);
        Services.AddSingleton<ThemeService>();
        Services.AddSingleton<AppBackNavigation>();
        Services.AddSingleton<IPairingQrCodeService, QrCoderPairingQrCodeService>();
        Services.AddScoped<IPairingQrScanner, BrowserPairingQrScanner>();
        Services.AddSingleton<IPlatformNotifications, NullPlatformNotifications>();
        Services.AddSingleton<IStartupLaunchService, NullStartupLaunchService>();
    }

    public TestDevice Device { get; }
}

public static class ScreenExtensions
{
    /// <summary>The one button whose text is the given text.</summary>
    public static IElement Button<T>(this IRenderedComponent<T> screen, string text) where T : IComponent =>
        screen.FindAll("button").Single(x => x.TextContent.Trim() == text);

    public static Task ClickAsync<T>(this IRenderedComponent<T> screen, string buttonText) where T : IComponent =>
        screen.Button(buttonText).ClickAsync(new MouseEventArgs());

    public static Task TypeAsync<T>(this IRenderedComponent<T> screen, string placeholder, string value) where T : IComponent =>
        screen.Find($"input[placeholder='{placeholder}']").InputAsync(new ChangeEventArgs { Value = value });
}
