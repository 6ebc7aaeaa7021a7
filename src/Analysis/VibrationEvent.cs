/*
 * Describes one span of elevated accelerometer activity: its time window, peak and RMS magnitudes,
 * the baseline figures it was measured against, links to nearby welds or bends, and review state.
 * Elevation percent and magnitude ratio are derived on read from the stored baseline values, so
 * they always match the current fields.
 */
using System;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents a time zone where vibration levels are elevated compared to baseline.
/// </summary>
public class VibrationEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int EventNumber { get; set; }
    public VibrationEventType EventType { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    [JsonIgnore]
    public TimeSpan Duration => EndTime - StartTime;

    // Vibration magnitude
    public double PeakMagnitude { get; set; }
    public double RawPeakMagnitude { get; set; }
    public DateTime PeakTime { get; set; }
    public double RmsMagnitude { get; set; }

    // Baseline analysis
    public double BaselineRms { get; set; }
    public double LongTermMedian { get; set; }
    public double ShortTermMedian { get; set; }
    /// <summary>
    /// Percent by which the short-term median sits above the long-term one, or 0 when the long-term
    /// median is not positive; a short-term median of 1.5 over a long-term median of 1.0 gives 50.
    /// </summary>
    public double ElevationPercent => LongTermMedian > 0
        ? (ShortTermMedian / LongTermMedian - 1.0) * 100.0 : 0;
    /// <summary>
    /// Peak as a multiple of baseline RMS, or 0 when BaselineRms is not positive; a peak of 3.2
    /// over a baseline of 0.8 gives 4.0.
    /// </summary>
    public double MagnitudeRatio => BaselineRms > 0
        ? PeakMagnitude / BaselineRms : 0;

    // Association with nearby features
    public int? NearestWeldNumber { get; set; }
    public int? NearestBendNumber { get; set; }
    public bool CorrelatesWithSpeedAnomaly { get; set; }

    // Description
    public string Description { get; set; } = "";
    public string? Notes { get; set; }
    public bool IsDismissed { get; set; }
    public double Confidence { get; set; } = 1.0;

    public override string ToString()
        => $"Vibration Event #{EventNumber}: {EventType} at {StartTime:HH:mm:ss} " +
           $"(Peak: {PeakMagnitude:F2}g, Duration: {Duration.TotalMilliseconds:F0}ms)";
}
