/*
 * Defines the serialized desk-layout records and coordinates one layout edit across threads.
 * RuntimeCommands moves a draft from 0 (none) to 1 (requested) to 2 (ready). Submit then parks the
 * layout as a proposal for a single Take, and Complete records the outcome and resets both flags.
 */
using System.Text.Json;
using System.Threading;

internal sealed record DeskIdentity(string device_id, string display_id);
internal sealed record DeskPlacement(DeskIdentity display, int x, int y,
    uint? virtual_width = null, uint? virtual_height = null);
internal sealed record DeskConfiguration(
    int version, DeskPlacement[] placements, string modifier_policy,
    uint scroll_scale_permille);
internal sealed record SharedDesk(int version, ulong source_generation,
    ulong target_generation, DeskConfiguration config, bool proposal = false);
internal sealed record SessionScreen(string DeviceId, string DisplayId, string Name,
    uint Width, uint Height, uint ScaleMilli);
internal sealed record WindowsSourceOptions(bool Natural)
{
    /// <summary>
    /// The checked cast throws OverflowException for usages outside 0–65535.
    /// </summary>
    public int MapPhysicalUsage(int usage) => Native.ci_map_source_modifier(
        checked((ushort)usage), 0, Native.CI_LEFT, Natural ? (byte)0 : (byte)1);
}

internal sealed class RuntimeCommands
{
    private byte[]? pending;
    private int editing, draftState;
    public bool Pending => Volatile.Read(ref editing) != 0;
    public bool DraftRequested => Volatile.Read(ref draftState) == 1;
    public bool DraftReady => Volatile.Read(ref draftState) == 2;
    public bool Editing => Pending || Volatile.Read(ref draftState) != 0;
    public bool RequestEdit()
    {
        // The compare-exchange lets only one caller open a draft, and only while no submission is
        // pending.
        if (Pending || Interlocked.CompareExchange(ref draftState, 1, 0) != 0) return false;
        Result = "";
        return true;
    }
    public void ConfirmEdit(bool idle)
    {
        // Acts only on a requested draft: idle makes it ready, otherwise it returns to 0 with a
        // status message.
        if (Interlocked.CompareExchange(ref draftState, idle ? 2 : 0, 1) == 1 && !idle)
            Result = "Wróć do sterowania lokalnego na obu komputerach i zwolnij klawisze oraz przyciski przed edycją.";
    }
    public void EndEdit() => Interlocked.Exchange(ref draftState, 0);
    public bool Submit(SharedDesk desk)
    {
        var proposal = desk with { proposal = true };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(proposal);
        // Oversized payloads are rejected before the flag is claimed, so they never block later
        // submissions.
        if (bytes.Length > 16350 || Interlocked.CompareExchange(ref editing, 1, 0) != 0)
            return false;
        Result = "Oczekiwanie na potwierdzenie układu…";
        Interlocked.Exchange(ref pending, bytes);
        return true;
    }
    /// <summary>
    /// Each payload is handed out once; later calls get null.
    /// </summary>
    public byte[]? Take() => Interlocked.Exchange(ref pending, null);
    public void Complete(string result)
    {
        Result = result;
        // The payload is cleared before the flag is released, so a Submit right after cannot lose
        // its bytes.
        Interlocked.Exchange(ref pending, null);
        Volatile.Write(ref editing, 0);
        EndEdit();
    }
    internal FileTransferCommands Files { get; } = new FileTransferCommands();
    public string Result { get; private set; } = "";
}
