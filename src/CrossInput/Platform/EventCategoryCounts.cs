namespace CrossInput.Platform;

/// <summary>
/// Immutable tally of forwarded input events; each update returns a new value and leaves this one
/// unchanged.
/// </summary>
internal readonly record struct EventCategoryCounts(
    long Pointer = 0,
    long Buttons = 0,
    long Scroll = 0,
    long Keyboard = 0)
{
    /// <summary>
    /// Kinds 1 and 2 both count as pointer; any other kind is ignored and returns the counts as
    /// they were.
    /// </summary>
    public EventCategoryCounts Observe(ushort kind) => kind switch
    {
        1 or 2 => this with { Pointer = Pointer + 1 },
        3 => this with { Buttons = Buttons + 1 },
        4 => this with { Scroll = Scroll + 1 },
        5 => this with { Keyboard = Keyboard + 1 },
        _ => this
    };

    public EventCategoryCounts Plus(EventCategoryCounts b) =>
        new(Pointer + b.Pointer, Buttons + b.Buttons, Scroll + b.Scroll, Keyboard + b.Keyboard);
}
