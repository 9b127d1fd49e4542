/*
 * Declares the C-ABI entry points of a native core library for a vault, peer listing and
 * revocation, a stored server and pairing, plus the callback signatures native code calls back
 * through. A handle returned by ci_vault_open is passed to the other vault, server and pair calls
 * and released with ci_vault_free. Strings are marshaled as UTF-8 and bools as one byte, matching
 * Cdecl C exports.
 */
using System.Runtime.InteropServices;

internal static class PairingNative
{
    private const string Library = "crossinput_core";

    /// <summary>
    /// Load and Save are marshaled to native function pointers, so the caller must keep these
    /// delegates referenced while the vault can invoke them, or the garbage collector may reclaim
    /// them.
    /// </summary>
    [DllImport(Library, EntryPoint = "ci_vault_open", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_open([MarshalAs(UnmanagedType.LPUTF8Str)] string role, nint context, Load load, Save save);

    [DllImport(Library, EntryPoint = "ci_vault_device_id", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_device_id(nint vault, byte[] output, nuint capacity);

    [DllImport(Library, EntryPoint = "ci_vault_peers", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_peers(nint vault, byte[] output, nuint capacity);

    [DllImport(Library, EntryPoint = "ci_vault_revoke", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_vault_revoke(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);

    [DllImport(Library, EntryPoint = "ci_vault_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_vault_free(nint vault);

    [DllImport(Library, EntryPoint = "ci_stored_server_new", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_stored_server_new(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string bind, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);

    /// <summary>
    /// The Prompt delegate is marshaled the same way and must stay reachable for the whole call.
    /// </summary>
    [DllImport(Library, EntryPoint = "ci_pair", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pair(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, [MarshalAs(UnmanagedType.I1)] bool server, nint context, Prompt prompt, byte[] output, nuint capacity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint Load(nint context, nint output, nuint capacity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Save(nint context, nint expected, nint bytes, nuint size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Prompt(nint context, byte kind, nint value, nint output, nuint capacity);
}
