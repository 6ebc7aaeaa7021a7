/*
 * Holds one piece of the integrated distance track: a time span, its weld range, motion type,
 * speeds and distance. Duration and the mile figures are computed on read, and JsonIgnore keeps
 * Duration out of serialized output.
 */
using System;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents a segment of integrated distance derived by integrating smoothed speed over time.
/// </summary>
public class IntegratedDistanceSegment
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    [JsonIgnore]
    public TimeSpan Duration => EndTime - StartTime;

    public int StartWeldNumber { get; set; }
    public int EndWeldNumber { get; set; }

    public SpeedSegmentType SegmentType { get; set; }

    public double StartSpeedMph { get; set; }
    public double EndSpeedMph { get; set; }
    public double AverageSpeedMph { get; set; }

    public double SegmentDistanceFeet { get; set; }
    /// <summary>
    /// Running total through the end of this segment, so subtracting SegmentDistanceFeet gives the
    /// distance at its start.
    /// </summary>
    public double CumulativeDistanceFeet { get; set; }

    public double SegmentDistanceMiles => SegmentDistanceFeet / 5280.0;
    public double CumulativeDistanceMiles => CumulativeDistanceFeet / 5280.0;
}
