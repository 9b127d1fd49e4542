namespace CrossInput.Platform;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Keeps one secret per origin and purpose in a file protected by DPAPI for the current user.
/// </summary>
internal sealed class WindowsAuthTokenStore : IAccountTokenStore
{
    private readonly string path;
    private readonly byte[] entropy;

    public WindowsAuthTokenStore(string origin, string? directory, string purpose)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DualScreen", "app-v1");
        Directory.CreateDirectory(directory);
        // The origin is not a safe file name, so the file is named after a digest of origin and
        // purpose; the same digest is the DPAPI entropy, which ties each file to its slot.
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(origin + "\n" + purpose));
        path = Path.Combine(directory, "token-" + Convert.ToHexStringLower(entropy) + ".bin");
    }

    /// <summary>Returns the stored bytes, unprotected, or null when nothing is stored.</summary>
    public byte[]? Load()
    {
        byte[] blob;
        try { blob = File.ReadAllBytes(path); }
        catch (FileNotFoundException) { return null; }
        return ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);
    }

    public void Save(byte[] value)
    {
        var blob = ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);
        // The new file is complete and flushed before it takes the old one's place, so a crash
        // leaves either the old value or the new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(blob);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }

    /// <summary>Removes the stored value; a missing file is not an error.</summary>
    public void Clear() => File.Delete(path);
}
