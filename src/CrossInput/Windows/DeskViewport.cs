/*
 * Fits desk placements onto a canvas and snaps a dragged placement to its neighbours. Fit returns
 * a scale and offset that center the placements' bounding box, measured with the caller's size
 * function; Snap aligns edges with placements on other displays and rounds the result through
 * Coordinate.
 */
namespace CrossInput.Windows;

internal readonly record struct DeskViewport(double X, double Y, double Scale) {
  public static DeskViewport Fit(SharedDesk desk, System.Func<DeskPlacement, DeskSize> size, double width, double height) {
    if (desk.config.placements.Length == 0) return new(0, 0, 1);
    var minX = System.Linq.Enumerable.Min(desk.config.placements, p => p.x);
    var minY = System.Linq.Enumerable.Min(desk.config.placements, p => p.y);
    var maxX = System.Linq.Enumerable.Max(desk.config.placements, p => p.x + size(p).Width);
    var maxY = System.Linq.Enumerable.Max(desk.config.placements, p => p.y + size(p).Height);
    // Leaves a 48-unit margin and keeps the scale between 0.001 and 0.18. For example, a 1000×600
    // canvas and a 1920×1080 box give min(952/1920, 552/1080)≈0.496, which is capped to 0.18.
    var scale = System.Math.Max(.001, System.Math.Min(.18, System.Math.Min(System.Math.Max(1, width - 48) / System.Math.Max(1, maxX - minX), System.Math.Max(1, height - 48) / System.Math.Max(1, maxY - minY))));
    // Subtracting minX·scale and minY·scale centers the box's own corner rather than the origin;
    // in the example with minX 0, X=(1000−345.6)/2=327.2.
    return new((width - (maxX - minX) * scale) / 2 - minX * scale, (height - (maxY - minY) * scale) / 2 - minY * scale, scale);
  }
  /// <summary>
  /// Clamping before the checked cast means only NaN throws OverflowException.
  /// </summary>
  public static int Coordinate(double value) => checked((int)System.Math.Clamp(System.Math.Round(value), int.MinValue, int.MaxValue));
  public static DeskPlacement Snap(DeskPlacement moving, System.Collections.Generic.IEnumerable<DeskPlacement> others, System.Func<DeskPlacement, DeskSize> size, double threshold) {
    var movingSize = size(moving);
    double x = moving.x;
    double y = moving.y;
    // Starting above threshold lets the first in-range candidate win, and the strict < keeps the
    // earlier candidate on ties.
    var xDelta = threshold + 1;
    var yDelta = threshold + 1;
    foreach (var other in System.Linq.Enumerable.Where(others, p => p.display != moving.display)) {
      var otherSize = size(other);
      // The candidates abut the other display on its left, abut it on its right, align left edges
      // and align right edges. With threshold 10, x 1915 next to a 1920-wide display at 0 snaps to
      // 1920.
      foreach (var candidate in new[] { other.x - movingSize.Width, other.x + otherSize.Width, other.x, other.x + otherSize.Width - movingSize.Width })
        if (System.Math.Abs(candidate - moving.x) <= threshold && System.Math.Abs(candidate - moving.x) < xDelta) { x = candidate; xDelta = System.Math.Abs(candidate - moving.x); }
      foreach (var candidate in new[] { other.y - movingSize.Height, other.y + otherSize.Height, other.y, other.y + otherSize.Height - movingSize.Height })
        if (System.Math.Abs(candidate - moving.y) <= threshold && System.Math.Abs(candidate - moving.y) < yDelta) { y = candidate; yDelta = System.Math.Abs(candidate - moving.y); }
    }
    return moving with { x = Coordinate(x), y = Coordinate(y) };
  }
}
