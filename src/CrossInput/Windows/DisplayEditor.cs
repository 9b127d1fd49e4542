/*
 * Shows a panel where the user drags monitor tiles on a canvas to arrange the displays of this
 * computer and a peer into a shared desk layout, then saves it. Refresh reads the session's desk
 * and copies it into a mutable draft only while there are no unsaved drags. It also updates button
 * states and the status text. Render redraws the grid and one tile per draft placement. An edit is
 * opened through model.Commands.RequestEdit, and drags write straight into the draft's placements.
 * Releasing a tile snaps it, Save submits the draft through model.Commands, and later Refresh
 * calls notice when the edit has ended and reset the local state.
 */
using System;
using System.Linq;
using System.Text.Json;
using CrossInput.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CrossInput.Windows;

internal sealed class DisplayEditor : StackPanel {
    private readonly WindowsAppModel model;
    private readonly Action<string> failure;
    private readonly Canvas canvas = new() { Height = 360 };
    private readonly TextBlock description = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button save = new() { Content = L10n.T("Zapisz układ"), IsEnabled = false };
    private readonly Button edit = new() { Content = L10n.T("Edytuj ekrany") };
    private readonly Button finish = new() { Content = L10n.T("Zakończ edycję"), IsEnabled = false };
    /// <summary>
    /// True while this panel holds an edit it opened through RequestEdit; it is cleared by
    /// EndEditing, including when Refresh sees that Commands.Editing has gone false.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Copy of the session desk with its own placements array, so drags can overwrite entries
    /// without changing model.Session.Desk.
    /// </summary>
    private SharedDesk? draft;
    private DeskViewport viewport;
    /// <summary>
    /// JSON of the desk last copied into draft; clearing it makes the next Refresh copy any
    /// non-null session desk again.
    /// </summary>
    private string signature = "";
    private string? selectedPeer;
    /// <summary>
    /// Set by any drag; while it is true, Refresh keeps the draft even if the session desk changes.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set after Submit succeeds and held until Commands.Editing turns false, which keeps Finish
    /// disabled meanwhile.
    /// </summary>
    private bool waiting;

    public DisplayEditor(WindowsAppModel model, Action<string> failure) {
        this.model = model;
        this.failure = failure;
        Spacing = 16;
        Children.Add(new TextBlock { Text = L10n.T("Przeciągnij monitory tak, jak stoją na biurku. Wspólne krawędzie umożliwiają przejście kursora."), TextWrapping = TextWrapping.Wrap });
        save.Style = WorkspaceVisuals.Style("WorkspacePrimaryButton");
        save.Click += (_, _) => {
            // Saving is refused unless a draft is ready, the panel is idle, and both generation
            // counters in the draft still match the live desk; a mismatch means the draft was
            // built from an older desk.
            if (!model.Commands.DraftReady || draft == null || !Idle() || model.Session?.Desk?.source_generation != draft.source_generation || model.Session.Desk.target_generation != draft.target_generation) {
                failure(L10n.T("Topologia lub sesja się zmieniła. Wczytaj układ ponownie."));
                return;
            }
            if (!model.Commands.Submit(draft)) { failure(L10n.T("Zapisywanie już trwa lub układ przekracza limit.")); return; }
            // Setting waiting and disabling Save blocks a second submit; Refresh clears waiting
            // once the edit ends.
            waiting = true;
            save.IsEnabled = false;
            description.Text = L10n.T(model.Commands.Result);
        };
        edit.Style = WorkspaceVisuals.Style("WorkspacePrimaryButton");
        // An edit starts only outside preview mode, with a draft loaded, while idle, and only if
        // the command layer accepts the request.
        edit.Click += (_, _) => { if (!model.Preview && draft != null && Idle() && model.Commands.RequestEdit()) { editing = true; Refresh(); } };
        finish.Click += (_, _) => { EndEditing(); Refresh(); };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(edit);
        actions.Children.Add(save);
        actions.Children.Add(finish);
        Children.Add(actions);
        Children.Add(new Border { Style = WorkspaceVisuals.Style("WorkspaceInsetCard"), Padding = new Thickness(0), CornerRadius = new CornerRadius(12), Child = canvas });
        description.Style = WorkspaceVisuals.Style("WorkspaceCaption");
        Children.Add(description);
        canvas.SizeChanged += (_, _) => Render();
        Refresh();
    }
    /// <summary>
    /// True while an edit is open, drags are unsaved, or a submit is still awaiting its result.
    /// </summary>
    internal bool HasPendingChanges => editing || dirty || waiting;

