/*
 * Builds the mobile app's services against the test server and renders the root component of the
 * main page in a bUnit context. It waits until the sign-in view appears. The environment variables
 * are set before CreateMauiApp so that the app built there can see them.
 */
using Buzz.Mobile;
using Buzz.SharedUI.Components;
using Buzz.Tests.Support;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Buzz.Tests.Host;

public class HostStartTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task The_app_built_by_MauiProgram_opens_its_window_on_the_sign_in_page()
    {
        Environment.SetEnvironmentVariable("BUZZ_SERVER_URL", server.BaseAddress.ToString());
        Environment.SetEnvironmentVariable("BUZZ_DATA_DIR", Directory.CreateTempSubdirectory().FullName);
        var app = MauiProgram.CreateMauiApp();
        var root = ((BlazorWebView)new MainPage().Content!).RootComponents.Single();

        await using var context = new BunitContext();
        // Loose mode lets JS interop calls that have no setup return defaults instead of failing
        // the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Copies every service registration the app made, so the rendered components resolve the
        // same dependencies as in the app.
        foreach (var service in app.ServiceDescriptors) context.Services.Add(service);
        var window = context.Render<DynamicComponent>(p => p.Add(x => x.Type, root.ComponentType!));

        window.WaitForAssertion(() => window.FindComponent<LoginView>(), TimeSpan.FromSeconds(10));
    }
}
