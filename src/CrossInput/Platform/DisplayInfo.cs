namespace CrossInput.Platform;

/// <summary>
/// One monitor as DisplayTopology reads it. X, Y, Width and Height are its bounds on the virtual
/// screen in physical pixels; LogicalWidth and LogicalHeight its size at its scale; PixelWidth and
/// PixelHeight its current display mode; ScaleMilli its scale in thousandths, so 1500 is 150%.
/// </summary>
internal sealed record DisplayInfo(
    string Id,
    uint TargetId,
    string Name,
    string DeviceName,
    int X,
    int Y,
    int Width,
    int Height,
    int LogicalWidth,
    int LogicalHeight,
    int PixelWidth,
    int PixelHeight,
    uint ScaleMilli,
    uint Rotation,
    bool primary)
{
    /// <summary>
    /// Right and Bottom are the last pixel inside the display, so both bounds are inclusive.
    /// </summary>
    public int Right => X + Width - 1;
    public int Bottom => Y + Height - 1;
}
