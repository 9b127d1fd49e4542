using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
#if NET
        [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
#endif
        [DllImport("Microsoft.WindowsAppRuntime.dll", CallingConvention = CallingConvention.Winapi, PreserveSig = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
