/*
 * Tests for the app model built by Preview.Model, which appends every persisted settings object to
 * a list and can be told to refuse saves through an accept callback. The tests cover several
 * areas: the setup wizard, whose shown step is limited by the current facts and whose every move
 * is saved, and how a paired peer is accepted depending on whether setup holds it. They also cover
 * how platform pause and resume interact with the control gate and the saved pause intent, how
 * peer, preference and language choices are persisted, and the diagnostics JSON, including which
 * role's timings it reports.
 */
using System.Text.Json;

namespace QuameLia.Tests;

public class AppModelTests
{
    [Fact]
    public void SetupWizardMovesAsTheFactsAllowAndSavesEachStep()
    {
        var saved = new List<NativeSettings>();
        var model = Preview.Model(saved);
        // Ready with the chosen peer active, but not connected: a saved step 4 shows as step 2.
        model.Settings.setup_step = 4;
        // Without a session the facts value is 3, which caps the shown step at 2 whatever step was
        // saved.
        Assert.Equal(3, model.SetupFacts);
        Assert.Equal(2, model.SetupStep);
        model.Settings.setup_step = 0;
        model.SetupNext();
        model.SetupNext();
        // Only two of the three moves are saved (steps 1 and 2): the third is refused because the
        // facts do not yet allow step 3.
        model.SetupNext();
        Assert.Equal(new byte[] { 1, 2 }, saved.Select(s => s.setup_step));
        model.SetPreviewSession(Preview.Session(model));
        // With a preview session the facts rise to 15 and the wizard can go on to the final step.
        Assert.Equal(15, model.SetupFacts);
        model.SetupNext();
        model.SetupNext();
        Assert.Equal(4, model.SetupStep);
        // Step 4 cannot advance until its checks are done.
        Assert.False(model.SetupCanAdvance);
        model.SetupBack();
        // Going back is saved like going forward, so the history ends with 4 then 3.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 3 }, saved.Select(s => s.setup_step));
        // Losing the session takes the shown step back to the connection step.
        model.SetPreviewSession(null);
        Assert.Equal(2, model.SetupStep);
    }

    [Fact]
    public void CheckStepNeedsTheClipboardCheckOnlyWhileTheClipboardIsOn()
    {
        var saved = new List<NativeSettings>();
        var model = Preview.Model(saved);
        model.SetPreviewSession(Preview.Session(model));
        model.Settings.setup_step = 4;
        model.SetSetupChecks(pointer: true, keyboard: true);
        // Pointer and keyboard checks are not enough while the clipboard is enabled.
        Assert.False(model.SetupCanAdvance);
        model.Settings.clipboard_enabled = false;
        // Turning the clipboard off drops its check from the requirement.
        Assert.True(model.SetupCanAdvance);
        model.Settings.clipboard_enabled = true;
        model.SetSetupChecks(clipboard: true);
        Assert.True(model.SetupCanAdvance);
        model.SetupNext();
        // Finishing from step 4 saves once with setup_completed set and clears all three checks
        // for the next run.
        Assert.True(saved.Single().setup_completed);
        Assert.False(model.SetupPointerChecked || model.SetupKeyboardChecked || model.SetupClipboardChecked);
    }

    [Fact]
    public async Task SetupKeepsStepAndStaysOpenWhenSavingFails()
    {
        var accept = true;
        var saved = new List<NativeSettings>();
        var model = Preview.Model(saved, () => accept);
        await model.OpenSetupAsync();
        Assert.True(model.SetupVisible);
        accept = false;
        // With saving refused, the step stays at 0 instead of moving ahead of what is stored.
        model.SetupNext();
        Assert.Equal(0, model.Settings.setup_step);
        await model.DeferSetupAsync();
        // Deferring also depends on a successful save, so the wizard stays open.
        Assert.True(model.SetupVisible);
        accept = true;
        model.SetupNext();
        var count = saved.Count;
        await model.DeferSetupAsync();
        Assert.False(model.SetupVisible);
        // Once saves succeed, deferring closes the wizard and saves step 1 again.
        Assert.Equal(1, saved[^1].setup_step);
        Assert.True(saved.Count > count);
    }

    [Fact]
    public async Task PairedPeerIsRecordedAndStartsOnlyWhenNothingHoldsIt()
    {
        var accept = true;
        var saved = new List<NativeSettings>();
        var model = Preview.Model(saved, () => accept);
        var peer = new string('C', 64);
        // With nothing holding it, the peer is accepted, saved as selected and unpaused.
        Assert.True(model.AcceptPairedPeer(peer));
        Assert.Equal((peer, false), (saved[^1].selected_peer, saved[^1].paused));
        await model.OpenSetupAsync();
        // While setup is open the peer is not started: the call returns false and the saved
        // settings are paused.
        Assert.False(model.AcceptPairedPeer(peer));
        Assert.True(saved[^1].paused);
        Assert.Equal("Urządzenia sparowane. Połączenie wstrzymane.", model.Message);
        await model.DeferSetupAsync();
        accept = false;
        // With saving refused, the call still returns false and the in-memory settings stay
        // paused.
        Assert.False(model.AcceptPairedPeer(peer));
        Assert.True(model.Settings.paused);
    }

