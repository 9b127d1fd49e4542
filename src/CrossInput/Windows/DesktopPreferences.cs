/*
 * Loads and saves a small JSON settings record. Load returns defaults when the file is absent and
 * throws IOException for oversized files or unsupported versions; Save writes a temporary file,
 * then moves it over the target.
 */
using System.Text.Json;

namespace CrossInput.Windows;

internal sealed record DesktopPreferences(int Version = 1, bool StartMinimized = false, bool Natural = true) {
  internal static string FilePath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DualScreen", "app-v1", "windows-desktop-v1.json");
  public static DesktopPreferences Load(string path) {
    if (!System.IO.File.Exists(path)) return new();
    if (new System.IO.FileInfo(path).Length > 4096) throw new System.IO.IOException("Invalid desktop preferences");
    var loaded = JsonSerializer.Deserialize<DesktopPreferences>(System.IO.File.ReadAllBytes(path));
    // JSON null or any Version other than 1 is rejected.
    return loaded is { Version: 1 } ? loaded : throw new System.IO.IOException("Unsupported desktop preferences");
  }
  public void Save(string path) {
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
    var temporary = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
    // The uniquely named temporary file is moved over the target with overwrite; finally deletes
    // it if writing or moving failed.
    try { System.IO.File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this)); System.IO.File.Move(temporary, path, true); }
    finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
  }
}
