/*
 * Supplies version metadata for the running app. It prefers a build-info.json beside the
 * executable and falls back to the entry assembly's attributes, with localized placeholder text.
 * Current is loaded once, on first use.
 */
using System.Reflection;
using System.Text.Json;
using Windows.ApplicationModel;

internal sealed record BuildInformation(string Version, string Build, string BuildDateUtc) {
    public static BuildInformation Current { get; } = Load(AppContext.BaseDirectory);
    /// <summary>
    /// For example, Version 2.1.0 and Build 57 give "2.1.0 (build 57)".
    /// </summary>
    public string Label => Version + " (build " + Build + ")";
    internal static BuildInformation Load(string directory) {
        try {
            var path = Path.Combine(directory, "build-info.json");
            // A missing file makes Length throw FileNotFoundException, which is an IOException, so
            // it also reaches the fallback; files over 4096 bytes are skipped unread.
            if (new FileInfo(path).Length <= 4096) {
                var value = JsonSerializer.Deserialize<BuildInformation>(File.ReadAllText(path), new JsonSerializerOptions {
                    PropertyNameCaseInsensitive = true
                });
                if (value is not null && !string.IsNullOrWhiteSpace(value.Version) &&
                    !string.IsNullOrWhiteSpace(value.Build) && DateTimeOffset.TryParse(value.BuildDateUtc, out _))
                    return value;
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {}
        var assembly = Assembly.GetEntryAssembly();
        return new(assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? L10n.T("Nieznana"),
            assembly?.GetName().Version?.ToString() ?? L10n.T("Nieznany"), L10n.T("Brak metadanych kompilacji"));
    }
}
