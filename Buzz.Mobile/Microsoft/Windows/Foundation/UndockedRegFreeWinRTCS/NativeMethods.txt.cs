/*
 * Exposes a P/Invoke binding to the Windows App Runtime loader export.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Reflection;
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>
        /// PreserveSig keeps the native int status as the return value instead of turning failures
        /// into exceptions.
        /// </summary>
        [DllImport(
            "Microsoft.WindowsAppRuntime.dll",
            CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
