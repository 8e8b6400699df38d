/*
 * Provides the Windows entry point: it initializes WinRT COM wrappers, then starts the XAML
 * application and creates App inside the start callback.
 */
namespace Buzz.Mobile.WinUI;

public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2509")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.STAThreadAttribute]
    private static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // Installed before App is built so that awaited continuations resume on this thread's
            // dispatcher queue.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
