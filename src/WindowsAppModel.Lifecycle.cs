/*
 * Builds the model's live state and drives its session lifecycle. The constructor either fills
 * fixed preview data and returns, or loads settings and starts InitializeAsync. InitializeAsync
 * opens the identity vault off the UI thread, creates the native discovery browser under
 * browserLock, hooks network changes to it, then refreshes and may auto-start. RefreshAsync polls
 * displays, trusted peers and the discovery snapshot on a worker thread, applies them, and pauses
 * when the license or selected peer no longer allows a session. Start launches RunSession, whose
 * finally block clears session state; the closing flag is checked after awaits so shutdown can
 * stop these flows midway.
 */
using System.Text.Json;
using CrossInput.Platform;

internal sealed partial class WindowsAppModel
{
    public WindowsAppModel(SynchronizationContext ui, bool preview = false, PeerRow[]? previewPeers = null, Func<NativeSettings, bool>? persistForTest = null)
    {
        Account = new AccountModel(ui);
        Account.Changed += Notify;
        this.ui = ui;
        Preview = preview;
        // persistForTest is kept only in preview mode, so a test hook cannot replace real saving
        // in a live model.
        this.persistForTest = preview ? persistForTest : null;
        // The settings path sits under the per-user local application data folder and is fixed for
        // the object's lifetime.
        settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DualScreen", "app-v1", "settings-v1.json");
        if (preview)
        {
            // Preview reads no settings file, so its language comes from an environment variable
            // with "pl" as the fallback.
            L10n.Configure(Environment.GetEnvironmentVariable("GCMESH_LANGUAGE") ?? "pl");
            // Preview fills a placeholder identity, peers and one display, then returns before any
            // vault, discovery or account start, so Ready is true without native handles.
            Ready = true; Status = L10n.T("Podgląd interfejsu — sterowanie wyłączone"); PublicID = new string('B', 64);
            Peers = previewPeers ?? [new PeerRow(new string('A', 64), "active")];
            // Selecting the first peer lets the setup facts see an active selected peer; an empty
            // previewPeers array leaves the selection null.
            Settings.selected_peer = Peers.FirstOrDefault()?.device_id;
            Displays = [new DisplayInfo("preview-monitor", 0, "S24R35x", "preview", 0, 0, 1920, 1080, 1920, 1080, 1920, 1080, 1000, 0, primary: true)];
            return;
        }
        // If settings cannot be read, initialization stops here: no vault, discovery or account is
        // started, and Ready stays false.
        // An unfinished wizard comes back at every launch, as the wizard tells the user.
        try { (Settings, SetupVisible) = NativeSettings.LoadForLaunch(settingsPath); SetupVisible |= !Settings.setup_completed; }
        catch { Status = L10n.T("Ustawienia niedostępne"); Message = L10n.T("Oryginalne pliki zachowano. Sprawdź uprawnienia lub przywróć poprawny plik ustawień."); return; }
        // The saved language is applied only here, so the failed-load messages above use whatever
        // L10n was configured with before.
        L10n.Configure(Settings.language);
        Account.Start(preview);
        // The task is stored so ShutdownAsync can await initialization before freeing the vault
        // and browser.
        initializationTask = InitializeAsync();
    }
    private async Task InitializeAsync()
    {
        try
        {
            // The vault is opened on the thread pool; if shutdown began meanwhile, it is disposed
            // here instead of being published to the field that ShutdownAsync may already have
            // passed.
            var opened = await Task.Run(() => new WindowsVault(new WindowsIdentityStore(null, "com.example.DualScreen.windows.identity.v1")));
            if (closing) { opened.Dispose(); return; }
            vault = opened;
            PublicID = vault.DeviceId;
            // The handle is assigned under browserLock; a zero handle means creation failed and is
            // turned into an exception so the catch below reports it with Ready still false.
            lock (browserLock) browser = DiscoveryNative.ci_discovery_new(PublicID, 5, 0, true);
            if (browser == IntPtr.Zero) throw new IOException();
            // The monitor callback may fire on another thread, so it rechecks the handle under the
            // lock because shutdown zeroes it before freeing.
            network = new WindowsNetworkMonitor(() => { lock (browserLock) { if (browser != IntPtr.Zero) DiscoveryNative.ci_discovery_network_changed(browser); } });
            Ready = true; Status = L10n.T("Wspólna przestrzeń wstrzymana");
            await RefreshAsync();
            if (closing) return;
            // Auto-start waits for the first refresh to fill Peers, so the CanStart check inside
            // Start can see the selected peer; an open wizard, a saved pause or an unavailable
            // gate suppress it.
            if (!SetupVisible && Settings.auto_connect && !Settings.paused && Gate.Available) Start();
            Notify();
        }
        catch
        {
            Status = L10n.T("Tożsamość lub sieć niedostępna"); Message = L10n.T("Sprawdź magazyn użytkownika, wspólną sieć i zaporę. Tożsamości nie zresetowano."); Notify();
        }
    }
    public async Task RefreshAsync()
    {
        // The refreshing flag drops overlapping calls rather than queueing them, and ShutdownAsync
        // polls it to wait out a refresh already in flight.
        if (Preview || refreshing || closing) return;
        refreshing = true;
        try
        {
            var value = await Task.Run(() =>
            {
                var displays = DisplayTopology.Enumerate();
                PeerRow[] peers = [];
                if (vault is not null)
                {
                    // The native call fills the caller's buffer and returns the byte count
                    // written; a negative count leaves peers empty.
                    var peerBuffer = new byte[32 * 1024];
                    var peerCount = PairingNative.ci_vault_peers(vault.Handle, peerBuffer, (UIntPtr)peerBuffer.Length);
                    if (peerCount >= 0) peers = JsonSerializer.Deserialize<PeerRow[]>(peerBuffer.AsSpan(0, (int)peerCount)) ?? [];
                }
                BrowserSnapshot? snapshot = null;
                ulong epoch = 0;
                lock (browserLock)
                {
                    if (browser != IntPtr.Zero)
                    {
                        var buffer = new byte[256 * 1024];
                        var length = DiscoveryNative.ci_discovery_snapshot(browser, buffer, (UIntPtr)buffer.Length);
                        if (length > 0) snapshot = JsonSerializer.Deserialize<BrowserSnapshot>(buffer.AsSpan(0, (int)length));
                        // The epoch is read inside the same lock as the snapshot so both describe
                        // the same browser state.
                        epoch = DiscoveryNative.ci_discovery_epoch(browser);
                    }
                }
                return (displays, peers, snapshot, epoch);
            });
            if (closing) return;
            Displays = value.displays;
            Peers = value.peers;
            // Nearby keeps only other devices whose role is controller or receiver; with no
            // snapshot it becomes an empty array.
            Nearby = value.snapshot?.devices.Where(d => d.device_id != PublicID && d.role is "controller" or "receiver").ToArray() ?? [];
            // A changed epoch cancels pairing in progress, while the first reading only records
            // it: 0 then 7 just stores 7, but 7 then 8 calls CancelPair.
            if (browserEpoch != 0 && browserEpoch != value.epoch) CancelPair();
            browserEpoch = value.epoch;
            // A running session is paused once Account.License.Access.Allows(1) is false or the
            // selected peer is no longer an active trusted peer, for example after a revoke.
            if (Busy && !(Account.License.Access.Allows(1) && Peers.Any(p => p.device_id == Settings.selected_peer && p.IsActive))) await PauseAsync();
            Notify();
            // After the new state is published, a pending gate resume, such as one left by
            // PlatformResume, may restart the session.
            ResumeWorkspaceIfReady();
        }
        catch
        {
            Message = L10n.T("Nie można odczytać topologii lub stanu zaufania.");
            // On a read failure the gate is paused and any session cancelled, so control does not
            // continue on stale topology or trust data.
            Gate.Action(ControlGate.Pause);
            sessionCancellation?.Cancel();
            Notify();
        }
        finally { refreshing = false; }
    }
    private bool SaveSettings()
    {
        // In preview, saving goes only to the test hook and counts as success when none is set.
        if (Preview) return persistForTest?.Invoke(Settings) ?? true;
        try { Settings.Save(settingsPath); return true; }
        catch { Message = L10n.T("Nie można zapisać ustawień. Sterowanie zatrzymane."); Gate.Action(ControlGate.Pause); sessionCancellation?.Cancel(); Notify(); return false; }
    }
    public void Start()
    {
        if (Preview || !CanStart || Settings.selected_peer is null) return;
        // Clearing this flag makes the session's finally block persist paused=true when the
        // session ends on its own.
        preserveIntentOnStop = false;
        // The cleared pause must reach disk before the session opens; if saving fails, Start
        // returns without a session.
        Settings.paused = false; if (!SaveSettings()) return;
        // The ticket from Gate.Action(1) ties every later callback to this start, so callbacks
        // carrying an older ticket are dropped.
        var peer = Settings.selected_peer; var ticket = Gate.Action(1);
        sessionCancellation = new CancellationTokenSource();
        Status = L10n.T("Otwieranie wspólnej przestrzeni…"); Message = "";
        sessionTask = RunSession(peer, ticket, sessionCancellation.Token);
        Notify();
    }
    private async Task RunSession(string peer, ulong ticket, CancellationToken token)
    {
        try
        {
            // The native session runs on the thread pool; peers paired outbound use the connect
            // mode, and each snapshot is marshalled back to the UI context through Post.
            var result = await Task.Run(() => ReceiverSession.Run([Settings.outbound_peers.Contains(peer) ? "--connect-auto" : "--auto", peer], token, Gate, ticket, value => Post(() =>
            {
                // Snapshots arriving after a pause or a newer start carry an invalid ticket and
                // are ignored.
                if (!Gate.Valid(ticket)) return;
                // ObserveSetupSession compares against the previous Session, so it must run before
                // Session is replaced.
                ObserveSetupSession(value);
                Session = value;
                if (value.LastError.Length > 0) LastError = value.LastError;
                if (value.FileCommandFailed) Message = L10n.T("Nie można rozpocząć transferu. Sprawdź połączenie i wybierz plik do 2 GiB.");
                Status = value.State switch
                {
                    "listening" => L10n.T("Oczekiwanie na połączenie…"),
                    "authenticating" => L10n.T("Uwierzytelnianie…"),
                    "authenticationFailed" => L10n.T("Uwierzytelnienie odrzucone"),
                    "incompatibleVersion" => L10n.T("Niezgodna wersja — zaktualizuj oba urządzenia"),
                    "reconnecting" => L10n.T("Ponowne łączenie…"),
                    "active" => L10n.T("Sterowanie z drugiego komputera"),
                    "sending" => L10n.T("Sterowanie drugim komputerem"),
                    "authenticated" or "selected" => L10n.T("Połączono z drugim komputerem"),
                    _ => L10n.T("Sterowanie nieaktywne"),
                };
                Notify();
            }), AllowClipboard && Settings.clipboard_enabled, Commands, Settings.windows_peers.Contains(peer) ? new(false) : SourceOptions, Account.License.Access.Allows));
            if (result != 0) Message = L10n.T("Nie można połączyć wspólnej przestrzeni. Sprawdź zaporę, zaufanie i czy GCmesh już działa.");
        }
        catch { Message = L10n.T("Sterowanie zatrzymało się. Sprawdź tożsamość i kompletność aplikacji."); }
        finally
        {
            // Unless shutting down or PauseAsync(false) asked to keep the intent, any ending
            // persists paused=true, so the next launch does not auto-start.
            if (!closing && !preserveIntentOnStop) { Settings.paused = true; SaveSettings(); }
            // Clearing sessionTask makes Busy false, which CanStart needs for the pending-resume
            // restart just below.
            sessionTask = null; sessionCancellation?.Dispose(); sessionCancellation = null; Session = null;
            Status = L10n.T("Wspólna przestrzeń wstrzymana"); Notify();
            ResumeWorkspaceIfReady();
        }
    }
    public async Task PauseAsync(bool persistIntent = true)
    {
        ResetSetupChecks();
        // With persistIntent false, the gate keeps the state that PlatformPause's Gate.Suspend
        // gave it, so a later restore can resume.
        if (persistIntent) Gate.Action(ControlGate.Pause);
        preserveIntentOnStop = !persistIntent;
        // Settings.paused is set in memory on both paths but written to disk only when the intent
        // is persisted.
        Settings.paused = true; if (persistIntent) SaveSettings(); sessionCancellation?.Cancel(); Status = L10n.T("Pauza — wejście zwalniane"); Notify();
        // Callers continue only after RunSession's finally block has run, so no session state
        // outlives the pause.
        if (sessionTask is not null) await sessionTask;
    }
    public async Task EmergencyAsync()
    { Gate.Action(3); await PauseAsync(); Message = L10n.T("Sterowanie zatrzymano, wejście zwolniono. Wznów wspólną przestrzeń, aby ponownie zezwolić na sterowanie."); Notify(); }
}
