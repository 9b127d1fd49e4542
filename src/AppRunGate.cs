/// <summary>
/// Wraps one native gate handle, created with the instance and released in Dispose. Action records
/// an action byte and returns the gate's current ticket, which Valid later checks; Suspend and
/// Restore take a reason byte.
/// </summary>
internal sealed class AppRunGate : IDisposable {
    readonly IntPtr handle = AppNative.ci_app_gate_new();

    public ulong Action(byte action) {
        AppNative.ci_app_gate_action(handle, action);
        return AppNative.ci_app_gate_ticket(handle);
    }
    public bool Valid(ulong ticket) => AppNative.ci_app_gate_valid(handle, ticket);
    public void Suspend(byte reason, bool intent) => AppNative.ci_app_gate_suspend(handle, reason, intent);
    public void Restore(byte reason) => AppNative.ci_app_gate_restore(handle, reason);
    public bool ResumePending => AppNative.ci_app_gate_resume_pending(handle);
    public bool Available => AppNative.ci_app_gate_available(handle);
    public void Dispose() => AppNative.ci_app_gate_free(handle);
}
