using System;
using System.Collections.Generic;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents a linear section of pipeline corresponding to a group of welds.
/// Aggregates anomaly counts, accelerometer stats, pressure stats, temperature stats,
/// bend stats, direction, and speed stats.
/// </summary>
public class PipelineSection
{
    public int SectionNumber { get; set; }

    // Weld range (inclusive)
    public int StartWeldNumber { get; set; }
    public int EndWeldNumber { get; set; }
    /// <summary>
    /// Both ends are inclusive: welds 1 to 132 give 132.
    /// </summary>
    public int WeldCount => EndWeldNumber - StartWeldNumber + 1;

    // Time range from first to last weld in section
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;

    // Start distance from integrated speed distance (feet), set after analysis
    public double? StartDistanceFeet { get; set; }

    // Length of section (feet), set after analysis
    public double? LengthFeet { get; set; }

    // --- Anomaly Counts ---

    // Shock events (impacts registered above threshold)
    public int ShockEventCount { get; set; }

    // High shock events (critical impacts — overlapping subset of shock events)
    public int HighShockCount { get; set; }

    // Vibration zones (sustained elevated baseline)
    public int VibrationZoneCount { get; set; }

    // --- Shock Stats ---
    public double? MaxShockMagnitudeG { get; set; }
    public double? AvgShockMagnitudeG { get; set; }
    public double? MedianShockMagnitudeG { get; set; }

    // --- Vibration Stats ---
    public double TotalVibrationDurationSeconds { get; set; }
    public double? MaxVibrationElevationPercent { get; set; }
    public double? AvgVibrationElevationPercent { get; set; }

    // --- Accelerometer Stats ---
    public double? MedianAccelerometerG { get; set; }
    public double? AvgAccelerometerG { get; set; }
    public double? MaxAccelerometerG { get; set; }
    public double? P90AccelerometerG { get; set; } // 90th percentile
    public double? P10AccelerometerG { get; set; } // 10th percentile

    // Baseline elevation: % above global median (for severity scoring)
    public double? BaselineElevationPercent { get; set; }

    // --- Pressure Stats ---
    public double? AvgPressurePsi { get; set; }
    public double? MaxPressurePsi { get; set; }
    public double? MinPressurePsi { get; set; }
    public double? MedianPressurePsi { get; set; }
    /// <summary>
    /// Null unless both extremes are known.
    /// </summary>
    public double? PressureRangePsi
    {
        get
        {
            if (!MaxPressurePsi.HasValue || !MinPressurePsi.HasValue)
                return null;
            return MaxPressurePsi.Value - MinPressurePsi.Value;
        }
    }

    // --- Temperature Stats ---
    public double? AvgTemperatureF { get; set; }
    public double? MaxTemperatureF { get; set; }
    public double? MinTemperatureF { get; set; }
    public double? MedianTemperatureF { get; set; }

    // --- Bend Stats ---
    // Count of bends
    public int BendCount { get; set; }

    // Total angle deviation from straight (degrees)
    public double? TotalBendAngleDegrees { get; set; }

    // Max angle deviation from straight (degrees)
    public double? MaxBendAngleDegrees { get; set; }

    // Min angle deviation from straight (degrees)
    public double? MinBendAngleDegrees { get; set; }

    // Average angle deviation from straight (degrees)
    public double? AvgBendAngleDegrees { get; set; }

    // Distinct directions of travel through bends
    public List<string> BendDirections { get; set; } = new();

    // --- Speed Stats ---
    public double? AvgSpeedMph { get; set; }
    public double? MaxSpeedMph { get; set; }
    public double? MinSpeedMph { get; set; }
    public int StoppageCount { get; set; }
    public double TotalStoppageDurationSeconds { get; set; }

    // --- Severity ---
    public SectionSeverity Severity { get; set; }
    /// <summary>
    /// Any unlisted severity value falls back to grey.
    /// </summary>
    public string SeverityColor => Severity switch
    {
        SectionSeverity.Low => "#4CAF50",
        SectionSeverity.Moderate => "#FFC107",
        SectionSeverity.High => "#FF9800",
        SectionSeverity.Severe => "#F44336",
        _ => "#9E9E9E"
    };

    public string SeverityLabel => Severity switch
    {
        SectionSeverity.Low => "Low",
        SectionSeverity.Moderate => "Moderate",
        SectionSeverity.High => "High",
        SectionSeverity.Severe => "Severe",
        _ => "Unknown"
    };

    // Flags for notable conditions
    public List<string> Flags { get; set; } = new();

    // Total notable features in this section
    public int NotableFeatureCount { get; set; }

    // Spacing changes: count of NotableFeatureType.SpacingChange events in this section
    public int SpacingChangeCount { get; set; }

    // Amplitude changes: count of NotableFeatureType.AmplitudeChange events in this section
    public int AmplitudeChangeCount { get; set; }

    // Rough section flag (set after detection)
    public bool IsRoughSection { get; set; }

    // Rough section signal data
    public double? WeldIntervalCV { get; set; }
    public int SpikeCount { get; set; }
    public double SpikePercent { get; set; } // 0-100

    // Reliability notes
    public string DetectionReliability { get; set; } = "High";
    public string SpeedReliability { get; set; } = "High";
}
