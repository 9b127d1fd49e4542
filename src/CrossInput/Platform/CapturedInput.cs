namespace CrossInput.Platform;

/// <summary>
/// One captured input event. Kind is an input kind of Native (1 pointer motion, 3 button, 4 scroll,
/// 5 key); A and B are the motion delta, the button, the scroll deltas or the key usage and
/// modifiers; C is 1 while pressed; X and Y are the cursor position; Clear is true while no key or
/// button is held. The stamps are Stopwatch ticks, zero until set.
/// </summary>
internal readonly record struct CapturedInput(ushort Kind, int A, int B, int C, int X, int Y, bool Clear)
{
    public long CapturedAt { get; init; }
    public long QueuedAt { get; init; }
    public ulong MotionLease { get; init; }
}
