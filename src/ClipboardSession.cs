/*
 * Bridges the Windows clipboard and a native clipboard state bound to a connection. Pump is called
 * repeatedly: it gates the local clipboard on the allowed callback and native readiness, feeds
 * local text changes to the native side, applies received text locally, and sends pending native
 * frames. Receive hands incoming frames to the native state and throws when they are refused.
 */
using System.Text;
using CrossInput.Platform;

internal sealed class ClipboardSession : IDisposable {
    readonly IntPtr state;
    readonly WindowsClipboard clipboard;
    readonly Func<bool> allowed;
    long lastPoll;
    readonly byte[] output = new byte[16384];
    readonly byte[] text = new byte[1048576];

    public ClipboardSession(IntPtr connection, bool enabled, Func<bool> allowed) {
        this.allowed = allowed;
        state = Native.ci_clipboard_new(connection, (byte)ProtocolRole.Macintosh, enabled);
        if (state == IntPtr.Zero) throw new InvalidOperationException("Authenticated clipboard unavailable");
        clipboard = new WindowsClipboard(allowed);
    }
    public void Peer(uint caps) => Native.ci_clipboard_peer(state, caps);
    public string Status => Native.ci_clipboard_status(state) switch {
        0 => "Wyłączony na Windowsie",
        1 => "Oczekiwanie na dane urządzenia",
        2 => "Zaktualizuj aplikację Mac — brak obsługi schowka",
        3 => "Oczekiwanie na zgodę aplikacji Mac",
        4 => "Wyłączony na Macu — włącz synchronizację na obu urządzeniach",
        _ => "Gotowy — kopiuj i wklejaj tekst w obu kierunkach"
    };
    public void Receive(byte[] frame, int size) {
        if (!allowed() || !Native.ci_clipboard_receive(state, frame, (nuint)size))
            throw new InvalidOperationException("Clipboard control rejected");
    }
    public void Pump(IntPtr connection, ulong session, ref ulong sequence) {
        clipboard.SetEnabled(allowed() && Native.ci_clipboard_ready(state));
        if (!allowed()) return;
        // Local polling runs at most once every 50 ms, while frame sending below runs on every
        // call.
        if (Environment.TickCount64 - lastPoll >= 50) {
            lastPoll = Environment.TickCount64;
            var change = clipboard.TakeChange();
            if (change is not null) {
                if (change.Text is null)
                    Native.ci_clipboard_local_changed(state);
                else {
                    var bytes = Encoding.UTF8.GetBytes(change.Text);
                    // An empty string still passes a one-byte array with length zero, so the
                    // native call gets a non-empty buffer; if observing fails, the change is
                    // reported without text.
                    if (!Native.ci_clipboard_observe(state, bytes.Length == 0 ? [0] : bytes, (nuint)bytes.Length))
                        Native.ci_clipboard_local_changed(state);
                }
            }
            // A negative length means no received text is waiting; otherwise the bytes are decoded
            // and, once applied locally, acknowledged.
            var length = Native.ci_clipboard_text(state, text, (nuint)text.Length);
            if (length >= 0 && clipboard.Apply(Encoding.UTF8.GetString(text, 0, checked((int)length)))) Native.ci_clipboard_applied(state);
        }
        // At most four frames go out per call. sequence advances only after a frame is encoded, so
        // each frame carries the next number: 7 becomes 8.
        for (var i = 0; i < 4; ++i) {
            var result = Native.ci_clipboard_next(state, session, sequence + 1, output, (nuint)output.Length);
            if (result < 0) throw new InvalidOperationException("Clipboard encode failed");
            if (result == 0) break;
            ++sequence;
            if (!allowed() || Native.ci_connection_send(connection, output, (nuint)result) != 0)
                throw new InvalidOperationException("Clipboard transport failed");
        }
    }
    public void Dispose() {
        clipboard.Dispose();
        Native.ci_clipboard_free(state);
    }
}