    [Fact]
    public async Task PlatformPauseAndResumeFollowThePresentationSequence()
    {
        var model = Preview.Model([]);
        // Everything else is ready, so only the refusing licence gate keeps start closed.
        Assert.True(model.Gate.Available);
        Assert.False(model.Account.License.Access.Allows(1));
        // Start stays closed only because the licence gate refuses access.
        Assert.False(model.CanStart);
        var ticket = model.Gate.Action(ControlGate.Pause);
        Assert.True(model.Gate.Valid(ticket));
        model.Settings.paused = false;
        model.PlatformPause();
        // Pausing with PlatformControl invalidates a gate ticket issued before it.
        model.PlatformPause(ControlGate.PlatformControl);
        Assert.False(model.Gate.Valid(ticket));
        Assert.False(model.CanStart);
        model.PlatformResume();
        Assert.False(model.Gate.ResumePending);
        // Only a resume for PlatformControl sets a pending resume; the call without it at the line
        // above does not.
        model.PlatformResume(ControlGate.PlatformControl);
        Assert.True(model.Gate.ResumePending);
        // The in-memory paused flag is set by the platform pause even though it was cleared just
        // before.
        Assert.True(model.Settings.paused);
        Assert.False(model.Busy);
        await model.PauseAsync(true);
        // After an explicit pause through PauseAsync, a later platform resume leaves nothing
        // pending.
        model.PlatformResume();
        Assert.False(model.Gate.ResumePending);
    }

    [Fact]
    public void PlatformPauseKeepsTheSavedIntentAndResumesOnlyWantedControl()
    {
        // A resume is pending only when auto_connect is on and the user had not paused.
        static bool ResumesAfterPlatformPause(List<NativeSettings> saved, bool autoConnect, bool paused)
        {
            var model = Preview.Model(saved);
            model.Settings.auto_connect = autoConnect;
            model.Settings.paused = paused;
            model.PlatformPause();
            Assert.True(model.Settings.paused);
            model.PlatformResume();
            return model.Gate.ResumePending;
        }
        var saved = new List<NativeSettings>();
        Assert.True(ResumesAfterPlatformPause(saved, autoConnect: true, paused: false));
        Assert.False(ResumesAfterPlatformPause(saved, autoConnect: false, paused: false));
        Assert.False(ResumesAfterPlatformPause(saved, autoConnect: true, paused: true));
        // The platform pause changes only in-memory settings, so none of the three models saved
        // anything.
        Assert.Empty(saved);
    }

    [Fact]
    public async Task PeerChoicePreferencesAndLanguageArePersisted()
    {
        var saved = new List<NativeSettings>();
        var model = Preview.Model(saved);
        var other = new string('C', 64);
        model.Settings.setup_step = 3;
        // Choosing a different peer resets the wizard to step 1 and saves a paused state.
        await model.SelectPeerAsync(other);
        Assert.Equal(other, saved[^1].selected_peer);
        Assert.Equal(1, saved[^1].setup_step);
        Assert.True(saved[^1].paused);
        model.Settings.setup_step = 3;
        await model.SelectPeerAsync(other);
        // Choosing the already selected peer keeps the saved step 3.
        Assert.Equal(3, saved[^1].setup_step);
        await model.SavePreferencesAsync(autoConnect: false, clipboardEnabled: false);
        Assert.False(saved[^1].auto_connect);
        Assert.False(saved[^1].clipboard_enabled);
        // Options left out of the call keep their earlier values, so clipboard_enabled stays
        // false.
        await model.SavePreferencesAsync(autoConnect: true);
        Assert.True(saved[^1].auto_connect);
        Assert.False(saved[^1].clipboard_enabled);
        await model.SaveLanguageAsync("en");
        Assert.Equal("en", saved[^1].language);
        var count = saved.Count;
        var message = model.Message;
        await model.SaveLanguageAsync("de");
        // The language "de" is refused: nothing is saved, and both the language and the message
        // are unchanged.
        Assert.Equal(count, saved.Count);
        Assert.Equal("en", model.Settings.language);
        Assert.Equal(message, model.Message);
    }

    [Fact]
    public void DiagnosticsNameTheStateAndNeverThePairingCode()
    {
        var model = Preview.Model([]);
        model.SetPreviewSession(Preview.Session(model));
        model.SetPreviewPairing(new("compare", new('A', 64), "123456"));
        var text = model.Diagnostics();
        using var report = JsonDocument.Parse(text);
        Assert.Equal(model.Status, report.RootElement.GetProperty("status").GetString());
        Assert.Equal("connected", report.RootElement.GetProperty("pairing").GetString());
        Assert.True(report.RootElement.GetProperty("actively_connected").GetBoolean());
        // The pairing state is reported only as its name; the six-digit code never appears in the
        // text.
        Assert.DoesNotContain("123456", text);
    }

    [Fact]
    public void DiagnosticsReportOnlyTheTimingsOfTheCurrentRole()
    {
        var model = Preview.Model([]);
        model.SetPreviewSession(Preview.Session(model, "sending"));
        using (var sending = JsonDocument.Parse(model.Diagnostics()))
        {
            Assert.Equal("remote-mac", sending.RootElement.GetProperty("role_context").GetString());
            // In the sending role the injection delay is null, while capture-to-queue carries the
            // session value.
            Assert.Equal(JsonValueKind.Null, sending.RootElement.GetProperty("injection_delay_ms").ValueKind);
            Assert.Equal(0.04, sending.RootElement.GetProperty("capture_to_queue_ms").GetDouble());
        }
        model.SetPreviewSession(Preview.Session(model, "active"));
        using var receiving = JsonDocument.Parse(model.Diagnostics());
        Assert.Equal("receiving", receiving.RootElement.GetProperty("role_context").GetString());
        // In the receiving role the values swap: the injection delay is reported and
        // capture-to-queue is null.
        Assert.Equal(0.08, receiving.RootElement.GetProperty("injection_delay_ms").GetDouble());
        Assert.Equal(JsonValueKind.Null, receiving.RootElement.GetProperty("capture_to_queue_ms").ValueKind);
    }
}
