// What the WinUI XAML compiler generates on Windows for App.xaml and MainWindow.xaml, so that the
// app's classes compile on this machine: InitializeComponent, and the x:Name fields of
// MainWindow.xaml with their element types.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CrossInput.Windows;

public partial class App
{
    /// <summary>
    /// Loads App.xaml from the package into this instance.
    /// </summary>
    void InitializeComponent() => Application.LoadComponent(this, new Uri("ms-appx:///CrossInput/Windows/App.xaml"));
}

public sealed partial class MainWindow
{
    /// <summary>
    /// These stay null until InitializeComponent assigns them from the loaded tree.
    /// </summary>
    Grid WorkspaceRoot = null!;
    TextBlock LocalDeviceName = null!;
    ListBox Navigation = null!;
    FontIcon ConnectionDot = null!;
    TextBlock SidebarPeer = null!;
    TextBlock LiveBadge = null!;
    TextBlock RuntimeStatus = null!;
    TextBlock PageTitle = null!;
    TextBlock PageSubtitle = null!;
    Button PairDevice = null!;
    InfoBar Notice = null!;
    InfoBar PreviewNotice = null!;
    StackPanel PageContent = null!;

    /// <summary>
    /// The root element itself is the workspace grid, and the others are found by their x:Name. The
    /// two event handlers are attached last, once the elements exist.
    /// </summary>
    void InitializeComponent()
    {
        Application.LoadComponent(this, new Uri("ms-appx:///CrossInput/Windows/MainWindow.xaml"));
        var root = (FrameworkElement)Content;
        T Named<T>(string name) where T : class => (T)root.FindName(name);
        WorkspaceRoot = (Grid)root;
        LocalDeviceName = Named<TextBlock>(nameof(LocalDeviceName));
        Navigation = Named<ListBox>(nameof(Navigation));
        ConnectionDot = Named<FontIcon>(nameof(ConnectionDot));
        SidebarPeer = Named<TextBlock>(nameof(SidebarPeer));
        LiveBadge = Named<TextBlock>(nameof(LiveBadge));
        RuntimeStatus = Named<TextBlock>(nameof(RuntimeStatus));
        PageTitle = Named<TextBlock>(nameof(PageTitle));
        PageSubtitle = Named<TextBlock>(nameof(PageSubtitle));
        PairDevice = Named<Button>(nameof(PairDevice));
        Notice = Named<InfoBar>(nameof(Notice));
        PreviewNotice = Named<InfoBar>(nameof(PreviewNotice));
        PageContent = Named<StackPanel>(nameof(PageContent));
        Navigation.SelectionChanged += Navigate;
        PairDevice.Click += OpenPairing;
    }
}
