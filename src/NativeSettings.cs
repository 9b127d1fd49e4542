/*
 * Holds app settings whose lower-case property names become the JSON keys, and leaves reading and
 * writing that JSON to native code. LoadForLaunch reports a first run when the file is absent
 * before loading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record NativeSettings {
    public int version { get; set; } = Native.CI_SETTINGS_VERSION;
    public string? selected_peer { get; set; }
    public string[] outbound_peers { get; set; } = Array.Empty<string>();
    public string[] windows_peers { get; set; } = Array.Empty<string>();
    public bool auto_connect { get; set; } = true;
    public bool paused { get; set; }
    public string modifier_policy { get; set; } = DisplayContracts.ModifierPolicyValue(DisplayContracts.DefaultWindowsModifierPolicy);
    public uint scroll_scale_permille { get; set; } = Native.CI_DEFAULT_SCROLL_SCALE_PERMILLE;
    public bool clipboard_enabled { get; set; } = true;
    public byte setup_step { get; set; }
    public bool setup_completed { get; set; }
    public string language { get; set; } = "auto";

    internal static (NativeSettings Settings, bool FirstRun) LoadForLaunch(string path) {
        var firstRun = !File.Exists(path);
        return (Load(path), firstRun);
    }

    public static NativeSettings Load(string path) {
        // Native load fills this buffer with the JSON text and returns its length; zero or less
        // means the settings could not be read, and an IOException is raised.
        var output = new byte[16385];
        var bytes = AppNative.ci_app_settings_load(path, output, (nuint)output.Length);
        if (bytes <= 0) {
            throw new IOException("Settings invalid or unavailable; original file preserved");
        }
        return JsonSerializer.Deserialize<NativeSettings>(output.AsSpan(0, checked((int)bytes))) ?? throw new IOException();
    }
    public void Save(string path) {
        // Serializes all properties, defaults included, and throws when the native save reports
        // failure.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        if (!AppNative.ci_app_settings_save(path, bytes, (nuint)bytes.Length)) {
            throw new IOException("Settings could not be saved");
        }
    }
}
