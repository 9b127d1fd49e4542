/*
 * Maintains an incremental average of tick intervals converted to milliseconds.
 */
namespace CrossInput.Platform;

/// <summary>Numerically stable elapsed-time average in milliseconds.</summary>
internal sealed class LatencyMean
{
    public long Samples { get; private set; }
    public double Milliseconds { get; private set; }

    public void Observe(long start, long end, long frequency)
    {
        // Skips nonpositive start, reversed spans, bad frequency or a full counter.
        if (start <= 0 || end < start || frequency <= 0 || Samples == long.MaxValue) return;
        ++Samples;
        // Mean 10 over 1 sample plus a 20 ms sample gives 10 + (20 - 10) / 2 = 15.
        Milliseconds += ((end - start) * 1000.0 / frequency - Milliseconds) / Samples;
    }
}
