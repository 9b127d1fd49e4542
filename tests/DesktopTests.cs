/*
 * Tests Windows start-with-system behaviour and session notifications using an in-memory startup
 * task. FakeStartupTask counts enable requests and disables, so each test can check whether
 * StartupTaskPolicy.SetAsync touched the task at all. The flag that SetAsync returns tells whether
 * the task ends up on. WorkspaceNotifications is driven with raw session and power codes, and its
 * callback output is collected as (category, restored) pairs.
 */
using CrossInput.Windows;

namespace QuameLia.Tests;

public class DesktopTests
{
    /// <summary>
    /// Keeps a mutable state that starts at the given value. RequestEnableAsync switches it to
    /// granted, so a test can make the system answer a request with a refusal.
    /// </summary>
    sealed class FakeStartupTask(PackagedStartupState state, PackagedStartupState granted = PackagedStartupState.Enabled) : IPackagedStartupTask
    {
        internal int Requests { get; private set; }
        internal int Disables { get; private set; }

        public Task<PackagedStartupState> ReadAsync() => Task.FromResult(state);

        public Task<PackagedStartupState> RequestEnableAsync()
        {
            Requests++;
            state = granted;
            return Task.FromResult(state);
        }

        public Task DisableAsync()
        {
            Disables++;
            state = PackagedStartupState.Disabled;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task StartWithWindowsTurnsTheTaskOnAndOff()
    {
        var task = new FakeStartupTask(PackagedStartupState.Disabled);
        Assert.True(await StartupTaskPolicy.SetAsync(task, true));
        Assert.Equal(1, task.Requests);
        Assert.False(await StartupTaskPolicy.SetAsync(task, false));
        Assert.Equal(1, task.Disables);
        // The executable path is wrapped in double quotes and followed by --background, so a path
        // with spaces stays one argument.
        Assert.Equal("\"C:\\Program Files\\GCmesh\\QuameLia.exe\" --background", StartupRegistration.Command("C:\\Program Files\\GCmesh\\QuameLia.exe"));
    }

    [Fact]
    public async Task StartupLeavesUserAndPolicyChoicesAlone()
    {
        foreach (var state in new[] { PackagedStartupState.DisabledByUser, PackagedStartupState.DisabledByPolicy })
        {
            var blocked = new FakeStartupTask(state);
            Assert.False(await StartupTaskPolicy.SetAsync(blocked, true));
            Assert.Equal(0, blocked.Requests);
        }
        var policy = new FakeStartupTask(PackagedStartupState.EnabledByPolicy);
        Assert.True(await StartupTaskPolicy.SetAsync(policy, false));
        Assert.Equal(0, policy.Disables);
        // A request that the system answers with DisabledByUser reports false, even though a
        // request was made.
        Assert.False(await StartupTaskPolicy.SetAsync(new FakeStartupTask(PackagedStartupState.Disabled, PackagedStartupState.DisabledByUser), true));
        // A path containing a quote, or one that is only whitespace, is refused instead of
        // producing a broken command line.
        Assert.Throws<ArgumentException>(() => StartupRegistration.Command("C:\\a\"b.exe"));
        Assert.Throws<ArgumentException>(() => StartupRegistration.Command(" "));
    }

    [Fact]
    public void SessionRestoreIsReportedOnlyOnceLockAndDisconnectHaveCleared()
    {
        var events = new List<(byte Category, bool Restored)>();
        var notifications = new WorkspaceNotifications((category, restored) => events.Add((category, restored)));
        notifications.Session(7);
        notifications.Session(2);
        notifications.Session(8);
        notifications.Session(1);
        // Each sequence yields two not-restored reports and then one restored report for category
        // 2, so the restore is announced once, at the end.
        Assert.Equal([(2, false), (2, false), (2, true)], events);
        events.Clear();
        notifications.Session(4);
        notifications.Session(6);
        notifications.Session(3);
        notifications.Session(8);
        Assert.Equal([(2, false), (2, false), (2, true)], events);
        events.Clear();
        notifications.Power(4);
        notifications.Power(7);
        notifications.Power(6);
        notifications.Power(10);
        // Four power codes produce three reports, so one code is ignored: category 1 goes down and
        // comes back, then category 4 goes down.
        Assert.Equal([(1, false), (1, true), (4, false)], events);
    }
}
