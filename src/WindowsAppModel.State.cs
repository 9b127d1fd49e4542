/*
 * Holds the model's shared state and the setup wizard logic. The wizard step, and whether it may
 * advance, come from native functions fed a bit mask of facts built from readiness, peer trust,
 * connection phase, session layout and manual checks. SetupNext and SetupBack persist the step and
 * roll it back when saving fails. Manual checks are cleared when the session's desk layout changes
 * or the connection drops, and on pause or wizard reopening. Post runs work on the UI context only
 * while the model is not closing.
 */
using System.Text.Json;
using CrossInput.Platform;

internal sealed partial class WindowsAppModel
{
    internal AccountModel Account { get; }
    private readonly SynchronizationContext ui;
    /// <summary>
    /// Native discovery handle; zero means not yet created or already freed, and it is written
    /// under browserLock.
    /// </summary>
    private IntPtr browser;
    private WindowsNetworkMonitor? network;
    private WindowsVault? vault;
    // Serializes access (and final ownership) of the native browser handle between the
    // UI thread's snapshot poll and shutdown, which may run off it.
    private readonly object browserLock = new();
    private CancellationTokenSource? sessionCancellation;
    private Task? sessionTask;
    private Task? initializationTask;
    private WindowsPairOperation? pairOperation;
    private Task? pairingTask;
    /// <summary>
    /// Last discovery epoch seen by RefreshAsync; zero means none has been recorded yet.
    /// </summary>
    private ulong browserEpoch;
    private bool refreshing;
    /// <summary>
    /// closing is set by ShutdownAsync and checked after awaits; pairCancelRequested marks a cancel
    /// of the current pairing.
    /// </summary>
    private bool closing, pairCancelRequested;
    /// <summary>
    /// When true, a session's end does not persist paused=true, keeping the saved auto-connect
    /// intent.
    /// </summary>
    private bool preserveIntentOnStop;
    private readonly string settingsPath;
    private readonly Func<NativeSettings, bool>? persistForTest;
    public WindowsSourceOptions SourceOptions { get; set; }
    public bool Ready { get; private set; }
    public bool SetupVisible { get; private set; }
    public bool SetupPointerChecked { get; private set; }
    public bool SetupKeyboardChecked { get; private set; }
    public bool SetupClipboardChecked { get; private set; }
    public bool SetupLayoutEditing { get; set; }
    /// <summary>
    /// Bits: 1 ready with gate available, 2 selected peer active, 4 connected and not paused, 8
    /// two-way desk known and not being edited, 16 manual checks done. Ready, trusted and connected
    /// gives 1|2|4 = 7.
    /// </summary>
    public byte SetupFacts
    {
        get
        {
            var value = (byte)(Ready && Gate.Available ? 1 : 0);
            if (Peers.Any(p => p.device_id == Settings.selected_peer && p.IsActive)) value |= 2;
            if (ConnectionPhase == "connected" && !Settings.paused) value |= 4;
            if (Session?.Desk is not null && Session.Bidirectional && !SetupLayoutEditing) value |= 8;
            // The clipboard check is required only while clipboard sharing is enabled.
            if (SetupPointerChecked && SetupKeyboardChecked && (!Settings.clipboard_enabled || SetupClipboardChecked)) value |= 16;
            return value;
        }
    }
    /// <summary>
    /// The saved step goes through native code together with the facts, and SetupBack and SetupNext
    /// step from that result, not from Settings.setup_step.
    /// </summary>
    public byte SetupStep => AppNative.ci_app_setup_step(Settings.setup_step, SetupFacts);
    public bool SetupCanAdvance => AppNative.ci_app_setup_can_advance(SetupStep, SetupFacts);
    private void ResetSetupChecks() { SetupPointerChecked = false; SetupKeyboardChecked = false; SetupClipboardChecked = false; }
    public void SetSetupChecks(bool? pointer = null, bool? keyboard = null, bool? clipboard = null)
    {
        if (pointer is { } p) SetupPointerChecked = p;
        if (keyboard is { } k) SetupKeyboardChecked = k;
        if (clipboard is { } c) SetupClipboardChecked = c;
        Notify();
    }
    public async Task OpenSetupAsync()
    {
        // A persisted pause comes first, so no session runs while the wizard is shown.
        await PauseAsync();
        if (PairingBusy) CancelPair();
        ResetSetupChecks(); SetupLayoutEditing = false; SetupVisible = true;
        Notify();
    }
    public async Task DeferSetupAsync()
    {
        await PauseAsync();
        if (PairingBusy) CancelPair();
        // The wizard hides only if saving succeeds; while setup_completed stays false the
        // constructor reopens it at the next launch.
        if (SaveSettings()) SetupVisible = false;
        Notify();
    }
    /// <summary>
    /// Going back from step 0 stays at 0.
    /// </summary>
    public void SetupBack() => SaveSetupStep(SetupStep > 0 ? (byte)(SetupStep - 1) : (byte)0);
    public void SetupNext()
    {
        if (!SetupCanAdvance) return;
        // Steps below 4 only advance; at step 4 the wizard completes, and setup_completed is
        // rolled back if saving fails.
        if (SetupStep < 4) { SaveSetupStep((byte)(SetupStep + 1)); return; }
        var previous = Settings.setup_completed; Settings.setup_completed = true;
        if (SaveSettings()) { SetupVisible = false; ResetSetupChecks(); Message = L10n.T("Konfiguracja zakończona. Kreator możesz otworzyć ponownie w Uruchamianiu."); }
        else { Settings.setup_completed = previous; ResetSetupChecks(); }
        Notify();
    }
    private void SaveSetupStep(byte step)
    {
        var previous = Settings.setup_step; Settings.setup_step = step;
        if (!SaveSettings()) Settings.setup_step = previous;
        Notify();
    }
    private void ObserveSetupSession(ReceiverSnapshot? value)
    {
        // Checks are tracked only while the wizard is open or some check is still set.
        if (!SetupVisible && !SetupPointerChecked && !SetupKeyboardChecked && !SetupClipboardChecked) return;
        // Desks are compared by their JSON form; a null snapshot, a changed desk, or a listening,
        // reconnecting or authenticationFailed state clears the checks.
        var changed = JsonSerializer.Serialize(Session?.Desk) != JsonSerializer.Serialize(value?.Desk) || value is null;
        if (!changed && value is not null) changed = value.State is "listening" or "reconnecting" or "authenticationFailed";
        if (changed) ResetSetupChecks();
    }
    public bool Preview { get; }
    public bool Busy => sessionTask is not null;
    public bool PairingBusy => pairingTask is not null;
    public ReceiverSnapshot? Session { get; private set; }
    /// <summary>
    /// Pairing overrides any session state; with no session, Ready with no trusted peers reads as
    /// discovering, otherwise offline.
    /// </summary>
    public string ConnectionPhase => PairingBusy ? "pairing" : Session?.State switch
    {
        "authenticating" => "authenticating",
        "authenticationFailed" => "authenticationFailed",
        "incompatibleVersion" => "incompatibleVersion",
        "authenticated" or "selected" or "active" or "sending" => "connected",
        "listening" => "connecting",
        "reconnecting" => "reconnecting",
        _ => Ready && Peers.Length == 0 ? "discovering" : "offline",
    };
    public bool CanStart => Account.License.Access.Allows(1) && Gate.Available && !closing && Ready && !Busy && !PairingBusy &&
                            Peers.Any(p => p.device_id == Settings.selected_peer && p.IsActive);
    public bool AllowClipboard { get; set; } = true;
    public RuntimeCommands Commands { get; } = new();
    public readonly AppRunGate Gate = new();
    public NativeSettings Settings { get; private set; } = new();
    public string PublicID { get; private set; } = "";
    public string Status { get; private set; } = L10n.T("Przygotowywanie…");
    public string Message { get; private set; } = "";
    public string LastError { get; private set; } = "";
    public PairViewState Pairing { get; private set; } = new("", "", "");
    public PeerRow[] Peers { get; private set; } = [];
    public NearbyDevice[] Nearby { get; private set; } = [];
    public IReadOnlyList<DisplayInfo> Displays { get; private set; } = [];
    public event Action? Changed;
    /// <summary>
    /// Work posted after closing is dropped, so late native callbacks do not touch a model that is
    /// shutting down.
    /// </summary>
    private void Post(Action action) => ui.Post(_ => { if (!closing) action(); }, null);
    private void Notify() => Changed?.Invoke();
}
