/*
 * Immutable per-category event tallies: Observe returns a copy with one counter bumped by event
 * kind, and Plus sums two tallies field by field.
 */
namespace CrossInput.Platform;

internal readonly record struct EventCategoryCounts(
    long Pointer = 0,
    long Buttons = 0,
    long Scroll = 0,
    long Keyboard = 0)
{
    /// <summary>
    /// Enter events count as pointer; unknown kinds return the tallies unchanged.
    /// </summary>
    public EventCategoryCounts Observe(ushort kind) => kind switch
    {
        Native.CI_POINTER_MOTION or Native.CI_ENTER => this with { Pointer = Pointer + 1 },
        Native.CI_BUTTON => this with { Buttons = Buttons + 1 },
        Native.CI_SCROLL => this with { Scroll = Scroll + 1 },
        Native.CI_KEY => this with { Keyboard = Keyboard + 1 },
        _ => this
    };

    public EventCategoryCounts Plus(EventCategoryCounts b) =>
        new(Pointer + b.Pointer, Buttons + b.Buttons, Scroll + b.Scroll, Keyboard + b.Keyboard);
}
