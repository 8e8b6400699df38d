using AngleSharp.Dom;
using Buzz.Mobile;
using Buzz.SharedUI.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Buzz.Tests.Support;

/// <summary>
/// Renders screens as the app joins them: the device's real BuzzClient against the server stand-in,
/// the services MauiProgram registers, and bUnit's JS interop in loose mode in place of the scripts.
/// </summary>
public sealed class ScreenContext : BunitContext
{
    public ScreenContext(TestDevice device)
    {
        Device = device;
        // Screens load from the server stand-in while the other test classes run beside them.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The program's own registrations. The device's client and storage take the place of the
        // process-wide ones (BUZZ_SERVER_URL, MauiStore), so two users can run in one process.
        foreach (var service in MauiProgram.CreateMauiApp().ServiceDescriptors) Services.Add(service);
        Services.AddSingleton(device.Http);
        Services.AddSingleton(device.Client);
        Services.AddSingleton<ILocalStore>(device.Store);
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
