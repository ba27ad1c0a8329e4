/*
 * Declares a P/Invoke binding to an export of Microsoft.WindowsAppRuntime.dll that returns an int.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime look up the entry point by this exact name, adding no A
        /// or W suffix.
        /// </summary>
        [DllImportAttribute("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
