using System;
using System.Runtime.InteropServices;

/// <summary>
/// The crossinput_core entry points of the live connection: duplex ownership, topology, the shared
/// desk, pointer and selection frames, input events, clipboard, files and the connection itself.
/// </summary>
static class Native
{
    const string Library = "crossinput_core";

    internal const int CI_SETTINGS_VERSION = 1;
    internal const uint CI_DEFAULT_SCROLL_SCALE_PERMILLE = 1000;

    /// <summary>
    /// Input kinds 1 to 5 are counted as input (EventCategoryCounts); 7 tells the peer to yield.
    /// </summary>
    internal const ushort CI_POINTER_MOTION = 1;
    internal const ushort CI_ENTER = 2;
    internal const ushort CI_BUTTON = 3;
    internal const ushort CI_SCROLL = 4;
    internal const ushort CI_KEY = 5;
    internal const ushort CI_YIELD = 7;

    /// <summary>The side of the local desk that the peer joins, and the source side of a key.</summary>
    internal const byte CI_LEFT = 1;

    internal const byte CI_DESK_REQUEST = 1;
    internal const byte CI_DESK_PEER_RETURN = 2;
    internal const byte CI_DESK_REJECT = 3;
    internal const byte CI_DESK_POSITION = 4;
    internal const byte CI_DESK_NO_PHYSICAL_MODIFIER = 0xFF;

    internal const byte DuplexOwner = 0;
    internal const byte DuplexPending = 1;
    internal const byte DuplexSending = 2;
    internal const byte DuplexReceiving = 3;
    /// <summary>
    /// Yielding is both a state and the action that enters it.
    /// </summary>
    internal const byte DuplexYielding = 4;
    internal const byte DuplexActionRequesting = 5;
    internal const byte DuplexActionEntering = 6;
    internal const byte DuplexActionAdvancedPosition = 7;

    internal const uint DuplexCapProposed = 1;
    internal const uint DuplexCapLayoutProposal = 2;
    internal const uint DuplexCapAsymmetric = 4;
    internal const uint DuplexCapSource = 8;
    internal const uint DuplexCapTarget = 16;
    internal const uint DuplexCapPromiscuousPointer = 32;
    internal const uint DuplexCapPointerConfirmV1 = 64;
    internal const uint DuplexCapScaledPointerV2 = 128;

