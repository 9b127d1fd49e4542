/*
 * Tests the settings and desktop-preference files: creation on first run, round trips through
 * Save, and refusal of broken, oversized or other-version files without changing them.
 */
using System.Text.Json;
using CrossInput.Windows;

namespace QuameLia.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsAreCreatedOnFirstRunAndKeptAcrossSaves()
    {
        using var directory = new TempDirectory();
        var path = Path.Combine(directory.Path, "app-v1", "settings-v1.json");
        // The first launch creates the file, including its missing app-v1 folder, fills it with
        // default settings and reports firstRun.
        var (created, firstRun) = NativeSettings.LoadForLaunch(path);
        Assert.True(firstRun);
        Assert.True(File.Exists(path));
        Assert.Equal(JsonSerializer.Serialize(new NativeSettings()), JsonSerializer.Serialize(created));
        var peer = new string('A', 64);
        var changed = created with { selected_peer = peer, windows_peers = [peer], auto_connect = false, paused = true, clipboard_enabled = false, setup_step = 3, language = "en" };
        changed.Save(path);
        var (loaded, again) = NativeSettings.LoadForLaunch(path);
        Assert.False(again);
        Assert.Equal(JsonSerializer.Serialize(changed), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void BrokenSettingsFileIsRefusedAndLeftAsItWas()
    {
        using var directory = new TempDirectory();
        var path = Path.Combine(directory.Path, "settings-v1.json");
        File.WriteAllText(path, "{\"version\":1,\"selected_peer\":");
        var before = File.ReadAllBytes(path);
        // An unreadable file throws IOException and is left byte for byte as it was.
        Assert.Throws<IOException>(() => NativeSettings.LoadForLaunch(path));
        Assert.Equal(before, File.ReadAllBytes(path));
        // Save does not create a missing directory; it throws IOException instead.
        Assert.Throws<IOException>(() => new NativeSettings().Save(Path.Combine(directory.Path, "missing", "settings-v1.json")));
    }

    [Fact]
    public void DesktopPreferencesSaveLoadAndRefuseOtherVersions()
    {
        using var directory = new TempDirectory();
        var path = Path.Combine(directory.Path, "app-v1", "windows-desktop-v1.json");
        // A missing preferences file loads as the defaults.
        Assert.Equal(new DesktopPreferences(), DesktopPreferences.Load(path));
        var chosen = new DesktopPreferences(StartMinimized: true, Natural: false);
        chosen.Save(path);
        Assert.Equal(chosen, DesktopPreferences.Load(path));
        // Only the preferences file remains in the folder after saving.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // A file of another version, a JSON null, and a valid file padded with 4096 spaces are
        // each refused.
        foreach (var text in new[] { "{\"Version\":2,\"StartMinimized\":true,\"Natural\":false}", "null", "{\"Version\":1}" + new string(' ', 4096) })
        {
            File.WriteAllText(path, text);
            Assert.Throws<IOException>(() => DesktopPreferences.Load(path));
        }
    }
}
