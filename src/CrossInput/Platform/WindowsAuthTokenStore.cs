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
    public byte[]? Load() => WindowsIdentityStore.Read(path, entropy);

    public void Save(byte[] value) => WindowsIdentityStore.Write(path, entropy, value);

    /// <summary>Removes the stored value; a missing file is not an error.</summary>
    public void Clear() => File.Delete(path);
}
