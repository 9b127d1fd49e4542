/*
 * Bridges a native vault to a protected identity store: native code reads and writes the identity
 * blob through two managed callbacks, held in fields so they stay reachable. Dispose frees the
 * native handle, keeps the delegates alive until then, and disposes the store.
 */
namespace CrossInput.Platform;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>Owns the native Vault handle and its interop callbacks.</summary>
internal sealed class WindowsVault : IDisposable
{
    private readonly WindowsIdentityStore store;
    private readonly PairingNative.Load load;
    private readonly PairingNative.Save save;

    public IntPtr Handle { get; }

    public WindowsVault(WindowsIdentityStore store)
    {
        this.store = store;
        load = Load;
        save = Save;
        Handle = PairingNative.ci_vault_open("windows", IntPtr.Zero, load, save);
        // The store is disposed here because Dispose never runs when the constructor throws.
        if (Handle == IntPtr.Zero)
        {
            store.Dispose();
            throw new IOException("Protected identity unavailable or invalid");
        }
    }

    private IntPtr Load(IntPtr context, IntPtr output, nuint capacity)
    {
        try
        {
            var bytes = store.Load();
            // Returns -2 when nothing is stored, -1 when the buffer is too small or loading
            // throws, else the byte count.
            if (bytes is null) return -2;
            try
            {
                if ((uint)bytes.Length > capacity) return -1;
                Marshal.Copy(bytes, 0, output, bytes.Length);
                return (nint)bytes.Length;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch { return -1; }
    }

    private bool Save(IntPtr context, IntPtr expected, IntPtr bytes, nuint size)
    {
        // Rejects empty blobs or ones over 262144 bytes before allocating.
        if (size is < 1 or > 262144) return false;
        var blob = new byte[(int)size];
        try
        {
            Marshal.Copy(bytes, blob, 0, blob.Length);
            // A null expected pointer passes null as the prior value; otherwise 32 bytes are read
            // from it.
            byte[]? oldBytes = expected == IntPtr.Zero ? null : new byte[32];
            if (oldBytes is not null) Marshal.Copy(expected, oldBytes, 0, 32);
            store.CompareExchange(oldBytes, blob);
            return true;
        }
        catch { return false; }
        finally { CryptographicOperations.ZeroMemory(blob); }
    }

    public string DeviceId
    {
        get
        {
            var buffer = new byte[65];
            // Expects exactly 64 bytes written into the 65-byte buffer; any other result throws.
            if (PairingNative.ci_vault_device_id(Handle, buffer, (UIntPtr)buffer.Length) != 64)
            {
                throw new IOException();
            }
            return Encoding.UTF8.GetString(buffer, 0, 64);
        }
    }

    public void Dispose()
    {
        PairingNative.ci_vault_free(Handle);
        GC.KeepAlive(load);
        GC.KeepAlive(save);
        store.Dispose();
    }
}
