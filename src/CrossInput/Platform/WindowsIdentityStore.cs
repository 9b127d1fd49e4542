namespace CrossInput.Platform;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Keeps one secret per name in a file protected by DPAPI for the current user, and replaces it
/// only while it still holds the value the caller last saw.
/// </summary>
internal sealed class WindowsIdentityStore : IDisposable
{
    private readonly string path;
    private readonly byte[] entropy;
    // Every handle over the same file opens the same named mutex, so the read, compare and write
    // of one handle never interleave with another's, in this process or another.
    private readonly Mutex mutex;

    public WindowsIdentityStore(string? directory, string name)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DualScreen", "app-v1");
        Directory.CreateDirectory(directory);
        path = Path.Combine(Path.GetFullPath(directory), name + ".identity");
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes("CrossInput.WindowsIdentityStore\n" + name));
        var lockName = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
        mutex = new Mutex(false, @"Local\CrossInput.IdentityStore." + lockName);
    }

    /// <summary>Returns the stored bytes, unprotected, or null when nothing is stored.</summary>
    public byte[]? Load()
    {
        Enter();
        try { return Read(path, entropy); }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Writes value when expected matches the stored value: null for nothing stored, otherwise the
    /// SHA-256 of the stored bytes. Throws when it does not match or the write fails.
    /// </summary>
    public void CompareExchange(byte[]? expected, byte[] value)
    {
        Enter();
        try
        {
            var current = Read(path, entropy);
            try
            {
                if (expected is null)
                {
                    if (current is not null) throw new InvalidOperationException("Protected identity already exists");
                }
                else if (current is null || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(current), expected))
                {
                    throw new InvalidOperationException("Protected identity changed");
                }
            }
            finally
            {
                if (current is not null) CryptographicOperations.ZeroMemory(current);
            }
            Write(path, entropy, value);
        }
        finally { mutex.ReleaseMutex(); }
    }

    private void Enter()
    {
        // A holder that died mid-write never replaced the file, so its abandoned lock is taken
        // over as is.
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { }
    }

    /// <summary>Reads a DPAPI-protected file back, or null when it doesn't exist.</summary>
    internal static byte[]? Read(string path, byte[] entropy)
    {
        byte[] blob;
        try { blob = File.ReadAllBytes(path); }
        catch (FileNotFoundException) { return null; }
        return ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);
    }

    internal static void Write(string path, byte[] entropy, byte[] value)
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

    public void Dispose() => mutex.Dispose();
}
