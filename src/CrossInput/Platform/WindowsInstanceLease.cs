namespace CrossInput.Platform;

/// <summary>
/// Held while this instance runs; construction throws when another instance in this session
/// already holds the lease of the same name.
/// </summary>
internal sealed class WindowsInstanceLease : IDisposable
{
    private readonly Mutex mutex;

    public WindowsInstanceLease(string name)
    {
        mutex = new Mutex(true, @"Local\CrossInput.Instance." + name, out var created);
        if (created) return;
        mutex.Dispose();
        throw new InvalidOperationException("Another instance is already running");
    }

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
