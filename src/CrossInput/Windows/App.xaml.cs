/*
 * Hosts the WinUI desktop app. At launch it exits for non-interactive or session-0 processes,
 * takes a single-instance lease, loads preferences and installs a dispatcher-backed
 * synchronization context. It then builds the runtime model, main window and tray icon. Startup
 * failures after the runtime exists pause control and show a message in the window instead of
 * ending the process. The `--ui-self-test` switch swaps in a synthetic runtime, logs each phase to
 * a file and sets the exit code from the window's presentation check. Preference changes and
 * quitting are async so the runtime can be paused or shut down first.
 */
using CrossInput.Platform;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;

namespace CrossInput.Windows;
public partial class App : Application
{
    private CrossInput.Platform.WindowsInstanceLease? lease; private readonly Mutex installerMarker = new(false, @"Local\CrossInput.NativeApplication"); private WindowsAppModel? runtime;
    /// <summary>
    /// These defaults stay in effect when loading fails and are also the fixed self-test
    /// preferences.
    /// </summary>
    internal DesktopPreferences Preferences { get; private set; } = new(1, false, true); private TrayHost? tray; private MainWindow? window; private bool quitting;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int MessageBox(nint owner, string text, string title, uint type);
    private bool presentationTest;
    public App()
    {
        // Self-test only: any unhandled XAML exception logs its message, stack and Data entries,
        // marks it handled, sets exit code 1 and exits.
        if (Environment.GetCommandLineArgs().Contains("--ui-self-test")) UnhandledException += (_, e) => { PresentationTestLog("Native XAML exception", e.Message + "\n" + e.Exception?.ToString()); foreach (System.Collections.DictionaryEntry entry in e.Exception!.Data) PresentationTestLog("XAML detail", $"{entry.Key}: {entry.Value}"); e.Handled = true; Environment.ExitCode = 1; Exit(); };
        PresentationTestLog("Application resources", "loading");
        // PresentationTestLog writes nothing outside self-test, so in normal runs this only
        // rethrows.
        try { InitializeComponent(); } catch (Exception e) { PresentationTestLog("Application resource exception", e.ToString()); foreach (System.Collections.DictionaryEntry entry in e.Data) PresentationTestLog("XAML detail", $"{entry.Key}: {entry.Value}"); throw; }
        PresentationTestLog("Application resources", "loaded");
        // This handler is registered in every mode. It keeps the process alive, pauses control
        // with the failure gate and shows a message. runtime and window may still be null this
        // early, hence the null-conditional calls.
        UnhandledException += (_, e) => { runtime?.PlatformPause(ControlGate.Failure); e.Handled = true; window?.ShowFailure(L10n.T("Sterowanie wstrzymane po błędzie interfejsu. Otwórz ustawienia i wznów sesję.")); };
    }
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Non-interactive or session-0 processes exit at once, and self-test reports this as exit
        // code 1. The self-test flag is stored only after this check passes.
        var presentationTest=Environment.GetCommandLineArgs().Contains("--ui-self-test"); if(presentationTest) PresentationTestLog("Launch",$"interactive={Environment.UserInteractive}; session={System.Diagnostics.Process.GetCurrentProcess().SessionId}"); if(!Environment.UserInteractive||System.Diagnostics.Process.GetCurrentProcess().SessionId==0){if(presentationTest)Environment.ExitCode=1;Exit();return;}this.presentationTest=presentationTest;
        // Construction throws when another instance holds the lease. The second instance then
        // shows a message box and exits, or in self-test logs the failure and exits with code 1.
        try { lease = new CrossInput.Platform.WindowsInstanceLease("app"); }
        catch { if(presentationTest){PresentationTestLog("Instance lease","unavailable");Environment.ExitCode=1;Exit();return;}MessageBox(0,L10n.T("QuameLia już działa. Otwórz ustawienia z ikony w zasobniku."),"QuameLia",0x40);Exit();return; }
        // A load failure keeps the default preferences and records a message, which is acted on
        // once the window exists.
        var failure=""; try{Preferences=presentationTest?new DesktopPreferences(1,false,true):DesktopPreferences.Load(DesktopPreferences.FilePath);}catch{failure=L10n.T("Nie można odczytać preferencji Windows. Plik zachowano; sterowanie jest wstrzymane.");}
        // This must run before WindowsAppModel is created, because the model receives
        // SynchronizationContext.Current and posts its work through the UI dispatcher queue.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
        try { runtime = new WindowsAppModel(System.Threading.SynchronizationContext.Current!,presentationTest); runtime.AllowClipboard=!presentationTest; runtime.SourceOptions=new(Preferences.Natural); window = new MainWindow(this, runtime); }
        catch(Exception ex) { if(presentationTest){PresentationTestLog("Window initialization",ex.ToString());foreach(System.Collections.DictionaryEntry entry in ex.Data)PresentationTestLog("XAML detail",$"{entry.Key}: {entry.Value}");Environment.ExitCode=1;_=QuitAsync();return;} Environment.ExitCode=1; MessageBox(0,L10n.T("Nie można uruchomić aplikacji. Sprawdź kompletność katalogu QuameLia. Tożsamości i zaufania nie zresetowano."),"QuameLia",0x10); _=QuitAsync(); return; }
        // Self-test shows settings and queues the presentation check on the window's dispatcher.
        // It maps PASS/FAIL to exit code 0/1, then quits. No tray is ever created in this mode.
        if(presentationTest){PresentationTestLog("Window initialized","synthetic runtime only");window.ShowSettings();window.DispatcherQueue.TryEnqueue(async()=>{var ok=await window.VerifyPresentationAsync();PresentationTestLog("Presentation result",ok?"PASS":"FAIL");Environment.ExitCode=ok?0:1;await QuitAsync();});return;}
        // If the tray cannot be created, tray stays null. That disables CanHide and forces the
        // window to be shown below.
        try { tray = new TrayHost(window.ShowSettings, ToggleRuntime, () => _ = QuitAsync(), () => runtime.PlatformPause(4),()=>runtime.Busy,(r,restored)=>{if(restored)runtime.PlatformResume(r);else runtime.PlatformPause(r);}); } catch { runtime.PlatformPause(ControlGate.Failure); failure=L10n.T("Ikona zasobnika jest niedostępna. Pozostaw ustawienia otwarte i sprawdź powłokę Windows."); }
        if(failure.Length>0) runtime.PlatformPause(ControlGate.Failure);
        if(failure.Length>0) window.ShowFailure(failure);
        // The window starts hidden only when background start was requested, setup is not pending,
        // the tray exists and nothing failed. Otherwise it is shown, so the app is always
        // reachable.
        bool background=Environment.GetCommandLineArgs().Contains("--background")||Preferences.StartMinimized; if(runtime.SetupVisible||!background||tray is null||failure.Length>0)window.ShowSettings(); else window.HideSettings();
    }
    internal static void PresentationTestLog(string phase,string detail)
    {
        if(!Environment.GetCommandLineArgs().Contains("--ui-self-test"))return;
        // Logging needs both the self-test switch and this variable. File errors are swallowed so
        // logging can never break a test run.
        var directory=Environment.GetEnvironmentVariable("CROSSINPUT_UI_TEST_OUTPUT"); if(directory is null)return;
        try{System.IO.Directory.CreateDirectory(directory);System.IO.File.AppendAllText(System.IO.Path.Combine(directory,"presentation-test.txt"),phase+": "+detail+Environment.NewLine);}catch{}
    }
    internal async Task UpdatePreferencesAsync(DesktopPreferences next)
    {
        // Busy is captured before pausing, so only a session that was already running gets
        // restarted.
        bool wasBusy = runtime?.Busy ?? false;
        if (runtime is not null) await runtime.PauseAsync(true);
        try {
            // The file is saved first. Preferences and SourceOptions change only if saving
            // succeeds, and on failure the runtime stays paused.
            next.Save(DesktopPreferences.FilePath); Preferences = next; runtime!.SourceOptions = new(next.Natural);
            if (wasBusy) runtime.Start();
        }
        catch { window?.ShowFailure(L10n.T("Nie można zapisać preferencji. Sterowanie pozostaje wstrzymane.")); }
    }
    private void ToggleRuntime() { if(runtime?.Busy==true)runtime.PauseAsync(true);else runtime?.Start(); }
    /// <summary>
    /// Hiding is allowed only when a tray icon can bring the window back (or in self-test), and
    /// never while quitting.
    /// </summary>
    internal bool CanHide => (tray is not null || presentationTest)&&!quitting;
    internal async Task QuitAsync()
    {
        // A re-entrancy guard: repeated quit requests from the tray, window or test return
        // immediately.
        if (quitting) return;
        quitting = true;
        try
        {
            if (runtime is not null) await runtime.ShutdownAsync();
        }
        finally
        {
            // This runs in finally, so window updates stop, the tray and instance lease are
            // released, and Exit is called even if runtime shutdown throws.
            window?.StopUpdates(); tray?.Dispose(); tray=null; lease?.Dispose(); lease=null;
            Exit();
        }
    }
}
