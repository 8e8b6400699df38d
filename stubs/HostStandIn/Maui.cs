// Stand-in of the MAUI hosting and control types that MauiProgram, App and MainPage use: the builder
// keeps the service registrations, the app opens its window, and MauiWinUIApplication hands the
// window's BlazorWebView on to the Blazor Server host.
using Buzz.HostStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IApplication;

    public interface IActivationState;

    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        protected abstract MauiApp CreateMauiApp();

        internal override void Launch() => BlazorServerHost.Run(CreateMauiApp());
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(IReadOnlyList<ServiceDescriptor> serviceDescriptors) => ServiceDescriptors = serviceDescriptors;

        /// <summary>The stand-in's own member: the registrations, which the web host takes over.</summary>
        public IReadOnlyList<ServiceDescriptor> ServiceDescriptors { get; }

        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
    }

    public sealed class MauiAppBuilder
    {
        internal MauiAppBuilder()
        {
        }

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiApp Build() => new(Services.ToArray());
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication, TApp>();
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public abstract class Application : IApplication
    {
        protected abstract Window CreateWindow(IActivationState? activationState);

        internal Window OpenWindow() => CreateWindow(null);
    }

    public class Window(Page page)
    {
        public Page Page { get; set; } = page;
        public string? Title { get; set; }
    }

    public class Page;

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class View;
}
