/*
 * Runs one interactive pairing exchange over native calls. Run blocks inside ci_pair_compare while
 * native code invokes a prompt callback. Approve and Cancel answer from other threads, and
 * everything is coordinated on one lock against a 120-second deadline fixed at construction. An
 * endpoint prompt starts a discovery advertisement, and a comparison prompt publishes the peer and
 * code, then waits for a decision.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

internal sealed record PairViewState(string Stage, string PublicPeer = "", string Code = "");
/// <summary>
/// Uppercase hex only: a 64-character peer with lowercase letters fails, as does a code that is not
/// exactly six digits.
/// </summary>
internal sealed record PairComparison(string peer, string code) { public bool IsValid => peer is { Length: 64 } && peer.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') && code is { Length: 6 } && code.All(c => c is >= '0' and <= '9'); }
internal sealed class WindowsPairOperation : IDisposable
{
    private readonly Action<PairViewState> publish; private bool cancelled; private bool? approval; private bool waitingApproval; private readonly object sync = new();
    private readonly nint control = AppNative.ci_pair_control_new(); private readonly DateTime deadline = DateTime.UtcNow.AddSeconds(120);
    public WindowsPairOperation(Action<PairViewState> publish) => this.publish = publish;
    /// <summary>
    /// A decision is accepted only while a comparison is pending and only once. Early, repeated or
    /// post-cancel calls are ignored.
    /// </summary>
    public void Approve(bool value) { lock (sync) { if (!waitingApproval || approval is not null || cancelled) return; approval = value; Monitor.PulseAll(sync); } }
    /// <summary>
    /// Cancel also signals the native control so the blocking native call can stop, and it wakes
    /// the waiting callback.
    /// </summary>
    public void Cancel() { lock (sync) { cancelled = true; AppNative.ci_pair_control_cancel(control); Monitor.PulseAll(sync); } }
    public string? Run(WindowsVault vault, string? expectedPeer = null, string? address = null)
    {
        nint advertisement = 0;
        var prompt = new PairingNative.Prompt((_, kind, value, _, _) =>
        {
            lock (sync)
            {
                // Returning false declines the prompt. Cancellation and expiry are checked under
                // the lock on every callback.
                if (cancelled || DateTime.UtcNow >= deadline) return false;
                if (kind == 4)
                {
                    var text = Marshal.PtrToStringUTF8(value);
                    if (text is null || !System.Net.IPEndPoint.TryParse(text, out var advertised)) return false;
                    // The advertisement handle is kept in a captured local so the finally block in
                    // Run frees it.
                    advertisement = DiscoveryNative.ci_discovery_new(vault.DeviceId, 4, (ushort)advertised.Port, advertised.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                    if (advertisement == 0) return false;
                    publish(new PairViewState("waiting"));
                    return true;
                }
                if (kind != 5) return false;
                PairComparison? comparison;
                // Malformed or null text declines the prompt instead of letting an exception
                // escape into the native caller.
                try { comparison = JsonSerializer.Deserialize<PairComparison>(Marshal.PtrToStringUTF8(value) ?? ""); } catch (JsonException) { return false; }
                if (comparison?.IsValid != true || (expectedPeer is not null && comparison.peer != expectedPeer)) return false;
                waitingApproval = true; publish(new PairViewState("compare", comparison.peer, comparison.code));
                while (approval is null && !cancelled && DateTime.UtcNow < deadline) Monitor.Wait(sync, 100);
                // The comparison is accepted only if it was approved and, at this moment, is
                // neither cancelled nor expired.
                waitingApproval = false; return approval == true && !cancelled && DateTime.UtcNow < deadline;
            }
        });
        try
        {
            var buffer = new byte[65];
            var code = address is null
                ? AppNative.ci_pair_compare(vault.Handle, "auto:49056", expectedPeer, true, 0, prompt, buffer, (nuint)buffer.Length, control)
                : AppNative.ci_pair_compare(vault.Handle, address, expectedPeer, false, 0, prompt, buffer, (nuint)buffer.Length, control);
            // Keeps the delegate reachable until the native call returns, since native code may
            // invoke it throughout.
            GC.KeepAlive(prompt);
            // Only a result of 64 counts as success. The first 64 buffer bytes are then decoded as
            // UTF-8.
            return code == 64 ? System.Text.Encoding.UTF8.GetString(buffer, 0, 64) : null;
        }
        finally { if (advertisement != 0) DiscoveryNative.ci_discovery_free(advertisement); }
    }
    /// <summary>
    /// Freeing under the lock keeps it from overlapping a concurrent Cancel on the same control.
    /// </summary>
    public void Dispose() { lock (sync) AppNative.ci_pair_control_free(control); }
}