    internal void EndEditing() {
        // EndEdit is sent only if this panel opened an edit; clearing dirty and signature lets the
        // next Refresh replace the draft with the session desk, which drops any unsaved drags.
        if (editing) model.Commands.EndEdit();
        editing = false; dirty = false; signature = "";
    }
    /// <summary>
    /// Idle means an authenticated session that allows editing and has no command in flight.
    /// </summary>
    private bool Idle() => model.Session is { State: "authenticated", CanEdit: true } && !model.Commands.Pending;
    /// <summary>
    /// Width and height are resolved separately, in this order: the placement's virtual size, then
    /// the local display's logical size (only when the placement's device is this machine), then
    /// the peer screen, then 1280 by 720. For example, virtual_width 1920 with no virtual_height
    /// takes its height from the display found.
    /// </summary>
    private DeskSize Size(DeskPlacement p) {
        var local = model.Displays.FirstOrDefault(d => model.PublicID == p.display.device_id && d.Id == p.display.display_id);
        var remote = model.Session?.Screens?.FirstOrDefault(d => d.DeviceId == p.display.device_id && d.DisplayId == p.display.display_id);
        return new(p.virtual_width ?? (uint?)local?.LogicalWidth ?? remote?.Width ?? 1280, p.virtual_height ?? (uint?)local?.LogicalHeight ?? remote?.Height ?? 720);
    }
    public void Refresh() {
        // Switching peers throws away the edit, the draft and every flag, then renders the empty
        // state.
        if (selectedPeer != model.Settings.selected_peer) { EndEditing(); selectedPeer = model.Settings.selected_peer; dirty = waiting = false; draft = null; signature = ""; Render(); }
        var desk = model.Session?.Desk;
        var latest = desk == null ? "" : JsonSerializer.Serialize(desk);
        // The placements array is cloned with ToArray because drags write into it by index;
        // without the clone they would also change the session's desk record.
        if (!dirty && latest != signature) { draft = desk == null ? null : desk with { config = desk.config with { placements = desk.config.placements.ToArray() } }; signature = latest; Render(); }
        // If the command layer ended the edit on its own, the panel drops its editing state to
        // match.
        if (editing && !model.Commands.Editing) EndEditing();
        edit.IsEnabled = !model.Preview && !editing && draft != null && Idle();
        finish.IsEnabled = editing && !waiting;
        save.IsEnabled = editing && model.Commands.DraftReady && dirty && Idle();
        // Status priority: a pending command's result, then draft preparation, a ready draft, no
        // desk, a peer that cannot edit, not idle, the last result, and finally general guidance.
        description.Text = model.Commands.Pending ? L10n.T(model.Commands.Result) : model.Commands.DraftRequested ? L10n.T("Przygotowywanie edycji…") : model.Commands.DraftReady ? L10n.T("Sterowanie wstrzymane na czas edycji ekranów.") : desk == null ? L10n.T("Połącz oba urządzenia, aby wczytać rzeczywiste ekrany.") : model.Session?.CanEdit != true ? L10n.T("Zaktualizuj aplikację na drugim komputerze, aby zapisywać układ.") : !Idle() ? L10n.T("Wróć do sterowania lokalnego na obu komputerach i zwolnij klawisze oraz przyciski przed edycją.") : model.Commands.Result.Length > 0 ? L10n.T(model.Commands.Result) : L10n.T("Po zapisie układ pozostaje w chronionej sesji; kursor trzeba ponownie przesunąć od krawędzi.");
        if (waiting && !model.Commands.Editing) {
            waiting = false;
            // Only this exact success message clears dirty and signature and runs Refresh again to
            // load the saved desk; any other result keeps the dirty draft so it can be saved
            // again.
            if (model.Commands.Result == "Układ zapisany na obu urządzeniach.") { dirty = false; signature = ""; Refresh(); }
        }
    }
    private void Render() {
        canvas.Children.Clear();
        // Grid lines are drawn every 24 pixels. ActualWidth is 0 before layout, so no vertical
        // lines appear until the SizeChanged handler renders again.
        for (var x = 24d; x < canvas.ActualWidth; x += 24) canvas.Children.Add(new Line { X1 = x, X2 = x, Y2 = canvas.Height, Style = WorkspaceVisuals.Style("WorkspaceGridLine") });
        for (var y = 24d; y < canvas.Height; y += 24) canvas.Children.Add(new Line { Y1 = y, Y2 = y, X2 = canvas.ActualWidth, Style = WorkspaceVisuals.Style("WorkspaceGridLine") });
        if (draft == null) {
            var empty = WorkspaceVisuals.Column(12);
            empty.Width = Math.Max(1, canvas.ActualWidth - 48);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            var icon = WorkspaceVisuals.Icon("\uE7F4", 30);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(icon);
            var title = WorkspaceVisuals.Text(L10n.T("Połącz oba komputery"), 16, false, true);
            title.TextAlignment = TextAlignment.Center;
            empty.Children.Add(title);
            var caption = WorkspaceVisuals.Text(L10n.T("Otwórz GCMesh na obu komputerach, aby pobrać rzeczywiste ekrany."), 12, true);
            caption.TextAlignment = TextAlignment.Center;
            empty.Children.Add(caption);
            Canvas.SetLeft(empty, 24); Canvas.SetTop(empty, 120);
            canvas.Children.Add(empty);
            return;
        }
        // Math.Max keeps the width passed to Fit at least 1 before the canvas has been laid out;
        // the stored viewport is reused by the drag handlers below.
        viewport = DeskViewport.Fit(draft, Size, Math.Max(1, canvas.ActualWidth), canvas.Height);
        for (var index = 0; index < draft.config.placements.Length; index++) {
            var p = draft.config.placements[index];
            // A copy of the loop index, so each tile's handlers keep their own slot instead of
            // sharing the final value of index.
            var slot = index;
            var size = Size(p);
            var local = p.display.device_id == model.PublicID;
            var name = local
                ? model.Displays.FirstOrDefault(d => d.Id == p.display.display_id)?.Name ?? L10n.T("Monitor Windows")
                : model.Session?.Screens?.FirstOrDefault(d => d.DisplayId == p.display.display_id && d.DeviceId == p.display.device_id)?.Name ?? L10n.T("Monitor drugiego komputera");
            var content = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var icon = WorkspaceVisuals.Icon(local ? "\uE7F8" : "\uE7F4", 24);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(icon);
            content.Children.Add(new TextBlock { Text = name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(new TextBlock { Text = $"{size.Width:0} × {size.Height:0}", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(new TextBlock { Text = local ? "Windows" : L10n.T("Drugi komputer"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
            var tile = new Border {
                Style = WorkspaceVisuals.Style(local ? "WorkspaceAccentTile" : "WorkspacePeerTile"),
                Child = content,
                Width = size.Width * viewport.Scale, Height = size.Height * viewport.Scale, Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2), ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY
            };
            Canvas.SetLeft(tile, viewport.X + p.x * viewport.Scale);
            Canvas.SetTop(tile, viewport.Y + p.y * viewport.Scale);
            tile.ManipulationDelta += (_, e) => {
                if (!editing || !model.Commands.DraftReady || !Idle() || draft == null) return;
                var current = draft.config.placements[slot];
                // The drag delta is in canvas pixels, so dividing by Scale converts it to desk
                // units; for example, at Scale 0.1 a 5-pixel move shifts the placement by 50 units
                // before Coordinate is applied.
                var updated = current with { x = DeskViewport.Coordinate(current.x + e.Delta.Translation.X / viewport.Scale), y = DeskViewport.Coordinate(current.y + e.Delta.Translation.Y / viewport.Scale) };
                // Only this tile is moved here; calling Render during the drag would clear the
                // canvas and replace the element being dragged.
                draft.config.placements[slot] = updated; dirty = true; save.IsEnabled = true;
                Canvas.SetLeft(tile, viewport.X + updated.x * viewport.Scale);
                Canvas.SetTop(tile, viewport.Y + updated.y * viewport.Scale);
            };
            tile.ManipulationCompleted += (_, _) => {
                // dirty covers the whole panel, so any earlier drag is enough to allow snapping
                // here.
                if (!editing || !model.Commands.DraftReady || draft == null || !dirty) return;
                // The 12-pixel snap distance is divided by Scale so the threshold is in desk
                // units; Render then redraws every tile from the snapped draft.
                draft.config.placements[slot] = DeskViewport.Snap(draft.config.placements[slot], draft.config.placements, Size, 12 / viewport.Scale);
                Render();
            };
            canvas.Children.Add(tile);
        }
    }
}
