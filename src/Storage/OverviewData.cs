/*
 * Holds display data as three parallel arrays, with one timestamp and its min and max value per
 * point. The constructor rejects null arrays and unequal lengths, so Count, read from Timestamps,
 * is valid for all three arrays.
 */
using System;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Represents decimated/downsampled sensor data for overview visualization across full session.
/// </summary>
public class OverviewData
{
    public long[] Timestamps { get; }
    public float[] MinValues { get; }
    public float[] MaxValues { get; }
    public bool IsDecimated { get; }
    public int Count => Timestamps.Length;

    public OverviewData(long[] timestamps, float[] minValues, float[] maxValues, bool isDecimated = true)
    {
        Timestamps = timestamps ?? throw new ArgumentNullException(nameof(timestamps));
        MinValues = minValues ?? throw new ArgumentNullException(nameof(minValues));
        MaxValues = maxValues ?? throw new ArgumentNullException(nameof(maxValues));
        IsDecimated = isDecimated;

        // Runs after the null checks, so it never sees a null array.
        if (timestamps.Length != minValues.Length || timestamps.Length != maxValues.Length)
            throw new ArgumentException("All arrays must have the same length");
    }
}
