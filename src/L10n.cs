/*
 * Picks Polish or English and translates Polish source strings through an embedded English
 * dictionary, returning the source when no entry exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

static class L10n {
    static readonly Dictionary<string,string> english = Read();
    internal static string Language { get; private set; } = Resolve("auto");
    /// <summary>
    /// An explicit "pl" or "en" wins; otherwise a culture such as "pl-PL" gives "pl" and "de-DE"
    /// gives "en".
    /// </summary>
    internal static string Resolve(string requested, string? system = null) => requested is "pl" or "en" ? requested
        : (system ?? CultureInfo.CurrentUICulture.Name).StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "pl" : "en";
    internal static void Configure(string requested) => Language = Resolve(requested);
    static Dictionary<string,string> Read() {
        using var stream = typeof(L10n).Assembly.GetManifestResourceStream("QuameLia.English.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string,string>>(stream) ?? new();
    }
    internal static string T(string source) => Language == "pl" ? source : english.GetValueOrDefault(source, source);
    /// <summary>
    /// Placeholders like {0} take the argument at that index, and out-of-range ones stay as
    /// written, so "{0} z {2}" with one argument 5 becomes "5 z {2}" in Polish.
    /// </summary>
    internal static string Format(string source, params object[] arguments) =>
        Regex.Replace(T(source), @"\{([0-9]+)\}", m => int.TryParse(m.Groups[1].Value, out var i) && i < arguments.Length ? Convert.ToString(arguments[i], CultureInfo.CurrentCulture) ?? "" : m.Value);
}
