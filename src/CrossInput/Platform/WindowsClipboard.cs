namespace CrossInput.Platform;

using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>One local clipboard change; Text is null when the clipboard holds no text.</summary>
internal sealed record ClipboardChange(string? Text);

/// <summary>
/// Watches the text clipboard from a message-only window on its own thread, and puts peer text on
/// the clipboard without reporting that write back as a local change.
/// </summary>
internal sealed class WindowsClipboard : IDisposable
{
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_CLIPBOARDUPDATE = 0x031D;
    private const uint WM_APP = 0x8000;
    // Private messages to the watcher window: switch listening on or off, and shut down.
    private const uint WM_LISTEN = WM_APP + 1;
    private const uint WM_STOP = WM_APP + 2;
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate IntPtr WndProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size, Style;
        public WndProc Procedure;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public IntPtr SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint Id;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string className, IntPtr instance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern IntPtr DefWindowProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Message message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern IntPtr DispatchMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern bool AddClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr memory);

    private readonly Func<bool> allowed;
    // The delegate is kept in a field so the window class can call it until the window is gone.
    private readonly WndProc procedure;
    private readonly string className = "CrossInput.Clipboard." + Guid.NewGuid().ToString("N");
    private readonly Thread thread;
    private readonly object sync = new();
    private IntPtr window;
    private bool enabled, listening, disposed;
    private ClipboardChange? pending;
    private Exception? startFailure;
    // The clipboard sequence number right after this instance's own write; an update that still
    // carries it is that write coming back.
    private uint ownSequence;

    public WindowsClipboard(Func<bool> allowed)
    {
        this.allowed = allowed;
        procedure = Procedure;
        using var ready = new ManualResetEventSlim();
        thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Clipboard watcher" };
        thread.Start();
        ready.Wait();
        if (startFailure is not null) throw startFailure;
    }

    private void Run(ManualResetEventSlim ready)
    {
        var instance = GetModuleHandle(null);
        var windowClass = new WindowClass { Size = (uint)Marshal.SizeOf<WindowClass>(), Procedure = procedure, Instance = instance, ClassName = className };
        if (RegisterClassEx(ref windowClass) == 0)
        {
            startFailure = new Win32Exception();
            ready.Set();
            return;
        }
        window = CreateWindowEx(0, className, "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
        if (window == IntPtr.Zero)
        {
            startFailure = new Win32Exception();
            UnregisterClass(className, instance);
            ready.Set();
            return;
        }
        ready.Set();
        // GetMessage returns 0 on WM_QUIT, posted when the window is destroyed, and -1 on failure.
        while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            DispatchMessage(ref message);
        }
        UnregisterClass(className, instance);
    }

    private IntPtr Procedure(IntPtr handle, uint message, UIntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case WM_LISTEN:
                var on = wParam != UIntPtr.Zero;
                if (on && !listening) listening = AddClipboardFormatListener(handle);
                else if (!on && listening) { RemoveClipboardFormatListener(handle); listening = false; }
                // Changes seen before watching stopped are not reported once it resumes.
                if (!on) lock (sync) pending = null;
                return IntPtr.Zero;
            case WM_CLIPBOARDUPDATE:
                if (listening) Observe(handle);
                return IntPtr.Zero;
            case WM_STOP:
                if (listening) RemoveClipboardFormatListener(handle);
                listening = false;
                DestroyWindow(handle);
                return IntPtr.Zero;
            case WM_DESTROY:
                PostQuitMessage(0);
                return IntPtr.Zero;
            default:
                return DefWindowProc(handle, message, wParam, lParam);
        }
    }

    private void Observe(IntPtr handle)
    {
        lock (sync)
        {
            if (GetClipboardSequenceNumber() == ownSequence) return;
        }
        // Nothing may unwind out of the window procedure; text that can't be read is still
        // reported, as a change without text, so stale peer text is dropped.
        string? text;
        try { text = Read(handle); }
        catch { text = null; }
        lock (sync) pending = new ClipboardChange(text);
    }

    private static string? Read(IntPtr handle)
    {
        if (!IsClipboardFormatAvailable(CF_UNICODETEXT) || !Open(handle)) return null;
        try
        {
            var data = GetClipboardData(CF_UNICODETEXT);
            var pointer = data == IntPtr.Zero ? IntPtr.Zero : GlobalLock(data);
            if (pointer == IntPtr.Zero) return null;
            try
            {
                // The block may be larger than the string, and is read no further than its size
                // even when the terminator is missing.
                var value = Marshal.PtrToStringUni(pointer, checked((int)((ulong)GlobalSize(data) / 2)));
                var end = value.IndexOf('\0');
                return end < 0 ? value : value[..end];
            }
            finally { GlobalUnlock(data); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another program may hold the clipboard for a moment, so opening is retried.</summary>
    private static bool Open(IntPtr handle)
    {
        for (var attempt = 0; attempt < 5; ++attempt)
        {
            if (OpenClipboard(handle)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    /// <summary>Starts or stops watching; does nothing when the state is unchanged.</summary>
    public void SetEnabled(bool value)
    {
        if (value == enabled || disposed) return;
        if (PostMessage(window, WM_LISTEN, value ? (UIntPtr)1 : UIntPtr.Zero, IntPtr.Zero)) enabled = value;
    }

    /// <summary>Returns the latest local change once, or null when there is none.</summary>
    public ClipboardChange? TakeChange()
    {
        lock (sync)
        {
            var change = pending;
            pending = null;
            return change;
        }
    }

    /// <summary>Puts peer text on the clipboard while allowed; returns whether it did.</summary>
    public bool Apply(string text)
    {
        if (disposed || !allowed() || !Open(window)) return false;
        try
        {
            if (!EmptyClipboard()) return false;
            var bytes = ((long)text.Length + 1) * 2;
            var memory = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(ulong)bytes);
            if (memory == IntPtr.Zero) return false;
            var pointer = GlobalLock(memory);
            if (pointer == IntPtr.Zero)
            {
                GlobalFree(memory);
                return false;
            }
            Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
            Marshal.WriteInt16(pointer, text.Length * 2, 0);
            GlobalUnlock(memory);
            // The system owns the memory once SetClipboardData succeeds; until then it is ours to
            // free.
            if (SetClipboardData(CF_UNICODETEXT, memory) == IntPtr.Zero)
            {
                GlobalFree(memory);
                return false;
            }
            // Read while the clipboard is still open, so no other write can come in between.
            lock (sync) ownSequence = GetClipboardSequenceNumber();
            return true;
        }
        finally { CloseClipboard(); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The window removes its listener and destroys itself on its own thread, which then
        // leaves its message loop.
        if (PostMessage(window, WM_STOP, UIntPtr.Zero, IntPtr.Zero)) thread.Join();
        GC.KeepAlive(procedure);
    }
}
