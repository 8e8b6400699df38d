// Stand-in of the MAUI BlazorWebView: there is no web view here, so its host page and root components
// are served by ASP.NET Core Blazor Server (interactive server rendering, no prerendering) and the UI
// opens in a browser at http://127.0.0.1:5000/ unless --urls says otherwise.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public RootComponentsCollection RootComponents { get; } = [];
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent>;
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The Blazor Server services are added by the web host when it starts.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
    }
}

namespace Buzz.HostStandIn
{
    internal static class BlazorServerHost
    {
        /// <summary>
        /// Builds the web host with the app's registrations, opens the app's window and serves its
        /// BlazorWebView until the host stops.
        /// </summary>
        public static void Run(MauiApp mauiApp)
        {
            // Program.Main does not hand its arguments on, so --urls is read from the command line.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Environment.GetCommandLineArgs()[1..],
                ContentRootPath = AppContext.BaseDirectory,
            });
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5000");
            builder.WebHost.UseStaticWebAssets();
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            foreach (var descriptor in mauiApp.ServiceDescriptors) builder.Services.Add(descriptor);
            builder.Services.AddSingleton(services =>
                (BlazorWebView)((ContentPage)((Microsoft.Maui.Controls.Application)services.GetRequiredService<IApplication>()).OpenWindow().Page).Content!);
            // Photos, videos and voice notes come from the page as base64 results of JS calls, far
            // above the default 32 KB; capture waits for the user, longer than the default minute.
            // Like a web view, a page that is gone takes its components with it at once: none is
            // kept for a reconnect, where it would still hear the app's shared services.
            builder.Services.AddRazorComponents()
                .AddInteractiveServerComponents(o =>
                {
                    o.JSInteropDefaultCallTimeout = TimeSpan.FromMinutes(10);
                    o.DisconnectedCircuitMaxRetained = 0;
                })
                .AddHubOptions(o => o.MaximumReceiveMessageSize = 64 * 1024 * 1024);

            var app = builder.Build();
            app.Services.GetRequiredService<BlazorWebView>();
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapRazorComponents<HostDocument>().AddInteractiveServerRenderMode();
            app.Run();
        }
    }

    /// <summary>
    /// The host page of the BlazorWebView for every path (deep links included), with its root
    /// components rendered interactively on the server at their selectors.
    /// </summary>
    [Route("/")]
    [Route("/{*path}")]
    public sealed class HostDocument : ComponentBase
    {
        [Parameter] public string? Path { get; set; }
        [Inject] private BlazorWebView WebView { get; set; } = null!;
        [Inject] private IWebHostEnvironment Environment { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var file = Environment.WebRootFileProvider.GetFileInfo(WebView.HostPage!.Replace("wwwroot/", ""));
            using var reader = new StreamReader(file.CreateReadStream());
            var page = reader.ReadToEnd()
                .Replace("<script src=\"_framework/blazor.webview.js\" autostart=\"false\">", "<script src=\"_framework/blazor.web.js\">");

            // Each root component replaces the content of the element whose id its selector names.
            foreach (var root in WebView.RootComponents)
            {
                var element = page.IndexOf($"id=\"{root.Selector!.TrimStart('#')}\"", StringComparison.Ordinal);
                var contentStart = page.IndexOf('>', element) + 1;
                builder.OpenRegion(0);
                builder.AddMarkupContent(0, page[..contentStart]);
                builder.OpenComponent(1, root.ComponentType!);
                builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
                builder.CloseComponent();
                builder.CloseRegion();
                page = page[page.IndexOf("</", contentStart, StringComparison.Ordinal)..];
            }
            builder.AddMarkupContent(1, page);
        }
    }
}
