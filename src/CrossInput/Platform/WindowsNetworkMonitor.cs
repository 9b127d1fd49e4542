namespace CrossInput.Platform;

using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Calls back when an IP interface or a unicast address of this computer changes, for IPv4 and
/// IPv6. The callback runs on a system thread.
/// </summary>
internal sealed class WindowsNetworkMonitor : IDisposable
{
    private const ushort AF_UNSPEC = 0;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ChangeCallback(IntPtr context, IntPtr row, int notificationType);

    [DllImport("iphlpapi.dll")]
    private static extern uint NotifyIpInterfaceChange(ushort family, ChangeCallback callback, IntPtr context, [MarshalAs(UnmanagedType.U1)] bool initialNotification, ref IntPtr handle);

    [DllImport("iphlpapi.dll")]
    private static extern uint NotifyUnicastIpAddressChange(ushort family, ChangeCallback callback, IntPtr context, [MarshalAs(UnmanagedType.U1)] bool initialNotification, ref IntPtr handle);

    [DllImport("iphlpapi.dll")]
    private static extern uint CancelMibChangeNotify2(IntPtr handle);

    private readonly Action changed;
    // The delegate is kept in a field so native code can call it until both registrations are
    // cancelled.
    private readonly ChangeCallback callback;
    private IntPtr interfaceHandle, addressHandle;

    public WindowsNetworkMonitor(Action changed)
    {
        this.changed = changed;
        callback = OnChange;
        var result = NotifyIpInterfaceChange(AF_UNSPEC, callback, IntPtr.Zero, false, ref interfaceHandle);
        if (result != 0) throw new Win32Exception((int)result);
        result = NotifyUnicastIpAddressChange(AF_UNSPEC, callback, IntPtr.Zero, false, ref addressHandle);
        if (result != 0)
        {
            CancelMibChangeNotify2(interfaceHandle);
            interfaceHandle = IntPtr.Zero;
            throw new Win32Exception((int)result);
        }
    }

    private void OnChange(IntPtr context, IntPtr row, int notificationType)
    {
        // An exception must not unwind into the system thread that delivers the notification.
        try { changed(); }
        catch { }
    }

    public void Dispose()
    {
        // Cancelling waits for a callback in progress, so the caller must not hold a lock the
        // callback takes; once it returns, no call reaches the owner.
        if (addressHandle != IntPtr.Zero) CancelMibChangeNotify2(addressHandle);
        if (interfaceHandle != IntPtr.Zero) CancelMibChangeNotify2(interfaceHandle);
        addressHandle = interfaceHandle = IntPtr.Zero;
        GC.KeepAlive(callback);
    }
}
