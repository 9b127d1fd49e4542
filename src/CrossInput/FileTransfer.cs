/*
 * Connects the panel to a native file-transfer handle for each connection. FileTransferCommands is
 * a one-slot mailbox, keyed by connection Guid, through which the panel hands commands to the
 * connection loop. Commands for a connection that is no longer active are dropped. A FileTransfer
 * does nothing until Peer sees the required capability bit. After that, each Pump call turns at
 * most one queued command into native calls and forwards at most one control frame, Receive passes
 * incoming frames to the handle, and Status reads its JSON into a FileTransferStatus. Dispose
 * releases the mailbox claim and frees the handle.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
namespace CrossInput;

/// A single pending file transfer as rendered in the panel.
/// `phase` is one of: idle, incoming, sending, receiving, done,
/// failed, stopping, cancelled, expired.
internal sealed record FileTransferStatus(
    string phase,
    string name,
    ulong total,
    ulong moved,
    string id)
{
    /// <summary>
    /// Idle and finished phases allow a new send; incoming, sending, receiving and stopping block
    /// one.
    /// </summary>
    internal bool CanSend => phase is "idle" or "done" or "failed" or "cancelled" or "expired";
    internal bool Transferring => phase is "sending" or "receiving";

    /// <summary>
    /// Localised through L10n.T. A "sending" phase with nothing moved yet shows the
    /// waiting-for-recipient text, and an unknown phase yields T("").
    /// </summary>
    internal string Label => L10n.T(phase switch
    {
        "incoming" => "Plik do odebrania",
        "sending" => moved == 0 ? "Oczekiwanie na odbiorcę…" : "Wysyłanie pliku…",
        "receiving" => "Odbieranie pliku…",
        "done" => "Przesyłanie zakończone.",
        "failed" => "Przesyłanie nie powiodło się.",
        "stopping" or "cancelled" => "Przesyłanie anulowane.",
        "expired" => "Oferta przesłania wygasła.",
        _ => "",
    });
}

/// <summary>
/// A non-null Source means send that file; otherwise Offer is the offer to accept or decline
/// according to Accept.
/// </summary>
internal sealed record FileCommand(string? Source, string? Offer, bool Accept = false);

internal sealed class FileTransferCommands
{
    /// <summary>
    /// One lock guards both active and pending.
    /// </summary>
    private readonly object sync = new();
    private Guid? active;
    private FileCommand? pending;

    /// <summary>
    /// Switching the active connection also drops any command queued for the previous one.
    /// </summary>
    internal void Activate(Guid connection)
    {
        lock (sync)
        {
            active = connection;
            pending = null;
        }
    }

    internal void Clear(Guid connection)
    {
        lock (sync)
        {
            // Only the still-active connection may clear, so disposing an older transfer cannot
            // wipe a newer one's slot.
            if (active == connection)
            {
                active = null;
                pending = null;
            }
        }
    }

    internal bool Submit(Guid connection, FileCommand command)
    {
        lock (sync)
        {
            // First submission wins; a second is refused until Take empties the slot.
            if (active != connection || pending != null)
            {
                return false;
            }
            pending = command;
            return true;
        }
    }

    internal FileCommand? Take(Guid connection)
    {
        lock (sync)
        {
            if (active != connection)
            {
                return null;
            }
            var command = pending;
            pending = null;
            return command;
        }
    }
}

/// One native file-transfer handle per connection.
internal sealed class FileTransfer : IDisposable
{
    private readonly nint state;
    private readonly FileTransferCommands commands;
    internal Guid Connection { get; } = Guid.NewGuid();
    internal bool Negotiated { get; private set; }
    private readonly byte[] control = new byte[278];
    private readonly byte[] json = new byte[2048];

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);

    internal FileTransfer(nint connection, FileTransferCommands commands)
    {
        // If ci_files_new returns 0, Peer never negotiates and every method except Dispose does
        // nothing.
        state = Native.ci_files_new(connection);
        this.commands = commands;
    }

    internal void Peer(uint capabilities)
    {
        // One-shot: needs a live handle and bit 16384 set in the peer's capabilities.
        if (Negotiated || state == 0 || (capabilities & 16384u) == 0)
        {
            return;
        }
        Negotiated = true;
        commands.Activate(Connection);
    }

    /// <summary>
    /// Returns true only when a taken command failed. The native side is asked for frame
    /// sequence+1. With sequence 7, frame 8 is requested, and sequence becomes 8 only if a frame
    /// came back.
    /// </summary>
    internal bool Pump(nint connection, ulong session, ref ulong sequence)
    {
        if (!Negotiated)
        {
            return false;
        }
        var failed = false;
        if (commands.Take(Connection) is { } command)
        {
            if (command.Source is { } source)
            {
                failed = !Native.ci_files_send(state, source);
            }
            else if (command.Offer is { } offer)
            {
                try
                {
                    // Accepting passes the downloads path; declining passes null.
                    failed = !Native.ci_files_decide(state, offer, command.Accept ? DownloadsDirectory() : null);
                }
                catch (IOException)
                {
                    // An unusable downloads folder refuses politely.
                    Native.ci_files_decide(state, offer, null);
                    failed = true;
                }
            }
        }
        {
            // Runs on every pump, whether or not a command was taken.
            var length = Native.ci_files_next(state, session, sequence + 1, control, (nuint)control.Length);
            if (length > 0)
            {
                sequence++;
                if (Native.ci_connection_send(connection, control, length) != 0)
                {
                    // A nonzero send result ends the loop with an exception rather than a
                    // failed-transfer result.
                    throw new InvalidOperationException("File transfer control channel closed");
                }
            }
        }
        return failed;
    }

    internal void Receive(byte[] frame, int length)
    {
        if (Negotiated)
        {
            Native.ci_files_receive(state, frame, (nuint)length);
        }
    }

    internal FileTransferStatus? Status()
    {
        if (!Negotiated)
        {
            return null;
        }
        // A length beyond int range throws OverflowException; a length of 0 means no status.
        var length = checked((int)Native.ci_files_status(state, json, (nuint)json.Length));
        return length == 0 ? null : JsonSerializer.Deserialize<FileTransferStatus>(json.AsSpan(0, length));
    }

    public void Dispose()
    {
        // Cleared first, so the panel's later submissions are refused before the handle is freed.
        commands.Clear(Connection);
        if (state != 0)
        {
            Native.ci_files_free(state);
        }
    }

    /// <summary>
    /// Resolves a shell known folder and appends the subfolder "QuameLia", which is not created
    /// here. A nonzero result or a null string throws IOException, which Pump turns into a declined
    /// offer.
    /// </summary>
    private static string DownloadsDirectory()
    {
        var folder = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        if (SHGetKnownFolderPath(in folder, 0, 0, out var path) != 0)
        {
            throw new IOException("Downloads folder unavailable");
        }
        try
        {
            return Path.Combine(Marshal.PtrToStringUni(path) ?? throw new IOException("Downloads folder unavailable"), "QuameLia");
        }
        finally
        {
            // Frees the shell-allocated string even if the conversion throws.
            Marshal.FreeCoTaskMem(path);
        }
    }
}
