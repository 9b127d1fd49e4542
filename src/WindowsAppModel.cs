/*
 * Handles user commands on peers, preferences, pairing, platform pause and shutdown. Most commands
 * first await PauseAsync so no session runs while settings change, then save and notify. Pairing
 * runs as pairingTask: RunPairAsync resolves an optional nearby address, pauses, runs the pair
 * operation off the UI thread, records the peer's Windows and outbound flags, and may start a
 * session. ShutdownAsync sets closing, cancels work, awaits pending tasks and then frees the
 * network monitor, discovery handle, vault and gate in that order.
 */
using System.Text.Json;
using CrossInput.Platform;

internal sealed partial class WindowsAppModel
{
    private void ChangeSelectedPeer(string id)
    {
        // Switching peers drops the old snapshot, clears checks, caps the wizard step at 1 and
        // resets commands and the last error; reselecting the same peer changes none of these.
        if (Settings.selected_peer != id) { Session = null; ResetSetupChecks(); Settings.setup_step = Math.Min(Settings.setup_step, (byte)1); Commands.Complete(""); LastError = ""; }
        Settings.selected_peer = id;
    }
    public async Task SelectPeerAsync(string id)
    { await PauseAsync(); ChangeSelectedPeer(id); SaveSettings(); Notify(); }
    /// <summary>
    /// The session restarts only if it was running and not paused before the change.
    /// </summary>
    public async Task SavePreferencesAsync(bool autoConnect, bool? clipboardEnabled = null)
    { var resume = Busy && !Settings.paused; await PauseAsync(); Settings.auto_connect = autoConnect; if (clipboardEnabled is { } cl) Settings.clipboard_enabled = cl; SaveSettings(); if (resume) Start(); Message = L10n.T("Preferencje zapisane."); Notify(); }
    public async Task SaveLanguageAsync(string language)
    {
        // Values other than auto, pl and en are ignored without any message.
        if (language is not ("auto" or "pl" or "en")) return;
        await PauseAsync();
        Settings.language = language;
        if (SaveSettings()) Message = L10n.T("Zmiana języka zostanie zastosowana po ponownym uruchomieniu aplikacji.");
        Notify();
    }
    internal bool AcceptPairedPeer(string peer)
    {
        // The new peer stays paused if pairing was cancelled, the app is closing or the wizard is
        // open; the result tells RunPairAsync whether to connect.
        ChangeSelectedPeer(peer); Settings.paused = pairCancelRequested || closing || SetupVisible;
        // On a failed save the in-memory intent is forced back to paused.
        if (!SaveSettings()) { Settings.paused = true; return false; }
        Message = Settings.paused ? L10n.T("Urządzenia sparowane. Połączenie wstrzymane.") : L10n.T("Urządzenia sparowane. Nawiązywanie uwierzytelnionego połączenia…");
        return !Settings.paused;
    }
    public void BeginPair(string? expectedPeer = null, bool windowsPeer = false)
    {
        // Pairing needs a ready live model with an open vault and no pairing already running.
        if (closing || Preview || !Ready || PairingBusy || vault is null) return;
        pairCancelRequested = false;
        pairingTask = RunPairAsync(expectedPeer, windowsPeer); Notify();
    }
    private async Task RunPairAsync(string? expectedPeer, bool windowsPeer)
    {
        // Yielding returns to BeginPair so it stores pairingTask first; without it, an early
        // return below would clear pairingTask before BeginPair assigned it.
        await Task.Yield();
        // An expected peer seen nearby as a pairing-compatible receiver makes this an outbound
        // pairing, using its first address that parses as an IP endpoint.
        var nearby = Nearby.FirstOrDefault(d => d.device_id == expectedPeer && d.role == "receiver" && d.purpose == "pairing" && d.comparison_compatible);
        var address = nearby is null ? null : nearby.addresses.FirstOrDefault(a => System.Net.IPEndPoint.TryParse(a, out _));
        if (nearby is not null && address is null) { pairingTask = null; Message = L10n.T("Nie można znaleźć adresu parowania. Odśwież urządzenia."); return; }
        var expectedOutbound = nearby is not null;
        // Outbound pairings are always recorded as Windows peers.
        windowsPeer |= expectedOutbound;
        // A cancel or shutdown that arrives while pausing ends the pairing here with the view
        // cleared.
        await PauseAsync(); if (pairCancelRequested || closing) { pairingTask = null; Pairing = new PairViewState("", "", ""); Notify(); return; }
        // Progress is posted to the UI context and dropped once a cancel was requested.
        pairOperation = new WindowsPairOperation(state => Post(() => { if (!pairCancelRequested) { Pairing = state; Notify(); } }));
        Pairing = new PairViewState("waiting", "", ""); Message = ""; Notify();
        var connect = false; string? peer = null; Exception? error = null;
        try
        {
            try
            {
                var operation = pairOperation;
                peer = await Task.Run(() => operation.Run(vault, expectedPeer, address));
                // The peer is removed from both lists and re-added only where it applies, so
                // pairing again leaves no duplicates.
                if (peer is not null) { connect = windowsPeer || Nearby.Any(d => d.device_id == peer && d.role == "receiver"); Settings.windows_peers = Settings.windows_peers.Where(id => id != peer).Concat(connect ? new[] { peer } : []).ToArray(); Settings.outbound_peers = Settings.outbound_peers.Where(id => id != peer).Concat(expectedOutbound ? new[] { peer } : []).ToArray(); connect = AcceptPairedPeer(peer); }
                else Message = L10n.T("Parowanie anulowane, odrzucone, wygasło lub nie powiodło się. Nie nadano dostępu.");
            }
            catch { Message = L10n.T("Nie można otworzyć parowania. Sprawdź port 49056 i zaporę."); }
        }
        catch (Exception exception) { error = exception; }
        // Clean-up runs on every path, then trust and nearby data are refreshed before an optional
        // start.
        pairOperation.Dispose(); pairOperation = null; pairingTask = null; Pairing = new PairViewState("", "", ""); await RefreshAsync();
        if (!closing && connect) Start(); Notify();
        // An exception escaping the inner handler is rethrown with its original stack only after
        // clean-up has run.
        if (error is Exception thrown)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(thrown).Throw();
        }
    }
    internal void SetPreviewPairing(PairViewState value)
    {
        // Preview-only setter; it throws on a live model.
        if (!Preview) throw new InvalidOperationException();
        Pairing = value;
    }
    internal void SetPreviewSession(ReceiverSnapshot? value)
    {
        if (!Preview) throw new InvalidOperationException();
        ObserveSetupSession(value);
        Session = value;
    }
    public void Approve(bool value) => pairOperation?.Approve(value);
    /// <summary>
    /// Pairing shows cancelling until RunPairAsync finishes and resets it.
    /// </summary>
    public void CancelPair() { if (!PairingBusy) return; pairCancelRequested = true; pairOperation?.Cancel(); Pairing = new PairViewState("cancelling", "", ""); Notify(); }
    public async Task RevokeAsync(string peer)
    {
        await PauseAsync();
        if (vault is null) return;
        // Selection and peer lists change only when the native revoke succeeds; the session stays
        // paused either way.
        if (PairingNative.ci_vault_revoke(vault.Handle, peer))
        {
            if (Settings.selected_peer == peer) Settings.selected_peer = null;
            Settings.outbound_peers = Settings.outbound_peers.Where(id => id != peer).ToArray();
            Settings.windows_peers = Settings.windows_peers.Where(id => id != peer).ToArray();
            SaveSettings(); Message = L10n.T("Zaufanie odwołane. Ponowny dostęp wymaga parowania.");
        }
        else Message = L10n.T("Nie można odwołać zaufania. Sterowanie jest wstrzymane.");
        await RefreshAsync(); Notify();
    }
    public void PlatformPause(byte reason = 4)
    {
        if (closing) return;
        // Suspend records whether the saved intent was to run, and PauseAsync(false) keeps that
        // intent on disk so PlatformResume can restart.
        Gate.Suspend(reason, Settings.auto_connect && !Settings.paused);
        Post(() => { _ = PauseAsync(false); CancelPair(); });
    }
    public void PlatformResume(byte reason = 4)
    {
        if (closing) return;
        // The gate is restored at once; the refresh and resume attempt run on the UI context.
        Gate.Restore(reason); Post(() => { _ = RefreshAsync(); ResumeWorkspaceIfReady(); });
    }
    private void ResumeWorkspaceIfReady()
    {
        // Auto-restart needs a pending gate resume, auto-connect, a closed wizard and every
        // CanStart condition.
        if (!Preview && !SetupVisible && Gate.ResumePending && Settings.auto_connect && CanStart) Start();
    }
    public string Diagnostics()
    {
        var information = BuildInformation.Current;
        // Direction-specific timings appear only for the matching role and are null for the other.
        return JsonSerializer.Serialize(new { product = "GCmesh", product_id = "ExampleCore", version = information.Version, build = information.Build, build_date_utc = information.BuildDateUtc, schema_version = 1, platform = "Windows", status = Status, pairing = ConnectionPhase, actively_connected = ConnectionPhase == "connected", role_context = Session?.State == "sending" ? "remote-mac" : Session?.State == "active" ? "receiving" : "local", two_way = Session?.Bidirectional ?? false, events_per_second = Session?.EventsPerSecond ?? 0, injection_delay_ms = Session?.State == "sending" ? null : Session?.InjectionDelayMs, capture_to_queue_ms = Session?.State == "sending" ? Session?.CaptureToQueueMs : null, queue_to_send_ms = Session?.State == "sending" ? Session?.QueueToSendMs : null, rtt_ms = Session?.RttMs, capture_to_send_ms = Session?.State == "sending" ? Session?.CaptureToSendMs : null, categories = Session?.Categories, reconnect_count = Session?.ReconnectCount ?? 0, last_error = LastError, displays = Displays.Count, nearby = Nearby.Length }, new JsonSerializerOptions { WriteIndented = true });
    }
    public async Task ShutdownAsync()
    {
        Account.Stop();
        // closing is set before any await so every flow checking it stops, while Gate.Action(0)
        // and the cancels ask running work to end.
        closing = true; Ready = false; Gate.Action(0); sessionCancellation?.Cancel(); pairOperation?.Cancel();
        // Each task may still use the vault or browser, so all are awaited, then the loop waits
        // out a refresh already running.
        if (initializationTask is not null) await initializationTask;
        if (pairingTask is not null) await pairingTask;
        if (sessionTask is not null) await sessionTask;
        while (refreshing) await Task.Delay(25);
        network?.Dispose();
        IntPtr closingBrowser;
        // The handle is taken and zeroed under the lock, so the monitor callback and snapshot poll
        // see zero, then freed outside the lock.
        lock (browserLock) { closingBrowser = browser; browser = IntPtr.Zero; }
        if (closingBrowser != IntPtr.Zero) await Task.Run(() => DiscoveryNative.ci_discovery_free(closingBrowser));
        vault?.Dispose(); vault = null;
        Gate.Dispose();
    }
}
