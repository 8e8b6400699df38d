// Stand-in of the WinUI application, XAML metadata and dispatcher types the entry point and App use.
// Application.Start builds the app and launches it; the launch runs until the web host stops.
using Microsoft.UI.Xaml.Markup;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams;

    public abstract class Application
    {
        protected Application() => Current = this;

        internal static Application? Current { get; private set; }

        /// <summary>Runs the callback, which creates the app, then launches the app.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            Current?.Launch();
        }

        /// <summary>There is no XAML here: App.xaml adds nothing the app needs.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }

        internal abstract void Launch();
    }
}

namespace Microsoft.UI.Xaml.Markup
{
    public interface IXamlType;

    public struct XmlnsDefinition;

    public interface IXamlMetadataProvider
    {
        IXamlType GetXamlType(Type type);
        IXamlType GetXamlType(string fullName);
        XmlnsDefinition[] GetXmlnsDefinitions();
    }
}

namespace Microsoft.UI.Dispatching
{
    public sealed class DispatcherQueue
    {
        private static readonly DispatcherQueue Shared = new();

        public static DispatcherQueue GetForCurrentThread() => Shared;
    }

    /// <summary>
    /// Continuations go to the thread pool (the base behaviour): the main thread is busy running the
    /// web host, which has no UI thread to return to.
    /// </summary>
    public sealed class DispatcherQueueSynchronizationContext(DispatcherQueue dispatcherQueue) : SynchronizationContext
    {
        public DispatcherQueue DispatcherQueue { get; } = dispatcherQueue;
    }
}
