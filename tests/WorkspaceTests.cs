/*
 * Tests the layout editor's geometry and the command queues it hands to the connection.
 * DeskViewport.Fit and Snap are checked with screens built by Screen and measured through Size.
 * RuntimeCommands is taken from an edit request through confirmation, submission, Take and
 * Complete. FileTransferCommands is checked to deliver each command only to the connection that is
 * active.
 */
using System.Text.Json;
using CrossInput.Windows;

namespace QuameLia.Tests;

public class WorkspaceTests
{
    static DeskPlacement Screen(string display, int x, int y, uint width = 1000, uint height = 1000) =>
        new(new("device", display), x, y, width, height);

    static DeskSize Size(DeskPlacement placement) => new(placement.virtual_width ?? 0, placement.virtual_height ?? 0);

    /// <summary>
    /// Wraps the placements in a SharedDesk whose other fields are the same for every test.
    /// </summary>
    static SharedDesk Desk(params DeskPlacement[] placements) => new(1, 1, 1, new(1, placements, "natural", 1000));

    [Fact]
    public void ViewportFitsTheLayoutAndScreensSnapToNeighbours()
    {
        // A 2000x1000 layout starting at x=-1000 in a 448x248 area: scale capped at 0.18, centred.
        var viewport = DeskViewport.Fit(Desk(Screen("left", -1000, 0), Screen("right", 0, 0)), Size, 448, 248);
        Assert.Equal(0.18, viewport.Scale, 9);
        // At scale 0.18 the 2000-wide layout is 360 wide, leaving a 44 margin on each side of 448.
        // Desk x 0 lies 1000 scaled units right of that, and the 180-high layout leaves 34 above
        // it in 248.
        Assert.Equal(44 + 1000 * 0.18, viewport.X, 9);
        Assert.Equal(34, viewport.Y, 9);
        var snapped = DeskViewport.Snap(Screen("moving", 1012, -7), [Screen("fixed", 0, 0)], Size, 20);
        // Its left edge is 12 from the fixed screen's right edge and its top is 7 from the fixed
        // top, both within 20, so both snap.
        Assert.Equal((1000, 0), (snapped.x, snapped.y));
    }

    [Fact]
    public void ViewportAndSnapHandleEmptyTinyAndFarLayouts()
    {
        Assert.Equal(new DeskViewport(0, 0, 1), DeskViewport.Fit(Desk(), Size, 448, 248));
        // The expected scale for this small area is 0.001, not the plain ratio of 10/2000, which
        // is 0.005.
        Assert.Equal(0.001, DeskViewport.Fit(Desk(Screen("only", 0, 0, 2000, 1000)), Size, 10, 10).Scale);
        // Beyond the threshold nothing moves, and a screen never snaps to its own display.
        var far = DeskViewport.Snap(Screen("moving", 1050, 30), [Screen("fixed", 0, 0)], Size, 20);
        Assert.Equal((1050, 30), (far.x, far.y));
        var self = DeskViewport.Snap(Screen("moving", 1010, 5), [Screen("moving", 0, 0)], Size, 20);
        Assert.Equal((1010, 5), (self.x, self.y));
        // The nearest candidate wins over one that is also within the threshold.
        var nearest = DeskViewport.Snap(Screen("moving", 995, 0), [Screen("b", 0, 0, 993, 1000), Screen("a", 0, 0)], Size, 20);
        // The right edges at 993 and 1000 lie 2 and 5 from the moving screen's left edge at 995,
        // so b wins.
        Assert.Equal(993, nearest.x);
    }

    [Fact]
    public void LayoutEditRunsFromRequestToCompletion()
    {
        var commands = new RuntimeCommands();
        Assert.True(commands.RequestEdit());
        Assert.True(commands.DraftRequested);
        // Confirming while idle turns the requested draft into an editable one.
        commands.ConfirmEdit(idle: true);
        Assert.True(commands.DraftReady);
        var desk = Desk(Screen("left", 0, 0), Screen("right", 1000, 0));
        Assert.True(commands.Submit(desk));
        Assert.True(commands.Pending);
        // Take hands out the proposal once, as serialized JSON with the proposal flag set, and
        // then returns null.
        var proposal = JsonSerializer.Deserialize<SharedDesk>(commands.Take()!)!;
        Assert.True(proposal.proposal);
        Assert.Equal(1000, proposal.config.placements[1].x);
        Assert.Null(commands.Take());
        commands.Complete("Układ zapisany na obu urządzeniach.");
        Assert.False(commands.Editing);
        Assert.Equal("Układ zapisany na obu urządzeniach.", commands.Result);
        Assert.True(commands.RequestEdit());
    }

    [Fact]
    public void LayoutEditRefusesOverlapsBusyInputAndOversizedProposals()
    {
        var commands = new RuntimeCommands();
        Assert.True(commands.RequestEdit());
        Assert.False(commands.RequestEdit());
        // Confirming while input is busy ends the edit and leaves a message asking the user to
        // return to local control.
        commands.ConfirmEdit(idle: false);
        Assert.False(commands.Editing);
        Assert.StartsWith("Wróć do sterowania lokalnego", commands.Result);
        Assert.True(commands.Submit(Desk(Screen("left", 0, 0))));
        // Submit is accepted without an active edit. While that proposal is pending, a second
        // submit and a new edit request are both refused.
        Assert.False(commands.Submit(Desk(Screen("other", 0, 0))));
        Assert.False(commands.RequestEdit());
        commands.Complete("");
        var oversized = Desk(Enumerable.Range(0, 300).Select(i => Screen("display-" + i, i * 1000, 0)).ToArray());
        // Three hundred screens make a proposal that is refused, leaving nothing pending.
        Assert.False(commands.Submit(oversized));
        Assert.False(commands.Pending);
        Assert.Null(commands.Take());
    }

    [Fact]
    public void FileCommandIsHandedOnceToTheActiveConnectionOnly()
    {
        var files = new FileTransferCommands();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var send = new FileCommand("C:\\report.pdf", null);
        // Nothing is accepted before a connection is activated, and only one command waits at a
        // time.
        Assert.False(files.Submit(first, send));
        files.Activate(first);
        Assert.True(files.Submit(first, send));
        Assert.False(files.Submit(first, new FileCommand(null, "offer", Accept: true)));
        // Take for another connection gets nothing, while the active one gets the same instance
        // exactly once.
        Assert.Null(files.Take(second));
        Assert.Same(send, files.Take(first));
        Assert.Null(files.Take(first));
        // A newer connection drops what waited for the older one, and clearing the older keeps it.
        Assert.True(files.Submit(first, send));
        files.Activate(second);
        Assert.Null(files.Take(second));
        Assert.True(files.Submit(second, send));
        files.Clear(first);
        Assert.Same(send, files.Take(second));
        files.Clear(second);
        Assert.False(files.Submit(second, send));
    }
}
