/*
 * Declares the managed entry points into the native crossinput_core library for setup-step
 * decisions, a suspend/restore gate, settings load and save, and cancellable pairing. Native
 * objects come back as opaque IntPtr handles, which later calls take as their first argument.
 * Nothing on the managed side releases these handles; the matching _free import is the declared
 * way to release one. Every import uses the cdecl convention, and every bool crossing the boundary
 * is marshaled as a single byte.
 */
using System;
using System.Runtime.InteropServices;

static class AppNative
{
    /// <summary>
    /// The runtime resolves this name through native library probing, so the platform's file name
    /// prefix and extension are added automatically.
    /// </summary>
    const string Library = "crossinput_core";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_app_setup_step(byte requested, byte facts);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_setup_can_advance(byte step, byte facts);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_suspend(IntPtr gate, byte reason, [MarshalAs(UnmanagedType.I1)] bool intent);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_restore(IntPtr gate, byte reason);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_resume_pending(IntPtr gate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_available(IntPtr gate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_app_gate_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_gate_action(IntPtr gate, byte action);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong ci_app_gate_ticket(IntPtr gate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_gate_valid(IntPtr gate, ulong ticket);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_app_gate_free(IntPtr gate);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_app_settings_load(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [Out] byte[] output,
        nuint capacity
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_settings_save(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        byte[] json,
        nuint length
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_pair_control_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_pair_control_cancel(IntPtr control);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_pair_control_free(IntPtr control);

    /// <summary>
    /// The prompt delegate becomes a native function pointer that the marshaller keeps alive only
    /// for this call, so the caller must hold a reference to it for as long as native code can
    /// invoke it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_pair_controlled(
        IntPtr vault,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        [MarshalAs(UnmanagedType.I1)] bool server,
        IntPtr context,
        PairingNative.Prompt prompt,
        byte[] output,
        nuint capacity,
        IntPtr control
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_pair_compare(
        IntPtr vault,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedPeer,
        [MarshalAs(UnmanagedType.I1)] bool server,
        IntPtr context,
        PairingNative.Prompt prompt,
        byte[] output,
        nuint capacity,
        IntPtr control
    );
}
