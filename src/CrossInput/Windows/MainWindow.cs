/*
 * Runs the settings window: it builds one page of controls at a time from the model's state and
 * keeps them current as that state changes. Render clears the content panel and rebuilds the
 * selected page, or the setup wizard when the model asks for it. It registers updatable labels in
 * a keyed dictionary, so Update can rewrite their text without rebuilding. Update runs on every
 * model Changed event and after the one-second timer refreshes the model. It calls Render again
 * only when a snapshot of the state behind the current page (devices, setup step or account)
 * differs from the last one drawn. In preview mode, a self-check walks every page, theme, wizard
 * step and pause/resume transition of the control gate, and can save screenshots.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using CrossInput.Platform;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using WinRT.Interop;
namespace CrossInput.Windows;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Application object that decides whether closing hides or quits, and holds the preferences
    /// for mapping and start-up.
    /// </summary>
    readonly App owner;
    /// <summary>
    /// Source of all displayed state; its Changed event drives Update until StopUpdates
    /// unsubscribes.
    /// </summary>
    readonly WindowsAppModel model;
    /// <summary>
    /// One-second timer whose ticks ask the model to refresh, which in turn leads to Update through
    /// the Changed event.
    /// </summary>
    readonly DispatcherQueueTimer timer;
    readonly AppWindow appWindow;
    /// <summary>
    /// Native window handle, read once in the constructor and used to post messages to this window
    /// in the presentation check.
    /// </summary>
    readonly nint handle;
    /// <summary>
    /// Labels created by Value during the current Render, keyed by name; Render clears it, and Put
    /// ignores keys that the page on screen did not register.
    /// </summary>
    readonly Dictionary<string, TextBlock> values = [];
    /// <summary>
    /// Display layout editor; it exists only on the displays page and setup step 3, and is told to
    /// end editing before every rebuild and when updates stop.
    /// </summary>
    DisplayEditor? editor;
    /// <summary>
    /// Tag of the selected navigation item; it must be one of the headings keys, or Render's lookup
    /// throws.
    /// </summary>
    string page = "overview";
    /// <summary>
    /// JSON snapshot of everything the devices page reads, used to rebuild that page only when
    /// something visible changed.
    /// </summary>
    string devicesSignature = "";
    /// <summary>
    /// Keeps Navigate from rendering until the constructor has finished setting up fields and
    /// handlers.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Start/stop button on the overview page, relabelled and enabled by Update; it is null on
    /// other pages.
    /// </summary>
    Button? controlButton;
    /// <summary>
    /// File-transfer card and its controls, recreated by every Render; UpdateFileCard does nothing
    /// while any of them is null.
    /// </summary>
    Border? fileCard;
    Button? fileSend, fileAccept, fileCancel;
    TextBlock? fileStatusText, fileDropHint;
    ProgressBar? fileProgress;
    /// <summary>
    /// Wizard buttons whose enabled state and caption Update adjusts without a rebuild.
    /// </summary>
    Button? setupNextButton, setupConnectButton;
    /// <summary>
    /// Whether the last Render drew the wizard; Update compares it with the model so a change in
    /// either direction triggers a rebuild.
    /// </summary>
    bool showingSetup;
    /// <summary>
    /// JSON snapshot of the wizard state last drawn.
    /// </summary>
    string setupSignature = "";
    /// <summary>
    /// License buttons whose enabled state Update recomputes from account and license state.
    /// </summary>
    readonly List<Button> licenseActions = [];
    /// <summary>
    /// Account/license snapshot taken at the last Render, compared in Update to rebuild the account
    /// page when it changes.
    /// </summary>
    string accountSignature = "";
    Button? browserLogin, accountLogout;
    /// <summary>
    /// Win32 message post to a window handle, used only by the presentation check to send a message
    /// to this window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool PostMessage(nint h, uint message, UIntPtr w, nint l);
    /// <summary>
    /// Localises the XAML labels, sizes the window, hooks closing and refresh, then selects the
    /// first page; Render and Update are called explicitly so the page is drawn even if selecting
    /// the item does not raise a selection change.
    /// </summary>
    internal MainWindow(App owner, WindowsAppModel model)
    {
        this.owner = owner;
        this.model = model;
        InitializeComponent();
        Title = "QuameLia";
        // Each navigation item holds a StackPanel whose first TextBlock is its caption; the
        // translated caption also becomes the accessible name read by screen readers.
        foreach (ListBoxItem item in Navigation.Items.OfType<ListBoxItem>())
            if (item.Content is StackPanel sp && sp.Children.OfType<TextBlock>().FirstOrDefault() is { } txt)
            {
                txt.Text = L10n.T(txt.Text);
                AutomationProperties.SetName(item, txt.Text);
            }
        // Translates the other labels on the local device card; LocalDeviceName is skipped because
        // it shows the machine name.
        if (LocalDeviceName.Parent is StackPanel card)
            foreach (var label in card.Children.OfType<TextBlock>().Where(label => label != LocalDeviceName))
                label.Text = L10n.T(label.Text);
        PreviewNotice.Title = L10n.T(PreviewNotice.Title);
        PairDevice.Content = L10n.T("Sparuj urządzenie");
        // The AppWindow is looked up through the native handle's window id; it is used for sizing,
        // the icon, hiding and showing.
        handle = WindowNative.GetWindowHandle(this);appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle));
        appWindow.Resize(new(1180, 820));
        var icon = Path.Combine(AppContext.BaseDirectory, "CrossInput.ico");
        // The icon is optional; when the file is absent beside the executable, the window keeps
        // the default icon.
        if (File.Exists(icon)) appWindow.SetIcon(icon);
        // Closing is cancelled in both branches, so this handler never lets the window be
        // destroyed: it is either hidden, or the owner's quit is started without awaiting it.
        appWindow.Closing += (sender, e) =>
        {
            if (owner.CanHide)
            {
                e.Cancel = true;
                HideSettings();
            }
            else
            {
                e.Cancel = true;
                _ = owner.QuitAsync();
            }
        };
        // Subscribing before the timer starts means the first refresh already updates the window.
        model.Changed += Update;
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += async (_, _) => await model.RefreshAsync();
        timer.Start();
        LocalDeviceName.Text = Environment.MachineName;
        PreviewNotice.IsOpen = model.Preview;
        // Set before selecting the first item so that Navigate is allowed to render.
        initialized = true;
        Navigation.SelectedItem = Navigation.Items[0];
        Render(); Update();
    }
    /// <summary>
    /// Preview-only self-check that returns true only if every step matches; any mismatch returns
    /// false, and any exception is logged and returns false.
    /// </summary>
    internal async Task<bool> VerifyPresentationAsync()
    {
        try
        {
            // Runs only in preview mode with no session or pairing in progress and exactly seven
            // navigation items, one per headings entry.
            if (!model.Preview || model.Busy || model.PairingBusy || Navigation.Items.Count != 7) return false;
            await VerifyVisualsAsync();
            // Every page must produce content and a title within 80 ms of being selected.
            foreach (var item in Navigation.Items) { Navigation.SelectedItem = item; await Task.Delay(80); if (PageContent.Children.Count == 0 || PageTitle.Text.Length == 0) return false; }
            // A pause token from the gate; the following steps check when it stays valid and when
            // it is invalidated.
            ulong token = model.Gate.Action(ControlGate.Pause);
            // Posts a message to this window's own handle; after 80 ms the window must no longer
            // be visible, which the Closing handler produces by hiding it.
            if (!PostMessage(handle, 16, UIntPtr.Zero, nint.Zero)) return false;
            await Task.Delay(80);
            if (appWindow.IsVisible) return false;
            // Showing the window again must not invalidate the pause token or start any session or
            // pairing.
            ShowSettings();
            if (!appWindow.IsVisible || !model.Gate.Valid(token) || model.Busy || model.PairingBusy) return false;
            // With the paused setting cleared, pausing for both the default reason and
            // PlatformControl must invalidate the token and leave nothing startable.
            model.Settings.paused = false;
            model.PlatformPause();
            model.PlatformPause(ControlGate.PlatformControl);
            await Task.Delay(80);
            if (model.Gate.Valid(token) || model.CanStart) return false;
            // Resuming only the default reason must not leave a resume pending, because
            // PlatformControl still holds the pause.
            model.PlatformResume();
            await Task.Delay(80);
            if (model.Gate.ResumePending) return false;
            // Releasing PlatformControl as well must leave a resume pending, keep the paused
            // setting on and start nothing.
            model.PlatformResume(ControlGate.PlatformControl);
            await Task.Delay(80);
            if (!model.Gate.ResumePending || !model.Settings.paused || model.Busy) return false;
            // After an explicit pause, a default platform resume must clear the pending resume.
            await model.PauseAsync(true);
            model.PlatformResume();
            await Task.Delay(80);
            if (model.Gate.ResumePending) return false;
            // Puts a preview pairing in the compare stage with a known code; the diagnostics text
            // must not contain that code.
            model.SetPreviewPairing(new("compare", new('A', 64), "123456"));
            Navigation.SelectedItem = Navigation.Items[1];
            await Task.Delay(80);
            if (model.Diagnostics().Contains("123456")) return false;
            return PageContent.Children.Count > 0;
        }
        catch (Exception error) { App.PresentationTestLog("Presentation exception", error.ToString()); return false; }
    }
    /// <summary>
    /// Activate brings the window forward before the AppWindow is made visible.
    /// </summary>
    internal void ShowSettings()
    {
        Activate();
        appWindow.Show();
    }
    internal void HideSettings() => appWindow.Hide();
    /// <summary>
    /// Ends any layout editing, stops the refresh timer and unsubscribes from the model; after this
    /// the window no longer follows model changes.
    /// </summary>
    internal void StopUpdates()
    {
        editor?.EndEditing();
        timer.Stop();
        model.Changed -= Update;
    }
    /// <summary>
    /// Error notices replace any earlier notice in the same InfoBar; the message goes through
    /// L10n.T here.
    /// </summary>
    internal void ShowFailure(string message) { Notice.Severity = InfoBarSeverity.Error; Notice.Message = L10n.T(message); Notice.IsOpen = true; }
    /// <summary>
    /// Ignores selection events before initialisation and when nothing is selected; an item without
    /// a string Tag falls back to the overview page.
    /// </summary>
    void Navigate(object sender, SelectionChangedEventArgs args)
    {
        if (!initialized || Navigation.SelectedItem is not ListBoxItem item) return;
        page = item.Tag as string ?? "overview";
        Render(); Update();
    }
    /// <summary>
    /// Jumps to the second navigation item, the devices page, and opens pairing only when the model
    /// is ready, idle and not in preview.
    /// </summary>
    void OpenPairing(object sender, RoutedEventArgs args)
    {
        Navigation.SelectedItem = Navigation.Items[1];
        if (model.Ready && !model.PairingBusy && !model.Preview) model.BeginPair();
    }

    /// <summary>
    /// A property, not a field, so each access builds a new dictionary and translates the texts in
    /// the current language; its keys must match the navigation Tags.
    /// </summary>
    static Dictionary<string, (string Title, string Subtitle)> headings => new()
    {
        ["overview"] = (L10n.T("Połączone miejsce pracy"), L10n.T("Wiele komputerów. Jedna klawiatura.")),
        ["devices"] = (L10n.T("Urządzenia"), L10n.T("Sparowane komputery i urządzenia dostępne w sieci lokalnej.")),
        ["displays"] = (L10n.T("Ekrany"), L10n.T("Ustaw ekrany tak, jak stoją na Twoim biurku. Wspólne krawędzie wyznaczają przejścia.")),
        ["input"] = (L10n.T("Klawiatura i wskaźnik"), L10n.T("Dopasuj skróty i przewijanie w obu kierunkach.")),
        ["startup"] = (L10n.T("Uruchamianie"), L10n.T("Przygotuj połączenie po uruchomieniu aplikacji.")),
        ["account"] = (L10n.T("Konto i licencja"), L10n.T("Zarządzaj kontem, subskrypcją i aktywacją tego komputera.")),
        ["security"] = (L10n.T("Bezpieczeństwo"), L10n.T("Dostęp wymaga parowania oraz uwierzytelnienia obu urządzeń."))
    };

    /// <summary>
    /// Creates a label showing a dash until Update fills it, and registers it under the key; a
    /// second label with the same key replaces the first in the dictionary.
    /// </summary>
    TextBlock Value(string key, double size = 13, bool secondary = false)
    { var t = WorkspaceVisuals.Text("—", size, secondary); values[key] = t; return t; }
    /// <summary>
    /// Wraps an async action in a button that is disabled while it runs. A failure pauses control
    /// with the Failure reason and shows an error. Afterwards the button returns to its initial
    /// enabled value and Update runs, so tracked buttons get their computed state back.
    /// </summary>
    Button Action(string title, Func<Task> action, bool enabled = true, bool primary = false)
    {
        var b = new Button { Content = title, IsEnabled = enabled, FontSize = 12 };
        if (primary) b.Style = WorkspaceVisuals.Style("WorkspacePrimaryButton");
        b.Click += async (_, _) => { b.IsEnabled = false; try { await action(); } catch { model.PlatformPause(ControlGate.Failure); ShowFailure(L10n.T("Operacja nie powiodła się. Sterowanie wstrzymane; tożsamość i zaufanie zachowano.")); } finally { b.IsEnabled = enabled; Update(); } };
        return b;
    }
    /// <summary>
    /// Selects a page by position; callers use 1 for devices and 2 for displays, so the navigation
    /// item order must stay in step with them.
    /// </summary>
    void GoTo(int index) => Navigation.SelectedItem = Navigation.Items[index];
    /// <summary>
    /// Rebuilds the content panel from scratch. Every reference to a control from the previous page
    /// is dropped first so Update cannot touch detached controls. While the wizard shows,
    /// navigation is disabled and the normal pages are not drawn.
    /// </summary>
    void Render()
    {
        editor?.EndEditing();
        PageContent.Children.Clear(); values.Clear(); editor = null; controlButton = null; setupNextButton = setupConnectButton = null; browserLogin = accountLogout = null; licenseActions.Clear();
        // Taken before building the account page so that Update does not immediately see a change
        // and rebuild again.
        accountSignature = AccountSignature();
        fileCard = null;
        showingSetup = model.SetupVisible; Navigation.IsEnabled = !showingSetup;
        if (showingSetup) { SetupWizard(); return; }
        // Throws if page is not a headings key, for example a navigation item with an unknown Tag.
        var h = headings[page];
        PageTitle.Text = h.Title; PageSubtitle.Text = h.Subtitle;
        PairDevice.Visibility = page == "devices" ? Visibility.Visible : Visibility.Collapsed;
        switch (page)
        {
            case "overview": Overview(); break;
            case "devices": Devices(); break;
            // The editor reports its errors through ShowFailure; Update calls Refresh on it on
            // every pass.
            case "displays":
                editor = new(model, ShowFailure);
                PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Układ biurka"), editor));
                PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Przechodzenie między ekranami"), WorkspaceVisuals.Text(L10n.T("Wspólna krawędź łączy komputery. Układ przedstawia rozmiary logiczne i uwzględnia różne rozdzielczości oraz skalowanie."), secondary: true), WorkspaceVisuals.Text(L10n.T("Zmiany można zapisać, gdy sterowanie jest lokalne na obu komputerach i żaden klawisz ani przycisk nie jest przytrzymany."), secondary: true)));
                break;
            case "input": InputPreferences(); break;
            case "startup": StartupPreferences(); break;
            case "account": AccountPanel(); LicensePanel(); break;
            case "security": Security(); break;
        }
        // Every page carries the file card; UpdateFileCard shows it where it belongs.
        PageContent.Children.Add(BuildFileCard());
    }
    /// <summary>
    /// Builds the file-transfer card with picker and drag-and-drop entry points; both submit
    /// through SubmitFile, and the card's visibility and buttons are set by UpdateFileCard.
    /// </summary>
    Border BuildFileCard()
    {
        fileStatusText = WorkspaceVisuals.Text("", secondary: true);
        fileDropHint = WorkspaceVisuals.Text(L10n.T("Możesz też przeciągnąć jeden plik tutaj."), secondary: true);
        fileProgress = new() { Maximum = 100 };
        fileSend = new() { Content = L10n.T("Wyślij plik…") };
        fileAccept = new() { Content = L10n.T("Odbierz plik") };
        fileCancel = new();
        fileSend.Click += async (_, _) =>
        {
            // Sending needs a file connection id and a transfer state that allows sending;
            // otherwise the click does nothing.
            if (model.Session?.FileConnection is not { } connection || model.Session.Files?.CanSend != true) return;
            // The button stays disabled while the picker is open; UpdateFileCard in finally
            // recomputes its state, including after a cancelled pick.
            fileSend.IsEnabled = false;
            try
            {
                var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
                // A desktop WinUI app must attach the picker to its owner window handle before
                // showing it.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                // The "*" filter lets the user pick a file of any type.
                picker.FileTypeFilter.Add("*");
                var file = await picker.PickSingleFileAsync();
                // A cancelled picker returns null and nothing is sent; otherwise a send command
                // carries the chosen path and no transfer id.
                if (file is not null) SubmitFile(connection, new(file.Path, null));
            }
            catch { ShowFileError(); }
            finally { UpdateFileCard(); }
        };
        fileAccept.Click += (_, _) => DecideFile(true);
        fileCancel.Click += (_, _) => DecideFile(false);
        fileCard = WorkspaceVisuals.Card(L10n.T("Przesyłanie plików"), fileStatusText, fileProgress,
            WorkspaceVisuals.Row(fileSend, fileAccept, fileCancel), fileDropHint);
        fileCard.AllowDrop = true;
        // Offers a copy only when sending is allowed and the drag carries storage items; otherwise
        // the drop is refused. The event is marked handled either way.
        fileCard.DragOver += (_, args) =>
        {
            args.AcceptedOperation = model.Session?.Files?.CanSend == true &&
                args.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
                    ? global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
                    : global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            args.Handled = true;
        };
        // The state is checked again on drop because the session or transfer may have changed
        // since the drag began.
        fileCard.Drop += async (_, args) =>
        {
            args.Handled = true;
            if (model.Session?.FileConnection is not { } connection || model.Session.Files?.CanSend != true ||
                !args.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
                return;
            // The deferral keeps the drag data available across the awaited read and is always
            // completed in finally.
            var deferral = args.GetDeferral();
            try
            {
                var items = await args.DataView.GetStorageItemsAsync();
                // Exactly one file is accepted; several items, or a single folder, show the file
                // error.
                if (items.Count == 1 && items[0] is global::Windows.Storage.StorageFile file) SubmitFile(connection, new(file.Path, null));
                else ShowFileError();
            }
            catch { ShowFileError(); }
            finally { deferral.Complete(); }
        };
        // Sets the initial visibility and enabled state before the card is added to the page.
        UpdateFileCard();
        return fileCard;
    }
    /// <summary>
    /// Answers an incoming offer with accept or reject; during a transfer only a cancel, that is a
    /// false decision, is sent. In any other phase nothing happens.
    /// </summary>
    void DecideFile(bool accept)
    {
        if (model.Session?.FileConnection is not { } connection || model.Session.Files is not { } files) return;
        if (files.phase == "incoming" || (!accept && files.Transferring))
            SubmitFile(connection, new(null, files.id, accept));
    }
    /// <summary>
    /// In preview mode every submission shows the error without reaching the model; otherwise an
    /// error shows when the model refuses the command.
    /// </summary>
    void SubmitFile(Guid connection, FileCommand command)
    {
        if (model.Preview || !model.Commands.Files.Submit(connection, command)) ShowFileError();
    }
    void ShowFileError() => ShowFailure(L10n.T("Nie można rozpocząć transferu. Sprawdź połączenie i wybierz plik do 2 GiB."));
    /// <summary>
    /// Recomputes the file card from the session's transfer state. The card shows on the overview
    /// and devices pages, and on any page while an offer is waiting or a transfer runs, so those
    /// are never hidden by navigation.
    /// </summary>
    void UpdateFileCard()
    {
        if (fileCard is null || fileSend is null || fileAccept is null || fileCancel is null ||
            fileStatusText is null || fileProgress is null || fileDropHint is null) return;
        var files = model.Session?.Files;
        var incoming = files?.phase == "incoming";
        var transferring = files?.Transferring == true;
        var canSend = !model.Preview && files?.CanSend == true;
        fileCard.Visibility = page is "overview" or "devices" || incoming || transferring
            ? Visibility.Visible : Visibility.Collapsed;
        fileSend.IsEnabled = canSend;
        fileDropHint.Visibility = canSend ? Visibility.Visible : Visibility.Collapsed;
        fileAccept.Visibility = incoming ? Visibility.Visible : Visibility.Collapsed;
        fileCancel.Visibility = incoming || transferring ? Visibility.Visible : Visibility.Collapsed;
        // The same button reads as reject for an incoming offer and as cancel during a transfer,
        // matching what DecideFile sends.
        fileCancel.Content = L10n.T(incoming ? "Odrzuć plik" : "Anuluj");
        fileProgress.Visibility = transferring ? Visibility.Visible : Visibility.Collapsed;
        // Indeterminate until the first byte moves, so a running transfer with zero progress does
        // not look stalled at 0%.
        fileProgress.IsIndeterminate = transferring && files?.moved == 0;
        // Percent of bytes moved, capped at 100, and 0 when the total is unknown or zero to avoid
        // dividing by it; for example 512 of 2048 bytes gives 25.
        fileProgress.Value = files is { total: > 0 } ? Math.Min(100d, 100d * files.moved / files.total) : 0;
        // Without transfer state the card asks the user to connect. Otherwise it shows the
        // transfer label, the file name and size when a name is known, and a note on the download
        // folder for an incoming offer.
        fileStatusText.Text = files is null ? L10n.T("Połącz dwa urządzenia z obsługą przesyłania plików.") :
            files.Label + (files.name.Length == 0 ? "" : $"\n{files.name} · {files.total:N0} B") +
            (incoming ? "\n" + L10n.T("Plik od połączonego urządzenia trafi do Pobrane/QuameLia.") : "");
    }
    /// <summary>
    /// Builds a tile for this computer or the peer. The local name is fixed text, while the peer's
    /// name, the display lines and the control line are registered labels that Update fills.
    /// </summary>
    Border DeviceTile(bool local)
    {
        var stack = WorkspaceVisuals.Column(12); stack.Children.Add(WorkspaceVisuals.Row(WorkspaceVisuals.Icon(local ? "\uE7F8" : "\uE7F4", 26), WorkspaceVisuals.Text(local ? L10n.T("Windows · To urządzenie") : L10n.T("Sparowany komputer"), 10, true)));
        stack.Children.Add(local ? WorkspaceVisuals.Text(Environment.MachineName, 15, false, true) : Value("peerName", 15)); stack.Children.Add(Value(local ? "localDisplay" : "peerDisplay", 11, true));
        stack.Children.Add(new Border { Style = WorkspaceVisuals.Style("WorkspaceInsetCard"), Padding = new(9, 5, 9, 5), CornerRadius = new(20), HorizontalAlignment = HorizontalAlignment.Left, Child = Value(local ? "localControl" : "peerControl", 11) });
        return new() { Style = WorkspaceVisuals.Style(local ? "WorkspaceAccentTile" : "WorkspacePeerTile"), Child = stack };
    }
    /// <summary>
    /// Builds the connection status row, with a pill and a start/stop button, above the two device
    /// tiles joined by an arrow, followed by quick actions.
    /// </summary>
    void Overview()
    {
        var status = new Grid { ColumnSpacing = 16 };
        status.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        status.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var pill = Value("connection", 11, false); pill.FontWeight = FontWeights.SemiBold;
        status.Children.Add(new Border { Style = WorkspaceVisuals.Style("WorkspaceStatusPill"), Child = pill, HorizontalAlignment = HorizontalAlignment.Left });
        // The same button stops a running session or starts one; Update changes its caption and
        // enables it only while busy or startable.
        controlButton = Action(L10n.T("Wznów połączenie"), async () => { if (model.Busy) await model.PauseAsync(true); else model.Start(); }, primary: true);
        Grid.SetColumn(controlButton, 1); status.Children.Add(controlButton);
        var flow = new Grid { ColumnSpacing = 10 };
        flow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        flow.ColumnDefinitions.Add(new() { Width = new(32) });
        flow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var local = DeviceTile(true);
        var arrow = WorkspaceVisuals.Icon("\uE8AB", 20); Grid.SetColumn(arrow, 1);
        var peer = DeviceTile(false); Grid.SetColumn(peer, 2);
        flow.Children.Add(local); flow.Children.Add(arrow); flow.Children.Add(peer);
        PageContent.Children.Add(WorkspaceVisuals.Card("", status, flow));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Szybkie działania"),
            WorkspaceVisuals.Text(L10n.T("Ustaw biurko lub odzyskaj lokalne sterowanie."), secondary: true),
            WorkspaceVisuals.Row(Action(L10n.T("Rozmieść ekrany"), () => { GoTo(2); return Task.CompletedTask; }),
                Action(L10n.T("Awaryjny powrót"), () => model.EmergencyAsync(), !model.Preview)),
            WorkspaceVisuals.Text(L10n.T("Awaryjny powrót: Esc × 3"), 11, true)));
    }
    /// <summary>
    /// Keyboard mapping and clipboard settings. When the selected peer is listed among the Windows
    /// peers, mapping is forced to Raw Physical (index 1) and the selector is disabled.
    /// </summary>
    void InputPreferences()
    {
        bool bothWindows = model.Settings.windows_peers.Contains(model.Settings.selected_peer ?? "");
        var mapping = new ComboBox { ItemsSource = new[] { "Natural", "Raw Physical" }, SelectedIndex = bothWindows || !owner.Preferences.Natural ? 1 : 0, MinWidth = 200, IsEnabled = !model.Preview && !bothWindows };
        // Index 0 means Natural; a failure to apply the change shows an error, and the combo is
        // not reverted.
        mapping.SelectionChanged += async (_, _) => { try { await owner.UpdatePreferencesAsync(owner.Preferences with { Natural = mapping.SelectedIndex == 0 }); } catch { ShowFailure(L10n.T("Nie można zastosować mapowania; sterowanie wstrzymane.")); } };
        var shortcuts = new Grid { ColumnSpacing = 10 };
        for (int i = 0; i < 3; i++) shortcuts.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // This local array shadows the label dictionary field. Its chips are plain text chosen
        // when the page is drawn, so they follow a mapping change only at the next Render.
        string[] values = bothWindows ? ["Ctrl → Ctrl", "Windows → Windows", "AltGr → AltGr"] : owner.Preferences.Natural ? ["Ctrl → Command", "Alt → Option", "Windows → Control"] : ["Ctrl → Control", "Alt → Option", "Windows → Command"];
        for (int i = 0; i < values.Length; i++) { var field = WorkspaceVisuals.Text(values[i], secondary: false, bold: true); field.TextAlignment = TextAlignment.Center; var cell = new Border { Style = WorkspaceVisuals.Style("WorkspaceInsetCard"), Child = field }; Grid.SetColumn(cell, i); shortcuts.Children.Add(cell); }
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Mapowanie klawiatury"),
            WorkspaceVisuals.Detail(L10n.T("Tryb mapowania"), L10n.T("Skróty zgodne z klawiaturą źródłową"), mapping),
            shortcuts,
            WorkspaceVisuals.Text(L10n.T(bothWindows ? "Windows–Windows zachowuje Ctrl, Windows i AltGr bez zamiany. Znaki ustala układ klawiatury komputera docelowego." : "Natural: używając klawiatury Windows, naciskaj Ctrl+C / Ctrl+V także na Macu. Na klawiaturze Maca używaj ⌘C / ⌘V także na Windows. Raw Physical przesyła modyfikatory bez zamiany. Znaki ustala układ klawiatury urządzenia docelowego."), secondary: true)));

        // Saving the clipboard switch passes the current auto-connect value along so that setting
        // is kept as it is.
        var clipboard = new ToggleSwitch { IsOn = model.Settings.clipboard_enabled, IsEnabled = !model.Preview };
        AutomationProperties.SetName(clipboard, L10n.T("Synchronizuj schowek tekstowy między komputerami"));
        clipboard.Toggled += async (_, _) => { try { await model.SavePreferencesAsync(model.Settings.auto_connect, clipboard.IsOn); } catch { ShowFailure(L10n.T("Nie można zapisać ustawień schowka.")); } };
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Schowek między komputerami"),
            WorkspaceVisuals.Detail(L10n.T("Synchronizuj tekst"), L10n.T("Kopiuj na jednym komputerze i wklejaj na drugim. Włącz na obu urządzeniach."), clipboard),
            Value("clipboard", 12),
            WorkspaceVisuals.Text(L10n.T("Zwykły tekst do 1 MiB. Pauza zatrzymuje synchronizację; po wznowieniu skopiuj tekst ponownie."), secondary: true)));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Wskaźnik i przewijanie"),
            WorkspaceVisuals.Detail(L10n.T("Ruch wskaźnika"), L10n.T("Przejście kursora zgodnie z układem ekranów."), WorkspaceVisuals.Text(L10n.T("Automatyczne"), bold: true)),
            WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Przewijanie"), L10n.T("Kółko pionowe i poziome korzysta z ustawień wspólnego biurka."), WorkspaceVisuals.Text(L10n.T("Wspólny układ"), secondary: true)),
            WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Awaryjny powrót"), L10n.T("Przywraca lokalną klawiaturę i wskaźnik."), WorkspaceVisuals.Text("Esc × 3", bold: true))));
    }
    /// <summary>
    /// Language, setup wizard and start-up settings. The autostart switch reflects the actual
    /// Windows registration, not a stored preference.
    /// </summary>
    void StartupPreferences()
    {
        PageContent.Children.Add(LanguagePreferences());

        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Pierwsza konfiguracja"),
            WorkspaceVisuals.Text(L10n.T("Uprawnienia, parowanie, połączenie, ekrany i sprawdzenie działania — krok po kroku."), secondary: true),
            Action(model.Settings.setup_completed ? L10n.T("Otwórz kreator ponownie") : L10n.T("Dokończ pierwszą konfigurację"), model.OpenSetupAsync, enabled: !model.Preview, primary: true),
            WorkspaceVisuals.Text(L10n.T("Otwarcie kreatora wstrzymuje sterowanie. Zachowuje parowania i układ ekranów."), secondary: true)));

        // Starts off and disabled until the real registration state has been read.
        var startup = new ToggleSwitch { IsOn = false, IsEnabled = false };
        // True while code sets the switch, so Toggled events caused by the code are ignored
        // instead of being treated as user changes.
        bool loadingStartup = true;
        // Reads the current registration. On failure the switch stays disabled and an error shows;
        // either way the flag is cleared when done.
        async Task loadStartup()
        {
            try { bool enabled = await DesktopStartupRegistration.IsRegisteredAsync(); startup.IsOn = enabled; startup.IsEnabled = true; }
            catch { startup.IsEnabled = false; ShowFailure("Windows nie zezwolił na zmianę autostartu."); }
            finally { loadingStartup = false; }
        }
        // Applies a user change and shows the state Windows actually accepted. If that differs
        // from the request, or the call throws, the switch is reloaded or corrected and an error
        // is shown.
        startup.Toggled += async (_, _) =>
        {
            if (loadingStartup || model.Preview) return;
            bool target = startup.IsOn;
            loadingStartup = true; startup.IsEnabled = false;
            try
            {
                bool actual = await DesktopStartupRegistration.SetAsync(target);
                startup.IsOn = actual; startup.IsEnabled = true;
                if (startup.IsOn != target) ShowFailure("Windows nie zezwolił na zmianę autostartu.");
            }
            catch { await loadStartup(); ShowFailure("Windows nie zezwolił na zmianę autostartu."); }
            finally { loadingStartup = false; }
        };
        // In preview mode the registration is never read, and the switch stays disabled.
        if (!model.Preview) _ = loadStartup();

        var minimized = new ToggleSwitch { IsOn = owner.Preferences.StartMinimized, IsEnabled = !model.Preview };
        minimized.Toggled += async (_, _) => { try { await owner.UpdatePreferencesAsync(owner.Preferences with { StartMinimized = minimized.IsOn }); } catch { ShowFailure("Nie można zapisać ustawień uruchamiania."); } };
        var automatic = new ToggleSwitch { IsOn = model.Settings.auto_connect, IsEnabled = !model.Preview };
        // Saves only the auto-connect value; a failure shows an error and leaves the switch as the
        // user set it.
        automatic.Toggled += async (_, _) => { try { await model.SavePreferencesAsync(automatic.IsOn); } catch { ShowFailure("Nie można zapisać ustawień połączenia."); } };
        AutomationProperties.SetName(startup, L10n.T("Uruchamiaj z Windows"));
        AutomationProperties.SetName(minimized, L10n.T("Uruchamiaj z ukrytymi ustawieniami"));
        AutomationProperties.SetName(automatic, L10n.T("Łącz automatycznie z zaufanym urządzeniem"));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Po zalogowaniu"),
            WorkspaceVisuals.Detail(L10n.T("Uruchamiaj z Windows"), L10n.T("Autostart dla bieżącego użytkownika."), startup), WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Uruchamiaj w tle"), L10n.T("Ustawienia możesz otworzyć z ikony w zasobniku."), minimized), WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Łącz automatycznie"), L10n.T("Z wybranym, zaufanym urządzeniem w sieci lokalnej."), automatic),
            WorkspaceVisuals.Text(L10n.T("Windows może dodatkowo wyłączyć autostart w ustawieniach aplikacji startowych. Wstrzymanie sterowania jest zapamiętywane niezależnie od autostartu."), secondary: true)));
        // The health label shows the model status; quitting goes through the owner and is disabled
        // in preview mode.
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Praca w tle"), Value("health", 12), WorkspaceVisuals.Text(L10n.T("Zamknięcie ustawień pozostawia QuameLia w zasobniku. Sterowanie działa w bieżącej sesji użytkownika; blokada i uśpienie wstrzymują wejście."), secondary: true), Action(L10n.T("Zakończ QuameLia"), owner.QuitAsync, !model.Preview)));
    }
    /// <summary>
    /// Joins the user id, license status, expiry, and key, status and reservation of each device
    /// into one string. Any change, such as a new device, makes Update rebuild the account page. A
    /// missing sign-in contributes an empty first part.
    /// </summary>
    string AccountSignature() => model.Account.Info?.UserID + "|" + model.Account.License.State.Status + "|" +
        model.Account.License.State.Expires + "|" + string.Join(";", model.Account.License.Devices.Select(d => d.device_key + d.status + d.reserved_until));
    /// <summary>
    /// License buttons register in licenseActions so Update can enable them only when signed in and
    /// idle.
    /// </summary>
    Button LicenseAction(string label, Func<Task> operation)
    {
        var b = Action(L10n.T(label), operation, !model.Preview);
        licenseActions.Add(b);
        return b;
    }
    /// <summary>
    /// Builds the license status, device-slot list and subscription cards; their labels are filled
    /// by Update, and their buttons are gated through licenseActions.
    /// </summary>
    void LicensePanel()
    {
        var license = model.Account.License;
        var stack = WorkspaceVisuals.Column(12);
        stack.Children.Add(Value("licenseStatus", 18));
        stack.Children.Add(Value("licenseExpiry", 12));
        stack.Children.Add(Value("licenseFeatures", 12, true));
        stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Do 5 urządzeń i 7 dni offline, z wcześniejszym końcem, jeśli wygasa licencja."), secondary: true));
        // Shows a notice when licensing is not configured, and otherwise a sign-in hint when no
        // account is signed in.
        if (!license.Configured) stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Obsługa licencji nie została jeszcze skonfigurowana."), secondary: true));
        else if (model.Account.Info is null) stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Zaloguj się, aby zarządzać licencją. Zapisane uprawnienie offline jest sprawdzane lokalnie."), secondary: true));
        // The pairing shortcut appears only for a signed-in account whose license allows sharing.
        if (model.Account.Info is not null && license.State.Sharing)
            stack.Children.Add(Action(L10n.T("Sparuj urządzenie"), () => { GoTo(1); return Task.CompletedTask; }));
        stack.Children.Add(LicenseAction("Aktywuj ten komputer", () => license.ActivateAsync("activate")));
        stack.Children.Add(LicenseAction("Odnów uprawnienie", () => license.ActivateAsync("refresh")));
        stack.Children.Add(LicenseAction("Odśwież status", license.RefreshAsync));
        stack.Children.Add(LicenseAction("Dezaktywuj ten komputer", async () =>
        {
            // Deactivation needs confirmation; the dialog defaults to its close button, and only
            // the primary button deactivates.
            var dialog = new ContentDialog { Title = L10n.T("Dezaktywować ten komputer?"), Content = L10n.T("Slot pozostanie zarezerwowany do wygaśnięcia wcześniej wydanego uprawnienia offline."), PrimaryButtonText = L10n.T("Dezaktywuj"), CloseButtonText = L10n.T("Anuluj"), DefaultButton = ContentDialogButton.Close, XamlRoot = PageContent.XamlRoot };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await license.ActivateAsync("deactivate");
        }));
        stack.Children.Add(Value("licenseIssue", 12, true));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Licencja tego komputera"), stack));

        var account = WorkspaceVisuals.Column(12);
        account.Children.Add(Value("subscriptionStatus", 12));
        // Opens the account page in the default browser through the shell.
        account.Children.Add(Action(L10n.T("Otwórz panel konta"), () => { Process.Start(new ProcessStartInfo("https://vendor.example/mesh/account/") { UseShellExecute = true }); return Task.CompletedTask; }));
        account.Children.Add(LicenseAction("Zarządzaj subskrypcją", () => license.OpenAsync("billing/portal")));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Subskrypcja i płatności"),
            account));
        var devices = WorkspaceVisuals.Column(12);
        // Counts every device that is not expired against the limit; for example 3 active, 1
        // retiring and 1 expired give 4/limit.
        devices.Children.Add(WorkspaceVisuals.Text($"{L10n.T("Zarejestrowane urządzenia")} ({license.Devices.Count(d => d.status != "expired")}/{license.Limit})", 14, false, true));
        if (license.Devices.Length == 0) devices.Children.Add(WorkspaceVisuals.Text(L10n.T("Brak pobranej listy aktywacji."), secondary: true));
        // The earliest reservation end among retiring slots is in Unix seconds.
        // `DefaultIfEmpty(0UL)` keeps `Min` from throwing when none are retiring, and 0 then means
        // nothing is shown.
        var earliest = license.Devices.Where(d => d.status == "retiring").Select(d => d.reserved_until).DefaultIfEmpty(0UL).Min();
        // The reservation end is shown as a short local date and time.
        if (earliest > 0) devices.Children.Add(WorkspaceVisuals.Text(L10n.T("Najbliższe zwolnienie miejsca: ") + DateTimeOffset.FromUnixTimeSeconds((long)earliest).ToLocalTime().ToString("g")));
        foreach (var device in license.Devices)
            devices.Children.Add(WorkspaceVisuals.Detail(device.device_key == license.State.DeviceKey ? L10n.T("Ten komputer") : Short(device.device_key), "",
                WorkspaceVisuals.Text(L10n.T(device.status == "active" ? "Aktywne" : device.status == "retiring" ? "Oczekuje na zwolnienie slotu" : "Wygasła"), secondary: true)));
        devices.Children.Add(WorkspaceVisuals.Text(L10n.T("Lista z ostatniego odświeżenia. Dezaktywacja zwalnia slot po wygaśnięciu wcześniej wydanego uprawnienia offline."), secondary: true));
        devices.Children.Add(WorkspaceVisuals.Text(L10n.T("Wylogowanie usuwa lokalny dostęp do konta i licencji. Nie dezaktywuje komputera na serwerze."), secondary: true));
        PageContent.Children.Add(WorkspaceVisuals.Card("", devices));
    }

    /// <summary>
    /// Account sign-in panel. When the service is configured, both sign-in and sign-out buttons are
    /// built, and Update shows only the one that fits the sign-in state.
    /// </summary>
    void AccountPanel()
    {
        var account = model.Account;
        var stack = WorkspaceVisuals.Column(12);
        stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Konto TelroZo służy do usług konta. Sterowanie komputerami nadal wymaga osobnego parowania."), secondary: true));
        if (!account.Configured)
            stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Logowanie będzie dostępne po skonfigurowaniu usługi TelroZo."), secondary: true));
        else
        {
            stack.Children.Add(Value("accountStatus", 12));
            stack.Children.Add(Value("accountIdentity", 12));
            browserLogin = Action(L10n.T("Zaloguj się przez przeglądarkę"), account.BrowserSignInAsync, primary: true);
            stack.Children.Add(browserLogin);
            accountLogout = Action(L10n.T("Wyloguj na tym urządzeniu"), () => account.SignOutAsync());
            stack.Children.Add(accountLogout);
        }
        stack.Children.Add(Value("accountIssue", 12, true));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Konto TelroZo"), stack));
    }

    /// <summary>
    /// Security and privacy cards; only the peer, authentication and TLS labels change, and Update
    /// fills them from the connection state.
    /// </summary>
    void Security()
    {
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Bezpieczeństwo połączenia"), Value("peer", 12, true),
            WorkspaceVisuals.Detail(L10n.T("Wzajemne uwierzytelnienie"), L10n.T("Oba komputery weryfikują sparowaną tożsamość."), Value("authentication", 12)), WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Szyfrowanie TLS"), L10n.T("Zdarzenia wejścia są szyfrowane w sieci lokalnej."), Value("tls", 12)), WorkspaceVisuals.Divider(),
            WorkspaceVisuals.Detail(L10n.T("Zwalnianie wejścia"), L10n.T("Rozłączenie zwalnia przytrzymane klawisze i przyciski."), WorkspaceVisuals.Text(L10n.T("Wbudowane"), bold: true)),
            WorkspaceVisuals.Text(L10n.T("Tożsamość Windows jest chroniona przez DPAPI bieżącego użytkownika."), secondary: true)));
        var privacy = WorkspaceVisuals.Column(16);
        privacy.Children.Add(WorkspaceVisuals.Detail(L10n.T("Sieć lokalna"), L10n.T("Sterowanie i schowek działają bezpośrednio w sieci lokalnej. Konto TelroZo używa połączenia HTTPS z Supabase."), WorkspaceVisuals.Text(L10n.T("Tak"), bold: true)));
        privacy.Children.Add(WorkspaceVisuals.Divider());
        privacy.Children.Add(WorkspaceVisuals.Detail(L10n.T("Zapisywanie wejścia"), L10n.T("Znaki, kody klawiszy i surowe sekwencje nie są zapisywane."), WorkspaceVisuals.Text(L10n.T("Wyłączone"), bold: true)));
        privacy.Children.Add(WorkspaceVisuals.Text(L10n.T("Odkrywanie urządzenia nie nadaje dostępu. Parowanie wymaga potwierdzenia tego samego kodu na obu komputerach; zmieniona tożsamość nie zastępuje poprzedniej."), secondary: true));
        privacy.Children.Add(Action(L10n.T("Zarządzaj zaufaniem"), () => { GoTo(1); return Task.CompletedTask; }));
        privacy.Children.Add(WorkspaceVisuals.Row(new HyperlinkButton { Content = L10n.T("Regulamin"), NavigateUri = new("https://vendor.example/mesh/terms/") }, new HyperlinkButton { Content = L10n.T("Polityka prywatności"), NavigateUri = new("https://vendor.example/mesh/privacy/") }));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Prywatność"), privacy));
    }
    /// <summary>
    /// Preview-only visual pass: it draws every page in both themes, every account state, every
    /// wizard step and two widths from a made-up session. Rendering faults throw. Screenshots are
    /// written only when the output directory variable is set.
    /// </summary>
    async Task VerifyVisualsAsync()
    {
        if (!model.Preview) throw new InvalidOperationException();
        App.PresentationTestLog("Visual verification", "starting");
        var output = Environment.GetEnvironmentVariable("CROSSINPUT_UI_TEST_OUTPUT");
        if (output is not null) Directory.CreateDirectory(output);
        var originalTheme = WorkspaceRoot.RequestedTheme;
        // Two displays side by side: the local 1920×1080 at x 0 and a peer 1440×900 starting at x
        // 1920, so they share the local right edge.
        var preview = new DeskConfiguration(1, [new(new(model.PublicID, "preview-monitor"), 0, 0, 1920, 1080),
            new(new(new('A', 64), "preview-mac"), 1920, 0, 1440, 900)], "natural", 1000);
        var shared = new SharedDesk(1, 1, 1, preview);
        var receiver = new ReceiverSnapshot("authenticated", model.Displays, "preview-monitor", 134, 0.08, "", true,
            shared, [new(model.PublicID, "preview-monitor", "Windows display", 1920, 1080, 1000),
                new(new('A', 64), "preview-mac", "MacBook Pro", 1440, 900, 2000)], true, 1.2, 0.04,
            new(800, 20, 45, 120), 2, 0.01, 0.03, "Brak aktywnego połączenia");
        // Account states drawn one after another on the last navigation page.
        string[] states = ["signedOut", "active", "trial", "expired", "revoked", "offline", "limit"];
        try
        {
            model.SetPreviewSession(receiver);
            // Cleared so that pages draw as in a running, unpaused state.
            model.Settings.paused = false;
            foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
            {
                WorkspaceRoot.RequestedTheme = theme;
                // This loop variable shadows the page field; selecting the item still sets the
                // field through Navigate.
                for (int page = 0; page < Navigation.Items.Count; page++)
                {
                    App.PresentationTestLog("Render", $"{theme} page {page}");
                    Navigation.SelectedItem = Navigation.Items[page];
                    Render(); Update();
                    await Task.Delay(180);
                    WorkspaceRoot.UpdateLayout();
                    // A page fails the pass when it draws no content or its title has no width
                    // after layout.
                    if (PageContent.Children.Count == 0 || PageTitle.ActualWidth <= 0) throw new InvalidOperationException();
                    if (output is not null) await SaveVisualAsync(output, $"windows-{theme.ToString().ToLowerInvariant()}-{page}.png");
                }
                foreach (var state in states)
                {
                    model.Account.SetPreview(state);
                    Navigation.SelectedItem = Navigation.Items[^1];
                    Render(); Update(); await Task.Delay(180); WorkspaceRoot.UpdateLayout();
                    if (output is not null) await SaveVisualAsync(output, $"windows-account-{theme}-{state}.png");
                }
                model.Account.SetPreview("unconfigured");
                // Opens the wizard and clears the paused flag again, so that later steps start
                // unpaused.
                await model.OpenSetupAsync();
                model.Settings.paused = false;
                for (byte step = 0; step < 5; step++)
                {
                    // Writes the step straight into settings; the model's SetupStep must report
                    // the same value, or the pass fails.
                    model.Settings.setup_step = step;
                    if (model.SetupStep != step) throw new InvalidOperationException();
                    Render(); Update(); await Task.Delay(180); WorkspaceRoot.UpdateLayout();
                    if (output is not null) await SaveVisualAsync(output, $"windows-setup-{theme}-{step}.png");
                }
                // Defers the wizard so the window returns to normal pages for the next theme.
                await model.DeferSetupAsync();
                model.Settings.paused = false;
                Render(); Update();
            }
            WorkspaceRoot.RequestedTheme = ElementTheme.Light;
            foreach (var width in new[] { 820, 1440 })
            {
                appWindow.Resize(new(width, 820));
                GoTo(0); Render(); Update(); await Task.Delay(180); WorkspaceRoot.UpdateLayout();
                if (output is not null) await SaveVisualAsync(output, $"windows-overview-{width}.png");
            }
            // A null session draws the disconnected overview; a compare-stage pairing draws the
            // code panel on the devices page.
            model.SetPreviewSession(null);
            GoTo(0); Render(); Update();
            await Task.Delay(180);
            if (output is not null) await SaveVisualAsync(output, "windows-offline.png");
            model.SetPreviewPairing(new("compare", new('A', 64), "123456")); GoTo(1); Render(); Update();
            await Task.Delay(180);
            if (output is not null) await SaveVisualAsync(output, "windows-pairing.png");
        }
        finally
        {
            WorkspaceRoot.RequestedTheme = originalTheme;
            model.SetPreviewSession(null); model.SetPreviewPairing(new("", "", ""));
            appWindow.Resize(new(1180, 820));
        }
    }
    /// <summary>
    /// Renders the workspace root to a bitmap and writes it as a PNG, replacing any file of the
    /// same name. An empty bitmap throws instead of writing a blank image.
    /// </summary>
    async Task SaveVisualAsync(string directory, string name)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(WorkspaceRoot);
        if (bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0) throw new InvalidOperationException();
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(directory));
        var file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        // RenderTargetBitmap pixels are premultiplied BGRA8, so the encoder is given that format,
        // written at 96 DPI.
        encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, (await bitmap.GetPixelsAsync()).ToArray());
        await encoder.FlushAsync();
    }
    /// <summary>
    /// Connect button for the wizard, enabled when a session can start; Update switches its caption
    /// while the model is busy connecting.
    /// </summary>
    StackPanel SetupConnection()
    {
        setupConnectButton = Action(L10n.T("Połącz urządzenia"), () => { model.Start(); return Task.CompletedTask; }, model.CanStart && !model.Preview, true);
        var stack = WorkspaceVisuals.Column(12); stack.Children.Add(Value("setupConnection", 12)); stack.Children.Add(setupConnectButton); return stack;
    }
    /// <summary>
    /// Draws the wizard instead of a page: a header, the step names, the current step's card and
    /// the Back, Later and Next buttons. SetupStep indexes a five-name array, so it must stay
    /// between 0 and 4.
    /// </summary>
    void SetupWizard()
    {
        PageTitle.Text = L10n.T("Pierwsza konfiguracja"); PageSubtitle.Text = "QuameLia by TelroZo · Windows ↔ Windows / Mac"; PairDevice.Visibility = Visibility.Collapsed;
        string[] names = [L10n.T("Przygotowanie"), L10n.T("Parowanie"), L10n.T("Połączenie"), L10n.T("Ekrany"), L10n.T("Sprawdzenie")];
        int step = model.SetupStep;
        PageContent.Children.Add(WorkspaceVisuals.Text(L10n.Format("Krok {0} z 5 · {1}", step + 1, names[step]), 20, bold: true));
        PageContent.Children.Add(WorkspaceVisuals.Text(string.Join("  →  ", names), secondary: true));

        switch (step)
        {
            case 0:
            PageContent.Children.Add(LanguagePreferences());
            PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Przygotuj oba komputery"), WorkspaceVisuals.Text(L10n.T("Otwórz QuameLia na obu komputerach. Obsługiwane pary to Windows–Windows i Mac–Windows. Połącz je z tą samą siecią lokalną."), 13),
                WorkspaceVisuals.Text(L10n.T("Na Windows aplikacja działa w bieżącej sesji użytkownika. Jeśli zapora zapyta o QuameLia, zezwól na połączenie w używanej sieci prywatnej."), secondary: true),
                WorkspaceVisuals.Text(L10n.T("Na Windows zezwól QuameLia na komunikację w sieci prywatnej w zaporze. Jeśli drugim komputerem jest Mac, nadaj mu Dostępność i Monitorowanie wprowadzania."), secondary: true),
                Value("setupConnection", 12),
                WorkspaceVisuals.Text(L10n.T("Jeśli przygotowanie się nie kończy, sprawdź komunikat aplikacji, magazyn użytkownika i dostęp do sieci. Tożsamości nie trzeba resetować."), secondary: true))); break;
            case 1:
            PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Sparuj urządzenia"), WorkspaceVisuals.Text(L10n.T("Na jednym komputerze zezwól na parowanie, na drugim wybierz go z listy. Porównaj kod i zatwierdź na obu ekranach. Istniejące pary wybierzesz z listy."), 13)));
            // The pairing step reuses the devices page content; there, while the wizard is shown,
            // the peer button only selects and does not start.
            Devices(); break;
            case 2: PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Połącz urządzenia"), WorkspaceVisuals.Text(L10n.T("Kliknij Połącz urządzenia w obu aplikacjach. Poczekaj na uwierzytelnienie i pobranie ekranów. Parowanie samo nie uruchamia sterowania."), 13),
                SetupConnection(), WorkspaceVisuals.Text(L10n.T("Jeśli druga aplikacja oczekuje: sprawdź wybrane urządzenie, wspólną sieć i dostęp QuameLia przez zaporę Windows."), secondary: true))); break;
            // The layout step creates the editor, and its pending changes decide
            // SetupLayoutEditing.
            case 3: editor = new(model, ShowFailure); PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Ustaw ekrany tak, jak stoją na biurku"), WorkspaceVisuals.Text(L10n.T("Sprawdź wspólne krawędzie. Zapisz ewentualne zmiany i poczekaj na potwierdzenie. Układ jest przypisany do tej pary urządzeń."), 13), SetupConnection(), editor)); break;
            case 4:
            {
            // The check step's boxes write straight to the model; the clipboard check appears only
            // when clipboard sync is enabled.
            var checks = WorkspaceVisuals.Column(16); checks.Children.Add(SetupConnection());
            checks.Children.Add(SetupCheck(L10n.T("Przeszedłem kursorem na drugi komputer i wróciłem, używając naprzemiennie myszy i touchpada."), model.SetupPointerChecked, v => model.SetSetupChecks(pointer: v)));
            checks.Children.Add(SetupCheck(L10n.T("Sprawdziłem kopiowanie i wklejanie na obu komputerach (Ctrl+C / Ctrl+V na Windows, ⌘C / ⌘V na Macu)."), model.SetupKeyboardChecked, v => model.SetSetupChecks(keyboard: v)));
            if (model.Settings.clipboard_enabled)
            {
                checks.Children.Add(SetupCheck(L10n.T("Skopiowałem nowy, przykładowy tekst i wkleiłem go na drugim komputerze — w obu kierunkach."), model.SetupClipboardChecked, v => model.SetSetupChecks(clipboard: v)));
                checks.Children.Add(WorkspaceVisuals.Text(L10n.T("Synchronizacja tekstu musi być włączona na obu urządzeniach."), secondary: true));
                checks.Children.Add(Value("setupClipboard", 12));
            }
            else
                checks.Children.Add(WorkspaceVisuals.Text(L10n.T("Synchronizacja schowka jest wyłączona. Możesz ją włączyć później w Klawiatura i wskaźnik."), secondary: true));
            checks.Children.Add(WorkspaceVisuals.Text(L10n.T("Potwierdzenia dotyczą Twojej próby. Kreator nie odczytuje jej treści. Jeśli próba nie działa, pozostaw pole odznaczone; możesz wrócić do ekranów lub dokończyć później."), secondary: true));
            PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Sprawdź działanie w obu kierunkach"), checks));
            break;
            }
        }
        // Before advancing, Next records whether the editor still has unsaved layout changes so
        // that the model can take them into account. The button is enabled only when the step
        // allows advancing and no pairing runs.
        setupNextButton = Action(step == 4 ? L10n.T("Zakończ konfigurację") : step == 3 ? L10n.T("Układ jest poprawny — dalej") : L10n.T("Dalej"), () => { model.SetupLayoutEditing = editor?.HasPendingChanges == true; model.SetupNext(); return Task.CompletedTask; }, model.SetupCanAdvance && !model.PairingBusy && !model.Preview, true);
        // Back is disabled on the first step; Later defers the wizard.
        PageContent.Children.Add(WorkspaceVisuals.Row(Action(L10n.T("Wstecz"), () => { model.SetupBack(); return Task.CompletedTask; }, step > 0 && !model.PairingBusy && !model.Preview),
            Action(L10n.T("Dokończ później"), model.DeferSetupAsync, !model.Preview), setupNextButton));
        PageContent.Children.Add(WorkspaceVisuals.Text(L10n.T("Postęp jest zapisywany. Dokończ później wstrzymuje sterowanie; nieukończony kreator wróci po uruchomieniu aplikacji. Awaryjny powrót: Esc × 3."), secondary: true));
    }

    /// <summary>
    /// The codes line up with the combo items. An unknown stored language gives IndexOf -1, clamped
    /// to 0 (automatic); saving with no selection also stores the automatic code.
    /// </summary>
    Border LanguagePreferences()
    {
        string[] codes = ["auto", "pl", "en"];
        var language = new ComboBox { ItemsSource = new[] { L10n.T("Automatycznie (język systemu)"), "Polski", "English" }, SelectedIndex = Math.Max(0, Array.IndexOf(codes, model.Settings.language)), MinWidth = 220, IsEnabled = !model.Preview };
        AutomationProperties.SetName(language, L10n.T("Język interfejsu"));
        return WorkspaceVisuals.Card(L10n.T("Język interfejsu"), language,
            WorkspaceVisuals.Text(L10n.T("Zmiana języka zostanie zastosowana po ponownym uruchomieniu aplikacji."), secondary: true),
            Action(L10n.T("Zapisz język"), () => model.SaveLanguageAsync(codes[Math.Max(0, language.SelectedIndex)]), !model.Preview));
    }

    /// <summary>
    /// Both Checked and Unchecked call the change handler, so the model follows every user toggle.
    /// </summary>
    CheckBox SetupCheck(string title, bool value, Action<bool> changed)
    {
        var check = new CheckBox { Content = WorkspaceVisuals.Text(title, 13), IsChecked = value, IsEnabled = !model.Preview, HorizontalAlignment = HorizontalAlignment.Stretch };
        check.Checked += (_, _) => changed(true);
        check.Unchecked += (_, _) => changed(false);
        return check;
    }
    /// <summary>
    /// Lists paired peers with connect and forget actions, nearby unpaired devices with a pair
    /// action, the pairing controls, and the code comparison while pairing runs.
    /// </summary>
    void Devices()
    {
        var paired = WorkspaceVisuals.Column(18);
        paired.Children.Add(WorkspaceVisuals.Text(L10n.T("Sparowane urządzenia"), 16, false, true));
        foreach (var peer in model.Peers)
        {
            bool reachable = model.Nearby.Any(d => d.device_id == peer.device_id);
            // Status priority: revoked trust first, then connected (only for the selected peer
            // while the phase is connected), then seen nearby, else offline.
            string status = !peer.IsActive ? L10n.T("Zaufanie odwołane") : model.ConnectionPhase == "connected" && model.Settings.selected_peer == peer.device_id ? L10n.T("Połączony") : reachable ? L10n.T("W sieci lokalnej") : L10n.T("Offline");
            // Selects the peer and starts a session; while the wizard shows, it only selects.
            var connect = Action(model.SetupVisible ? L10n.T("Wybierz") : L10n.T("Wybierz i połącz"), async () =>
                {
                    await model.SelectPeerAsync(peer.device_id);
                    if (!model.SetupVisible) model.Start();
                }, peer.IsActive && !model.PairingBusy && !model.Preview);
            // Revoking trust needs confirmation; the dialog defaults to cancel.
            var forget = Action(L10n.T("Zapomnij"), async () =>
            {
                var dialog = new ContentDialog { Title = L10n.T("Odwołać zaufanie?"), Content = L10n.T("Sterowanie zostanie zatrzymane. Kolejne połączenie wymaga parowania na obu urządzeniach."), PrimaryButtonText = L10n.T("Odwołaj zaufanie"), CloseButtonText = L10n.T("Anuluj"), DefaultButton = ContentDialogButton.Close, XamlRoot = PageContent.XamlRoot };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary) await model.RevokeAsync(peer.device_id);
            }, !model.Preview);
            paired.Children.Add(WorkspaceVisuals.Detail(L10n.T("Komputer · ") + Short(peer.device_id), status, WorkspaceVisuals.Row(connect, forget)));
        }
        // Shown when no peers are paired at all.
        if (model.Peers.Length == 0) paired.Children.Add(WorkspaceVisuals.Text(L10n.T("Brak sparowanych komputerów. Otwórz QuameLia na obu komputerach w tej samej sieci."), secondary: true));
        paired.Children.Add(WorkspaceVisuals.Divider());
        paired.Children.Add(WorkspaceVisuals.Text(L10n.T("W pobliżu"), 16, false, true));
        // Nearby devices exclude active peers only, so a revoked peer reappears here and can be
        // paired again. Pairing is offered only to devices with a compatible comparison.
        foreach (var nearby in model.Nearby.Where(d => !model.Peers.Any(p => p.device_id == d.device_id && p.IsActive)))
            paired.Children.Add(WorkspaceVisuals.Detail(L10n.T("Komputer · ") + Short(nearby.device_id), nearby.comparison_compatible ? L10n.T("Dostępny do parowania") : L10n.T("Zaktualizuj aplikację na drugim komputerze"), Action(L10n.T("Sparuj"), () => { model.BeginPair(nearby.device_id); return Task.CompletedTask; }, nearby.comparison_compatible && !model.PairingBusy && !model.Preview)));
        // Uses the same filter as the list above, so the empty message shows exactly when that
        // list is empty.
        if (!model.Nearby.Any(d => !model.Peers.Any(p => p.device_id == d.device_id && p.IsActive)))
            paired.Children.Add(WorkspaceVisuals.Text(L10n.T("Brak nowych urządzeń. Sprawdź wspólną sieć lokalną i zaporę dla QuameLia."), secondary: true));
        PageContent.Children.Add(WorkspaceVisuals.Card("", paired));
        PageContent.Children.Add(WorkspaceVisuals.Card(L10n.T("Parowanie komputerów"),
            WorkspaceVisuals.Text(L10n.T("Na pierwszym komputerze kliknij Zezwól na parowanie. Na drugim wybierz go z listy W pobliżu i kliknij Sparuj. Porównaj kod i zatwierdź na obu komputerach."), secondary: true),
            WorkspaceVisuals.Row(Action(L10n.T("Zezwól na parowanie"), () => { model.BeginPair(); return Task.CompletedTask; }, model.Ready && !model.PairingBusy && !model.Preview, true),
                Action(L10n.T("Zezwól na Windows–Windows"), () => { model.BeginPair(windowsPeer: true); return Task.CompletedTask; }, model.Ready && !model.PairingBusy && !model.Preview))));
        // The pairing panel shows while pairing is busy or a code awaits comparison. In the
        // compare stage it shows the code in a monospaced font with approve and reject; otherwise
        // a waiting note.
        if (model.PairingBusy || model.Pairing.Stage == "compare")
        {
            var stack = WorkspaceVisuals.Column(16);
            if (model.Pairing.Stage == "compare")
            {
                var code = WorkspaceVisuals.Text(model.Pairing.Code, 36, bold: true); code.FontFamily = new("Cascadia Mono, Consolas");
                stack.Children.Add(code);
                stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Zatwierdź wyłącznie, gdy obie aplikacje pokazują ten sam kod."), secondary: true));
                stack.Children.Add(WorkspaceVisuals.Row(Action(L10n.T("Kod zgodny — zatwierdź"), () => { model.Approve(true); return Task.CompletedTask; }, enabled: !model.Preview, primary: true), Action(L10n.T("Odrzuć"), () => { model.Approve(false); return Task.CompletedTask; }, enabled: !model.Preview)));
            }
            else
                stack.Children.Add(WorkspaceVisuals.Text(L10n.T("Oczekiwanie na drugi komputer w tej samej sieci…"), secondary: true));
            stack.Children.Add(Action(L10n.T("Anuluj parowanie"), () => { model.CancelPair(); return Task.CompletedTask; }, !model.Preview));
            PageContent.Children.Add(WorkspaceVisuals.Card(model.Pairing.Stage == "compare" ? L10n.T("Porównaj kod na obu komputerach") : L10n.T("Parowanie"), stack));
        }
    }
    /// <summary>
    /// Ids longer than 12 characters are cut to their first 12, so a 64-character id shows as 12.
    /// </summary>
    static string Short(string id) => id.Length <= 12 ? id : id[..12];
    /// <summary>
    /// Writes only to registered labels. Device names, display sizes and the account identity are
    /// shown as given; all other text goes through L10n.T.
    /// </summary>
    void Put(string key, string text)
    {
        if (values.TryGetValue(key, out var label)) label.Text = key is "peerName" or "localDisplay" or "peerDisplay" or "accountIdentity" ? text : L10n.T(text);
    }
    /// <summary>
    /// Refreshes the visible page from the model. Rebuilds happen only when a snapshot differs:
    /// account state, setup visibility, wizard state or the devices data. Everything else is label
    /// text and enabled states.
    /// </summary>
    void Update()
    {
        UpdateFileCard();
        // The account page is rebuilt when its snapshot changes, for example when a new device
        // enters the list; this does not happen while the wizard shows.
        if (page == "account" && !model.SetupVisible && accountSignature != AccountSignature()) Render();
        var license = model.Account.License;
        Put("licenseStatus", LicenseModel.Label(license.State.Status));
        // An expiry of 0 means no stored entitlement and leaves the label empty; otherwise Unix
        // seconds are shown as local time.
        Put("licenseExpiry", license.State.Expires == 0 ? "" : L10n.T("Ważna offline do: ") + DateTimeOffset.FromUnixTimeSeconds((long)license.State.Expires).ToLocalTime().ToString("g"));
        Put("licenseFeatures", license.State.Expires == 0 ? "" : L10n.T("Podpis zweryfikowany lokalnie.") + " " + L10n.T("Sterowanie: ") + L10n.T(license.State.Sharing ? "Dostępne" : "Niedostępne") + " · " + L10n.T("Schowek: ") + L10n.T(license.State.Clipboard ? "Dostępne" : "Niedostępne"));
        // While the license is busy, its issue line shows a connecting message instead of the last
        // issue.
        Put("licenseIssue", license.Busy ? L10n.T("Łączenie…") : license.Issue);
        Put("subscriptionStatus", license.Subscriptions.Length == 0 ? L10n.T("Brak pobranego statusu subskrypcji.") : license.Subscriptions);
        // License buttons are enabled only when licensing is configured, someone is signed in,
        // neither account nor license is busy, and not in preview.
        foreach (var action in licenseActions) action.IsEnabled = !model.Preview && license.Configured && !license.Busy && !model.Account.Busy && model.Account.Info is not null;
        Put("accountIssue", model.Account.Issue);
        Put("accountStatus", model.Account.Info is null ? L10n.T("Niezalogowano") : L10n.T("Zalogowano"));
        Put("accountIdentity", model.Account.Info?.Email ?? model.Account.Info?.UserID ?? "");
        // Sign-in and sign-out swap visibility with the sign-in state and are disabled while the
        // account is busy.
        if (browserLogin is not null) { browserLogin.IsEnabled = !model.Account.Busy; browserLogin.Visibility = model.Account.Info is null ? Visibility.Visible : Visibility.Collapsed; }
        if (accountLogout is not null) { accountLogout.IsEnabled = !model.Account.Busy; accountLogout.Visibility = model.Account.Info is null ? Visibility.Collapsed : Visibility.Visible; }
        editor?.Refresh();
        // Recomputed on every pass so the model knows, while the wizard shows, whether layout
        // edits are pending.
        model.SetupLayoutEditing = model.SetupVisible && editor?.HasPendingChanges == true;
        // Redraws when the wizard appears or disappears, switching between the wizard and normal
        // pages.
        if (showingSetup != model.SetupVisible) Render();
        if (model.SetupVisible)
        {
            // Peer, nearby and pairing data enter the wizard snapshot only on the pairing step, so
            // their changes do not rebuild the other steps.
            string signature = JsonSerializer.Serialize(new { model.SetupStep, model.Settings.selected_peer, model.SetupPointerChecked, model.SetupKeyboardChecked, model.SetupClipboardChecked,
                peers = model.SetupStep == 1 ? model.Peers : null, nearby = model.SetupStep == 1 ? model.Nearby : null, pairing = model.SetupStep == 1 ? model.Pairing : null,
                model.PairingBusy });
            if (setupSignature != signature) { setupSignature = signature; Render(); }
            if (setupNextButton is not null) setupNextButton.IsEnabled = model.SetupCanAdvance && !model.Preview && !model.PairingBusy;
            // While a session is starting, the connect button reads as waiting.
            if (setupConnectButton is not null) { setupConnectButton.IsEnabled = model.CanStart && !model.Preview; setupConnectButton.Content = model.Busy ? L10n.T("Oczekiwanie na połączenie…") : L10n.T("Połącz urządzenia"); }
            // A connected, unpaused session shows a connected message; otherwise the model status
            // is shown.
            Put("setupConnection", model.ConnectionPhase == "connected" && !model.Settings.paused ? L10n.T("Połączono z zaufanym urządzeniem") : model.Status);
            Put("setupClipboard", L10n.T("Stan schowka: ") + L10n.T(model.Session?.ClipboardStatus ?? "Brak aktywnego połączenia"));
        }
        bool connected = model.ConnectionPhase == "connected";
        SidebarPeer.Text = connected ? L10n.T("Połączony komputer") : L10n.T("Brak połączenia");
        Put("clipboard", model.Session?.ClipboardStatus ?? L10n.T("Brak aktywnego połączenia"));
        // RTT is appended with one decimal when the session reports it; for example 3.46 shows as
        // 3.5 ms.
        RuntimeStatus.Text = model.Status + (model.Session?.RttMs is { } rtt ? $" · RTT {rtt:F1} ms" : "");
        LiveBadge.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ConnectionDot.Opacity = connected ? 1 : 0.4;
        PairDevice.IsEnabled = model.Ready && !model.PairingBusy && !model.Preview && !model.SetupVisible;
        // A non-empty model message opens an informational notice; an empty one leaves any open
        // notice as it is.
        if (model.Message.Length > 0) { Notice.Severity = InfoBarSeverity.Informational; Notice.Message = model.Message; Notice.IsOpen = true; }
        if (page == "devices")
        {
            // The snapshot covers everything Devices reads, so the page is rebuilt exactly when
            // any of it changes.
            string signature = JsonSerializer.Serialize(new { model.Peers, model.Nearby, model.Pairing, model.PairingBusy, model.Ready, model.ConnectionPhase, model.Settings.selected_peer });
            if (signature != devicesSignature) { devicesSignature = signature; Render(); }
        }
        Put("peer", model.Settings.selected_peer is { } sp ? L10n.T("Zaufany partner · ") + Short(sp) : L10n.T("Brak wybranego partnera"));
        // The pill uses the success style only while connected.
        if (values.TryGetValue("connection", out var badge)) badge.Style = WorkspaceVisuals.Style(connected ? "WorkspaceSuccessText" : "WorkspaceBody");
        Put("connection", connected ? L10n.T("● Połączono") : model.Preview ? L10n.T("Podgląd · sterowanie wyłączone") : "● " + model.Status);
        // Session state "active" means the peer controls this computer, and "sending" means this
        // computer controls the peer.
        Put("localControl", model.Session?.State == "active" ? L10n.T("Sterowanie z drugiego komputera") : model.Session?.State == "sending" ? L10n.T("Sterujesz drugim komputerem") : L10n.T("Sterowanie lokalne"));
        Put("peerControl", connected ? model.Session?.State == "sending" ? L10n.T("Sterowanie z Windows") : L10n.T("Połączony") : L10n.T("Brak połączenia"));
        var local = model.Displays.FirstOrDefault();
        // Shows the first local display; the scale is in thousandths, so 1500 shows as 150%.
        Put("localDisplay", local is null ? L10n.T("Brak danych ekranu") : $"{local.LogicalWidth} × {local.LogicalHeight} · {local.ScaleMilli / 10d:0}%");
        // Peer screens are the session screens whose device id differs from this computer's public
        // id.
        var peerScreens = model.Session?.Screens?.Where(s => s.DeviceId != model.PublicID).ToArray();
        var peerScreen = peerScreens?.FirstOrDefault();
        Put("peerName", peerScreen?.Name ?? (model.Settings.selected_peer is { } p ? L10n.T("Komputer · ") + Short(p) : L10n.T("Drugi komputer")));
        Put("peerDisplay", peerScreen is null ? L10n.T("Ekrany po połączeniu") : $"{peerScreen.Width} × {peerScreen.Height} · {peerScreen.ScaleMilli / 10d:0}%");
        Put("route", model.Session?.State == "sending" ? L10n.T("Sterujesz drugim komputerem z Windows") : model.Session?.State == "active" ? L10n.T("Sterujesz Windows z drugiego komputera") : L10n.T("Każdy komputer steruje lokalnie"));
        Put("health", model.Status);
        Put("automatic", model.Settings.paused ? L10n.T("Automatyczne · wstrzymane") : L10n.T("Automatyczne"));
        Put("authentication", connected ? L10n.T("Aktywne") : L10n.T("Brak sesji"));
        Put("tls", connected ? L10n.T("Aktywne · TLS 1.3") : L10n.T("Brak sesji"));
        // The button stops a busy session or starts a new one, so it is enabled when busy or
        // startable, and never in preview.
        if (controlButton is not null) { controlButton.Content = model.Busy ? L10n.T("Zatrzymaj połączenie") : L10n.T("Wznów połączenie"); controlButton.IsEnabled = !model.Preview && (model.Busy || model.CanStart); }
    }
}
