using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using CrossInput;
using CrossInput.Platform;

/// <summary>
/// Runs the shared workspace with one trusted peer until the app stops it: dials or awaits the
/// peer, and while connected injects the peer's input, forwards this side's input through
/// DuplexSession, and carries the clipboard, files and the shared layout. A dropped connection is
/// dialled or awaited again.
/// </summary>
internal static class ReceiverSession {
    const string IdentityStore = "com.example.DualScreen.windows.identity.v1";

    /// <summary>
    /// args[0] is "--connect-auto" to dial the peer this side found, or "--auto" to advertise and
    /// wait for it; args[1] is the trusted peer's device id. Returns 0 once the token, the gate or
    /// the licence stopped it, and non-zero when the identity, server, client or discovery could
    /// not be opened, so nothing could listen or dial.
    /// </summary>
    public static int Run(string[] args, CancellationToken token, AppRunGate gate, ulong ticket, Action<ReceiverSnapshot> publish,
        bool clipboard, RuntimeCommands commands, WindowsSourceOptions sourceOptions, Func<byte, bool> allowed) {
        var dial = args[0] == "--connect-auto";
        var peer = args[1];
        WindowsVault vault;
        // The model keeps its own handle on the same store; the store's compare-exchange save lets
        // both share it.
        try { vault = new WindowsVault(new WindowsIdentityStore(null, IdentityStore)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return 1; }
        nint server = 0, client = 0;
        DiscoverySession? discovery = null;
        try {
            server = DiscoveryNative.ci_stored_server_auto_new(vault.Handle, 0, peer);
            if (server == 0) return 2;
            if (dial && (client = DiscoveryNative.ci_stored_client_new(vault.Handle, peer)) == 0) return 3;
            string self;
            try { self = vault.DeviceId; discovery = new DiscoverySession(self, server, advertise: !dial); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception) { return 4; }
            new Runner(dial, peer, self, server, client, discovery, token, gate, ticket, publish, clipboard, commands, sourceOptions, allowed).Loop();
            return 0;
        } finally {
            // Each connection released its input inside the loop; the vault goes last because every
            // other handle was made from it.
            discovery?.Dispose();
            if (client != 0) DiscoveryNative.ci_client_free(client);
            if (server != 0) Native.ci_server_free(server);
            vault.Dispose();
        }
    }

    /// <summary>
    /// A display as the native topology reads and describes it; route is the id the peer names the
    /// display by.
    /// </summary>
    sealed record TopologyDisplay(uint route, string id, string name, int x, int y, int width, int height,
        int logical_width, int logical_height, uint scale_milli, uint rotation, bool primary);
    sealed record TopologyDescription(string device_id, TopologyDisplay[] displays);

    /// <summary>
    /// One run: the link state it shares across connections, and the parts of the live one. Only
    /// the thread that calls Loop touches the connection and its sessions.
    /// </summary>
    sealed class Runner(bool dial, string peer, string self, nint server, nint client, DiscoverySession discovery,
        CancellationToken token, AppRunGate gate, ulong ticket, Action<ReceiverSnapshot> publish, bool clipboard,
        RuntimeCommands commands, WindowsSourceOptions sourceOptions, Func<byte, bool> allowed) {
        readonly object sync = new();
        // The largest frame sent here, a desk snapshot, is 16 KiB; receiving leaves room beyond it.
        readonly byte[] frame = new byte[64 * 1024], output = new byte[16 * 1024];
        readonly HashSet<(ushort Kind, int Code)> held = [];
        nint attempt, connection;
        ulong session, sequence;
        DisplayInfo[] displays = [];
        DuplexSession? duplex;
        ClipboardSession? clipboardSession;
        FileTransfer? files;
        RemotePointer? pointer;
        SessionScreen[] screens = [];
        LatencyMean injection = new();
        EventCategoryCounts injected;
        long injectedCount, checkedAt, shownAt, rateAt, rateCount;
        double rate;
        object? shown;
        string idle = "listening", lastError = "", checkedState = "";
        int reconnects;
        bool fileFailed;

        bool Running() => !token.IsCancellationRequested && gate.Valid(ticket) && allowed(1);

        public void Loop() {
            using var registration = token.Register(Interrupt);
            while (Running()) {
                Publish(Linking());
                var link = Establish();
                if (link != 0) {
                    Serve(link);
                    if (!Running()) break;
                    reconnects++; idle = "reconnecting";
                    Publish(idle);
                }
                // A peer that is not there yet, refused this side or just dropped is tried again
                // after a short pause rather than in a tight loop.
                token.WaitHandle.WaitOne(500);
            }
        }

        /// <summary>
        /// The attempt blocks in native code on a worker, so this thread meanwhile cancels it once
        /// the session must stop and publishes the authentication status.
        /// </summary>
        nint Establish() {
            var pending = Task.Run(() => dial ? discovery.Connect(client, peer, Running) : Accept());
            while (!pending.Wait(100)) {
                if (!Running()) Interrupt();
                Publish(Linking());
            }
            var link = pending.Result;
            if (link != 0 && !Running()) { Native.ci_connection_free(link); return 0; }
            return link;
        }

        nint Accept() {
            lock (sync) {
                if (!Running() || (attempt = DiscoveryNative.ci_connect_attempt_new()) == 0) return 0;
            }
            try { return Native.ci_server_accept_attempt(server, attempt); }
            finally {
                lock (sync) { DiscoveryNative.ci_connect_attempt_free(attempt); attempt = 0; }
            }
        }

        /// <summary>
        /// Cancels whatever blocks: the pending accept, the dial, or the live connection.
        /// </summary>
        void Interrupt() {
            lock (sync) if (attempt != 0) DiscoveryNative.ci_connect_attempt_cancel(attempt);
            discovery.Interrupt();
        }

        string Linking() => (dial ? Native.ci_client_status(client) : Native.ci_server_status(server)) switch {
            Native.CI_LINK_AUTHENTICATING => "authenticating",
            Native.CI_LINK_AUTHENTICATION_FAILED => "authenticationFailed",
            Native.CI_LINK_INCOMPATIBLE_VERSION => "incompatibleVersion",
            _ => idle
        };

        /// <summary>
        /// Serves one authenticated connection until it drops or the session stops. Every pump
        /// shares one sequence counter, so the peer sees gapless numbers across all parts.
        /// </summary>
        void Serve(nint link) {
            connection = link; sequence = 0; screens = []; pointer = null;
            injection = new(); injected = default; injectedCount = 0;
            nint local = 0;
            try {
                discovery.BeginConnection(connection);
                session = Native.ci_connection_session(connection);
                displays = DisplayTopology.Enumerate();
                // Only the waiting side keeps the layout file, so the two computers never save
                // competing layouts; the dialling side follows what it sends.
                var coordinator = dial ? null : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DualScreen", "app-v1", "desk-" + peer + ".json");
                duplex = new DuplexSession(connection, session, () => ++sequence, Running, () => gate.Action(3), commands, sourceOptions, coordinator);
                if (clipboard && allowed(2)) clipboardSession = new ClipboardSession(connection, true, () => clipboard && allowed(2) && gate.Valid(ticket));
                files = new FileTransfer(connection, commands.Files);
                local = LocalTopology();
                duplex.LocalGeneration = Native.ci_topology_generation(local);
                Send(output, Native.ci_topology_encode(local, session, ++sequence, output, (nuint)output.Length));
                var sent = sequence;
                var sentAt = Environment.TickCount64;
                while (Running()) {
                    var length = Native.ci_connection_receive(connection, frame, (nuint)frame.Length, 1);
                    if (length < 0) throw new InvalidOperationException("Connection closed");
                    if (length > 0) Dispatch(checked((int)length), local);
                    // Leaving the receiving state by any path (a pointer return, an emergency) puts
                    // the injected pointer away.
                    if (pointer is { IsEntered: true } && !duplex.Receiving) pointer.Deactivate();
                    duplex.Pump();
                    // A peer silent for 3000 ms is gone, as if the transport had closed it.
                    if (Running() && !duplex.SessionAlive) throw new InvalidOperationException("Connection closed");
                    clipboardSession?.Pump(connection, session, ref sequence);
                    fileFailed |= files.Pump(connection, session, ref sequence);
                    // The peer drops this side after 3000 ms of silence, as this side drops it above,
                    // so a quiet link still sends a frame every 500 ms.
                    var now = Environment.TickCount64;
                    if (sequence != sent) { sent = sequence; sentAt = now; }
                    else if (now - sentAt >= 500) Send(output, Native.ci_heartbeat_encode(session, ++sequence, output, (nuint)output.Length));
                    Publish(State());
                }
                lastError = "";
            } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or ArgumentException or JsonException) {
                lastError = exception.Message;
            } finally {
                // Injected keys and buttons go up, and DuplexSession lets go of capture and the
                // cursor, before any handle the input path uses is freed.
                Release();
                duplex?.Dispose(); duplex = null;
                clipboardSession?.Dispose(); clipboardSession = null;
                files?.Dispose(); files = null;
                discovery.EndConnection();
                Native.ci_connection_free(connection); connection = 0;
                if (local != 0) Native.ci_topology_free(local);
                screens = [];
            }
        }

        void Dispatch(int length, nint local) {
            var at = Stopwatch.GetTimestamp();
            var duplex = this.duplex!;
            duplex.Received();
            switch (Native.ci_frame_kind(frame, (nuint)length)) {
                case Native.CI_FRAME_HEARTBEAT: break;
                case Native.CI_FRAME_TOPOLOGY: PeerTopology(duplex, length); break;
                case Native.CI_FRAME_DESK_LAYOUT or Native.CI_FRAME_DESK_PROPOSAL: duplex.Layout(frame, length, local); break;
                case Native.CI_FRAME_SELECTION_REQUEST: Select(duplex, length); break;
                case Native.CI_FRAME_SELECTION_REPLY: duplex.SelectionReply(frame, length); break;
                case Native.CI_FRAME_EVENT: Inject(duplex, length, at); break;
                case Native.CI_FRAME_POINTER_MOTION: duplex.ReceivePointerMotion(frame, length); break;
                case Native.CI_FRAME_POINTER_RETURN: if (duplex.MatchesPointerReturn(frame, length)) duplex.ContinuePointerReturn(frame, Route()); break;
                case Native.CI_FRAME_POINTER_POSITION: if (duplex.MatchesPointerPosition(frame, length)) Position(duplex, at); break;
                case Native.CI_FRAME_POINTER_ENTERED: duplex.ReceivePointerEntered(frame); break;
                // A peer told this side has no clipboard sends no clipboard frames worth keeping.
                case Native.CI_FRAME_CLIPBOARD: clipboardSession?.Receive(frame, length); break;
                case Native.CI_FRAME_FILES: files!.Receive(frame, length); break;
                default: throw new InvalidOperationException("Unknown frame");
            }
        }

        /// <summary>
        /// The peer's topology feeds DuplexSession, and a second decoded handle gives the
        /// capabilities and screens the other parts and the snapshot need.
        /// </summary>
        void PeerTopology(DuplexSession duplex, int length) {
            duplex.Topology(frame, length);
            var topology = Native.ci_topology_decode(frame, (nuint)length);
            if (topology == 0) throw new InvalidOperationException("Invalid peer topology");
            try {
                var capabilities = Native.ci_topology_capabilities(topology);
                clipboardSession?.Peer(capabilities);
                files!.Peer(capabilities);
                var description = Describe(topology);
                screens = description.displays.Select(d => new SessionScreen(description.device_id, d.id, d.name, (uint)d.logical_width, (uint)d.logical_height, d.scale_milli)).ToArray();
            } finally { Native.ci_topology_free(topology); }
            // A peer without layout proposals only drives this side, as older versions did, so no
            // layout is built for it.
            if (!dial && duplex.Supported && duplex.CanEdit) duplex.InitializeCoordinator(LocalTopology());
        }

        /// <summary>
        /// The peer wants its pointer on this side; it may enter only when this side is idle enough
        /// to receive, and otherwise hears busy.
        /// </summary>
        void Select(DuplexSession duplex, int length) {
            var accepted = duplex.CanBeginReceive() && duplex.BeginReceive();
            var size = Native.ci_selection_reply(frame, (nuint)length, accepted, session, ++sequence, output, (nuint)output.Length);
            if (size <= 0) throw new InvalidOperationException("Selection reply encode failed");
            if (accepted) duplex.SelectReceivingPointer(output);
            Send(output, size);
        }

        void Inject(DuplexSession duplex, int length, long at) {
            if (!Native.ci_decode_event(frame, (nuint)length, out var kind, out var a, out var b, out var c)) throw new InvalidOperationException("Invalid input event");
            // Input arriving after this side stopped receiving belongs to a hand-off already undone.
            if (!duplex.Receiving) return;
            switch (kind) {
                case Native.CI_ENTER:
                    pointer = new RemotePointer(Display((uint)a), legacy: !duplex.Supported);
                    pointer.MoveAbsolute(b, c);
                    duplex.SetReceivingPointerEntered(true);
                    duplex.ConfirmReceivingPointer();
                    break;
                case Native.CI_POINTER_MOTION: (pointer ?? throw new InvalidOperationException("Movement before remote entry")).MoveRelative(a, b); break;
                case Native.CI_BUTTON: WindowsInputInjector.Button(a, c == 1); Hold(kind, a, c == 1); break;
                case Native.CI_SCROLL: WindowsInputInjector.Scroll(a, b); break;
                case Native.CI_KEY:
                    // A key this computer has no mapping for is skipped rather than ending the session.
                    try { WindowsInputInjector.Key((ushort)a, c == 1); } catch (ArgumentException) { return; }
                    Hold(kind, a, c == 1);
                    break;
                case Native.CI_YIELD: pointer?.Deactivate(); duplex.ReleaseReceive(); return;
                default: return;
            }
            Injected(kind, at);
        }

        /// <summary>
        /// The route sits big-endian at byte 42 and x, y at 46 and 50, as in a pointer return.
        /// </summary>
        void Position(DuplexSession duplex, long at) {
            var display = Display(BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(42, 4)));
            if (pointer is null || pointer.Display != display) pointer = new RemotePointer(display, legacy: !duplex.Supported);
            pointer.MoveAbsolute(BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(46, 4)), BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(50, 4)));
            Injected(Native.CI_ENTER, at);
        }

        void Injected(ushort kind, long at) {
            injection.Observe(at, Stopwatch.GetTimestamp(), Stopwatch.Frequency);
            injected = injected.Observe(kind);
            injectedCount++;
        }

        void Hold(ushort kind, int code, bool pressed) {
            if (pressed) held.Add((kind, code)); else held.Remove((kind, code));
        }

        /// <summary>
        /// Lets go of what the peer still holds down here, so a drop never leaves a key or button
        /// pressed on this computer.
        /// </summary>
        void Release() {
            pointer?.Deactivate();
            foreach (var (kind, code) in held) {
                try {
                    if (kind == Native.CI_KEY) WindowsInputInjector.Key((ushort)code, false);
                    else WindowsInputInjector.Button(code, false);
                } catch (Exception exception) when (exception is Win32Exception or ArgumentException) { }
            }
            held.Clear();
        }

        /// <summary>
        /// Route ids are the 1-based positions in displays, so a route the peer names leads back to
        /// the display it was built from.
        /// </summary>
        nint LocalTopology() {
            var json = JsonSerializer.SerializeToUtf8Bytes(new TopologyDescription(self, displays.Select((d, i) => new TopologyDisplay((uint)i + 1, d.Id, d.Name,
                d.X, d.Y, d.Width, d.Height, d.LogicalWidth, d.LogicalHeight, d.ScaleMilli, d.Rotation, d.primary)).ToArray()));
            var topology = Native.ci_topology_local_new(json, (nuint)json.Length, clipboardSession is not null);
            return topology != 0 ? topology : throw new InvalidOperationException("Local topology unavailable");
        }

        DisplayInfo Display(uint route) => route >= 1 && route <= displays.Length ? displays[route - 1] : throw new InvalidOperationException("Unknown display route");

        uint Route() => pointer is { IsEntered: true } ? (uint)Array.IndexOf(displays, pointer.Display) + 1 : throw new InvalidOperationException("Pointer return without remote pointer");

        static TopologyDescription Describe(nint topology) {
            var buffer = new byte[16 * 1024];
            var size = Native.ci_topology_describe(topology, buffer, (nuint)buffer.Length);
            if (size <= 0) throw new InvalidOperationException("Topology description unavailable");
            return JsonSerializer.Deserialize<TopologyDescription>(buffer.AsSpan(0, checked((int)size))) ?? throw new InvalidOperationException("Invalid topology description");
        }

        void Send(byte[] buffer, nint size) {
            if (size <= 0) throw new InvalidOperationException("Frame encode failed");
            if (Native.ci_connection_send(connection, buffer, (nuint)size) != 0) throw new InvalidOperationException("Transport failed");
        }

        /// <summary>
        /// "selected" covers a hand-off in flight either way, and this side chosen while the
        /// peer's pointer has not entered yet.
        /// </summary>
        string State() => duplex is null ? idle
            : duplex.Sending ? "sending"
            : duplex.Receiving && pointer is { IsEntered: true } ? "active"
            : duplex.Receiving || duplex.Transitioning ? "selected"
            : "authenticated";

        /// <summary>
        /// A new state or a failed file command goes out at once, other changes are looked for
        /// every 100 ms, and an unchanged snapshot still goes out once a second so the rates stay
        /// fresh.
        /// </summary>
        void Publish(string state) {
            var now = Environment.TickCount64;
            if (now - checkedAt < 100 && state == checkedState && !fileFailed) return;
            checkedAt = now; checkedState = state;
            var total = injectedCount + (duplex?.SentInputCount ?? 0);
            if (now - rateAt >= 1000) { rate = Math.Max(0, total - rateCount) * 1000.0 / (now - rateAt); rateAt = now; rateCount = total; }
            var selected = pointer is { IsEntered: true } ? pointer.Display.Id : "";
            var status = clipboardSession?.Status ?? (clipboard && allowed(2) ? "Brak aktywnego połączenia" : "Wyłączony na Windowsie");
            var transfer = files?.Status();
            var key = (state, selected, duplex?.SharedLayout, screens, duplex?.CanEdit, duplex?.Supported, status, transfer, files?.Negotiated, displays, reconnects, lastError);
            if (!fileFailed && key.Equals(shown) && now - shownAt < 1000) return;
            shown = key; shownAt = now;
            publish(new ReceiverSnapshot(state, displays, selected, rate, injection.Milliseconds, lastError, duplex?.Supported ?? false, duplex?.SharedLayout, screens,
                duplex?.CanEdit ?? false, connection != 0 ? Math.Max(0, Native.ci_connection_rtt(connection)) : 0, duplex?.CaptureToQueueMs ?? 0,
                injected.Plus(duplex?.SentCategories ?? default), reconnects, duplex?.QueueToSendMs ?? 0, duplex?.CaptureToSendMs ?? 0, status) {
                FileConnection = files is { Negotiated: true } ? files.Connection : null, Files = transfer, FileCommandFailed = fileFailed
            });
            fileFailed = false;
        }
    }
}
