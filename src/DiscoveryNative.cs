/*
 * Declares native imports from crossinput_core for service discovery, for clients and servers
 * built from a vault handle, and for cancellable connection attempts. Discovery results are copied
 * into caller-owned byte buffers together with an epoch, and ci_discovery_valid later takes an id,
 * an address and that epoch. ci_discovery_epoch and ci_discovery_network_changed act on the same
 * discovery handle. Each handle is an opaque IntPtr that the marshaller never frees; the _free
 * imports release clients, discovery instances and attempts.
 */
using System;
using System.Runtime.InteropServices;

static class DiscoveryNative
{
    const string Library = "crossinput_core";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_stored_client_new(IntPtr vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_client_connect_attempt(
        IntPtr client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        IntPtr attempt
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_client_free(IntPtr client);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_discovery_new(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        byte role,
        ushort port,
        [MarshalAs(UnmanagedType.I1)] bool ipv6
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_discovery_isolated_new(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        byte role,
        ushort port,
        ushort mdnsPort
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_discovery_next(
        IntPtr discovery,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [Out] byte[] output,
        nuint capacity,
        out ulong epoch
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_discovery_valid(
        IntPtr discovery,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        ulong epoch
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_discovery_free(IntPtr discovery);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong ci_discovery_epoch(IntPtr discovery);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_discovery_network_changed(IntPtr discovery);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_discovery_snapshot(
        IntPtr discovery,
        [Out] byte[] output,
        nuint capacity
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_connection_cancellation(IntPtr connection);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_connect_attempt_new();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_connect_attempt_cancel(IntPtr cancellation);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_connect_attempt_free(IntPtr cancellation);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ci_stored_server_auto_new(
        IntPtr vault,
        ushort port,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peer
    );

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ushort ci_server_local_port(IntPtr server);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_server_supports_ipv6(IntPtr server);
}
