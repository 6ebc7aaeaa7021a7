using System;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Result of a zoom operation, containing AUTO-ADJUSTED time range and appropriately decimated data
/// </summary>
public class ZoomResult
{
    /// <summary>The adjusted start time (auto-padded or clamped to recording bounds)</summary>
    public DateTime AdjustedStartTime { get; }
    
    /// <summary>The adjusted end time (auto-padded or clamped to recording bounds)</summary>
    public DateTime AdjustedEndTime { get; }
    
    /// <summary>The originally requested start time</summary>
    public DateTime RequestedStartTime { get; }
    
    /// <summary>The originally requested end time</summary>
    public DateTime RequestedEndTime { get; }
    
    /// <summary>The zoom data (may be raw data or decimated)</summary>
    public OverviewData Data { get; }
    
    /// <summary>True if Data contains raw samples, false if decimated</summary>
    public bool IsRawData { get; }
    
    /// <summary>The decimation factor used (1 = raw data, greater than 1 = decimated)</summary>
    public int DecimationFactor { get; }
    
    /// <summary>Total raw samples in the adjusted range (before any decimation)</summary>
    public long TotalRawSamples { get; }
    
    /// <summary>Target points requested for display</summary>
    public int TargetPoints { get; }

    /// <summary>
    /// Only data is checked for null. The times, the decimation factor and the counts are stored as
    /// given, with no check that the adjusted range lies within the requested or recorded bounds.
    /// </summary>
    public ZoomResult(
        DateTime adjustedStartTime, DateTime adjustedEndTime,
        DateTime requestedStartTime, DateTime requestedEndTime,
        OverviewData data, bool isRawData, int decimationFactor,
        long totalRawSamples, int targetPoints)
    {
        AdjustedStartTime = adjustedStartTime;
        AdjustedEndTime = adjustedEndTime;
        RequestedStartTime = requestedStartTime;
        RequestedEndTime = requestedEndTime;
        // A null data argument throws here, so Data is never null on a built instance.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        IsRawData = isRawData;
        DecimationFactor = decimationFactor;
        TotalRawSamples = totalRawSamples;
        TargetPoints = targetPoints;
    }
}
