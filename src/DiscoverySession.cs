/*
 * Runs DNS-SD discovery and tracks at most one outbound attempt or live session through the shared
 * cancellation handle, all under one lock. A discovery epoch is captured when a host is picked or
 * a session begins; the 100 ms timer and the network-change callback cancel the tracked handle
 * once that epoch moves. Connect resolves a host and dials it, BeginConnection and EndConnection
 * bracket an established session, and Interrupt cancels whichever is active.
 */
using System.Text;
using System.Net.NetworkInformation;
using CrossInput.Platform;

internal sealed class DiscoverySession : IDisposable {
    IntPtr handle, cancellation;
    ulong sessionEpoch;
    readonly WindowsNetworkMonitor monitor;
    readonly System.Threading.Timer timer;
    readonly object sync = new();
    public DiscoverySession(string id, IntPtr server, bool advertise) {
        // Without advertising, no id is published and the role byte and port are zero.
        handle = DiscoveryNative.ci_discovery_new(advertise ? id : null, advertise ? (byte)2 : (byte)0,
            advertise ? DiscoveryNative.ci_server_local_port(server) : (ushort)0, DiscoveryNative.ci_server_supports_ipv6(server));
        if (handle == IntPtr.Zero) throw new InvalidOperationException("DNS-SD could not start");
        monitor = new(NetworkChanged);
        timer = new(_ => {
            lock (sync) {
                if (handle != IntPtr.Zero && cancellation != IntPtr.Zero &&
                    sessionEpoch != DiscoveryNative.ci_discovery_epoch(handle))
                    DiscoveryNative.ci_connect_attempt_cancel(cancellation);
            }
        }, null, 100, 100);
    }
    public ulong Epoch { get { lock (sync) return handle == IntPtr.Zero ? 0UL : DiscoveryNative.ci_discovery_epoch(handle); } }
    void NetworkChanged() {
        lock (sync) {
            if (handle == IntPtr.Zero) return;
            DiscoveryNative.ci_discovery_network_changed(handle);
            if (cancellation != IntPtr.Zero) DiscoveryNative.ci_connect_attempt_cancel(cancellation);
        }
    }
    public IntPtr Connect(IntPtr client, string peer, Func<bool> allowed) {
        string host;
        IntPtr attempt;
        lock (sync) {
            if (handle == IntPtr.Zero || cancellation != IntPtr.Zero || !allowed()) return IntPtr.Zero;
            var value = new byte[256];
            // Picks the next candidate host for the peer into a 256-byte buffer and records the
            // epoch it was chosen in; a result of zero or less means there is no host.
            if (DiscoveryNative.ci_discovery_next(handle, peer, value, (nuint)value.Length, out sessionEpoch) <= 0) return IntPtr.Zero;
            host = Encoding.UTF8.GetString(value).TrimEnd('\0');
            // Storing the attempt in cancellation makes later Connect calls return early and lets
            // the timer, network changes or Interrupt cancel this attempt.
            cancellation = attempt = DiscoveryNative.ci_connect_attempt_new();
            if (attempt == IntPtr.Zero) return IntPtr.Zero;
        }
        IntPtr connection = IntPtr.Zero;
        try {
            // Dialing happens outside the lock so cancellation can run while it blocks; afterwards
            // the host is revalidated against the recorded epoch and a stale connection is freed.
            connection = DiscoveryNative.ci_client_connect_attempt(client, host, attempt);
            lock (sync) {
                if (!allowed() || handle == IntPtr.Zero || !DiscoveryNative.ci_discovery_valid(handle, peer, host, sessionEpoch)) {
                    if (connection != IntPtr.Zero) Native.ci_connection_free(connection);
                    connection = IntPtr.Zero;
                }
            }
            return connection;
        } finally {
            lock (sync) {
                DiscoveryNative.ci_connect_attempt_free(attempt);
                cancellation = IntPtr.Zero;
            }
        }
    }
    public ulong BeginConnection(IntPtr connection) {
        lock (sync) {
            // Throws while an attempt or another session still holds the cancellation slot.
            if (cancellation != IntPtr.Zero) throw new InvalidOperationException("A session is already active");
            cancellation = DiscoveryNative.ci_connection_cancellation(connection);
            if (cancellation == IntPtr.Zero) throw new InvalidOperationException("Cannot monitor session cancellation");
            sessionEpoch = DiscoveryNative.ci_discovery_epoch(handle);
            return sessionEpoch;
        }
    }
    public void EndConnection() {
        lock (sync) {
            if (cancellation != IntPtr.Zero) DiscoveryNative.ci_connect_attempt_free(cancellation);
            cancellation = IntPtr.Zero;
        }
    }
    public void Interrupt() { lock (sync) if (cancellation != IntPtr.Zero) DiscoveryNative.ci_connect_attempt_cancel(cancellation); }
    public string Snapshot() {
        lock (sync) {
            // Snapshot text is limited to 256 KiB; an empty or failed result yields an empty JSON
            // object.
            var value = new byte[256 * 1024];
            var size = DiscoveryNative.ci_discovery_snapshot(handle, value, (nuint)value.Length);
            return size > 0 ? Encoding.UTF8.GetString(value, 0, checked((int)size)) : "{}";
        }
    }
    public void Dispose() {
        monitor.Dispose();
        timer.Dispose();
        lock (sync) {
            EndConnection();
            if (handle != IntPtr.Zero) DiscoveryNative.ci_discovery_free(handle);
            handle = IntPtr.Zero;
        }
    }
}