    /// <summary>One routing result of the desk: what to do next and where.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeskStep
    {
        public byte Kind;
        public uint RouteId;
        public int X;
        public int Y;
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_connection_send(nint connection, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_connection_free(nint connection);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_duplex_new(nint connection);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_duplex_state(nint ownership);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_duplex_action(nint ownership, byte action);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_duplex_can_receive(nint ownership, [MarshalAs(UnmanagedType.I1)] bool force, [MarshalAs(UnmanagedType.I1)] bool clear);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_duplex_receive(nint ownership, [MarshalAs(UnmanagedType.I1)] bool force, [MarshalAs(UnmanagedType.I1)] bool clear);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_duplex_await_entry(nint ownership, ulong lease);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_duplex_confirm_entry(nint ownership, ulong lease);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_duplex_free(nint ownership);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_topology_decode(byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint ci_topology_capabilities(nint topology);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong ci_topology_generation(nint topology);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_topology_free(nint topology);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_desk_new(nint local, nint peer, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte side, byte modifier);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_desk_from_snapshot(byte[] frame, nuint length, nint local, nint peer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_desk_snapshot(nint desk, ulong sourceGeneration, ulong targetGeneration, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_desk_proposal_encode(byte[] proposal, nuint length, ulong session, ulong sequence, byte[] output, nuint capacity);

    /// <summary>
    /// Returns zero when the layout was saved for both topologies, non-zero when it was refused.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_app_desk_save([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] json, nuint length, nint local, nint peer, ulong sourceGeneration, ulong targetGeneration);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_desk_reset(nint desk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_desk_modifier(nint desk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint ci_desk_scroll_scale(nint desk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_desk_local_motion(nint desk, int x, int y, int dx, int dy, [MarshalAs(UnmanagedType.I1)] bool clear, out DeskStep step);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_desk_remote_motion(nint desk, int dx, int dy, [MarshalAs(UnmanagedType.I1)] bool controllable, out DeskStep step);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_desk_scaled_remote_motion(nint desk, int dx, int dy, [MarshalAs(UnmanagedType.I1)] bool controllable, out DeskStep step);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_desk_capture_source(nint desk, uint route);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_desk_continue_remote(nint desk, uint route, int x, int y, out DeskStep step);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_desk_free(nint desk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ushort ci_map_source_modifier(ushort usage, byte modifiers, byte side, byte policy);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_selection_request(nint peer, ulong generation, uint route, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_selection_acknowledges(byte[] request, nuint requestLength, byte[] reply, nuint replyLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_selection_is_busy(byte[] request, nuint requestLength, byte[] reply, nuint replyLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_encode_event(ulong session, ulong sequence, ulong timestamp, ushort kind, int a, int b, int c, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pointer_motion_encode(ulong lease, int dx, int dy, [MarshalAs(UnmanagedType.I1)] bool clear, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pointer_return_encode(ulong lease, uint route, int x, int y, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pointer_position_encode(ulong lease, uint route, int x, int y, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pointer_entered_encode(ulong lease, ulong session, ulong sequence, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_pointer_motion_applies(nint ownership, ulong lease, uint capabilities, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_pointer_return_applies(nint ownership, ulong lease, uint capabilities, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_pointer_position_applies(nint ownership, ulong lease, uint capabilities, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_clipboard_new(nint connection, byte role, [MarshalAs(UnmanagedType.I1)] bool enabled);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_peer(nint clipboard, uint capabilities);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_clipboard_status(nint clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_ready(nint clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_receive(nint clipboard, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_local_changed(nint clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_observe(nint clipboard, byte[] text, nuint length);

    /// <summary>
    /// Returns the length of the remote text waiting to be applied, or a negative value when none
    /// waits.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_clipboard_text(nint clipboard, [Out] byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_applied(nint clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_clipboard_next(nint clipboard, ulong session, ulong sequence, [Out] byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_free(nint clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_files_new(nint connection);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_files_send(nint files, [MarshalAs(UnmanagedType.LPUTF8Str)] string source);

    /// <summary>
    /// A null folder declines the offer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_files_decide(nint files, [MarshalAs(UnmanagedType.LPUTF8Str)] string offer, [MarshalAs(UnmanagedType.LPUTF8Str)] string? folder);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint ci_files_next(nint files, ulong session, ulong sequence, [Out] byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_files_receive(nint files, byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint ci_files_status(nint files, [Out] byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_files_free(nint files);

    /// <summary>
    /// What ci_server_status and ci_client_status report about the latest attempt, 0 while none
    /// is authenticating or failed: a failed attempt stays reported until the next one starts
    /// authenticating.
    /// </summary>
    internal const byte CI_LINK_AUTHENTICATING = 1;
    internal const byte CI_LINK_AUTHENTICATION_FAILED = 2;
    internal const byte CI_LINK_INCOMPATIBLE_VERSION = 3;

    /// <summary>
    /// The kinds ci_frame_kind reports for a received frame; 0 is a frame it can't read. The desk
    /// kinds share one layout (JSON from byte 34), so both go to DuplexSession.Layout.
    /// </summary>
    internal const byte CI_FRAME_HEARTBEAT = 1;
    internal const byte CI_FRAME_TOPOLOGY = 2;
    internal const byte CI_FRAME_DESK_LAYOUT = 3;
    internal const byte CI_FRAME_DESK_PROPOSAL = 4;
    internal const byte CI_FRAME_SELECTION_REQUEST = 5;
    internal const byte CI_FRAME_SELECTION_REPLY = 6;
    internal const byte CI_FRAME_EVENT = 7;
    internal const byte CI_FRAME_POINTER_MOTION = 8;
    internal const byte CI_FRAME_POINTER_RETURN = 9;
    internal const byte CI_FRAME_POINTER_POSITION = 10;
    internal const byte CI_FRAME_POINTER_ENTERED = 11;
    internal const byte CI_FRAME_CLIPBOARD = 12;
    internal const byte CI_FRAME_FILES = 13;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_server_free(nint server);

    /// <summary>
    /// Blocks until the server's trusted peer has dialled in and authenticated, and returns that
    /// connection; cancelling the attempt, or a failed authentication, returns zero.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_server_accept_attempt(nint server, nint attempt);

    /// <summary>
    /// One of the CI_LINK values; safe to read while an attempt blocks on another thread.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_server_status(nint server);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_client_status(nint client);

    /// <summary>
    /// The session id both sides agreed on while authenticating; every frame of the connection
    /// carries it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong ci_connection_session(nint connection);

    /// <summary>
    /// The smoothed round-trip time in milliseconds, negative until one was measured.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double ci_connection_rtt(nint connection);

    /// <summary>
    /// Waits up to timeout milliseconds for one frame. Returns its length, zero when none came, or
    /// a negative value when the connection closed, was cancelled or sent a frame over capacity.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_connection_receive(nint connection, [Out] byte[] output, nuint capacity, uint timeout);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_frame_kind(byte[] frame, nuint length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_heartbeat_encode(ulong session, ulong sequence, [Out] byte[] output, nuint capacity);

    /// <summary>
    /// Builds this side's topology from JSON {device_id, displays: [{route, id, name, x, y, width,
    /// height, logical_width, logical_height, scale_milli, rotation, primary}]}; the capabilities
    /// it advertises include the clipboard only when clipboard is set.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_topology_local_new(byte[] json, nuint length, [MarshalAs(UnmanagedType.I1)] bool clipboard);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_topology_encode(nint topology, ulong session, ulong sequence, [Out] byte[] output, nuint capacity);

    /// <summary>
    /// Writes a topology back as the JSON ci_topology_local_new takes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_topology_describe(nint topology, [Out] byte[] output, nuint capacity);

    /// <summary>
    /// Answers a selection request, acknowledged or busy; the reply echoes the request's pointer
    /// lease at bytes 38 to 45.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_selection_reply(byte[] request, nuint requestLength, [MarshalAs(UnmanagedType.I1)] bool acknowledged, ulong session, ulong sequence, [Out] byte[] output, nuint capacity);

    /// <summary>
    /// Reads an input event frame as ci_encode_event wrote it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_decode_event(byte[] frame, nuint length, out ushort kind, out int a, out int b, out int c);
}
