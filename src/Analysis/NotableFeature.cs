/*
 * Carries one flagged weld anomaly: which weld and when, plus review state such as dismissal,
 * notes and section context. The before and after amplitude, spacing and speed values are nullable
 * so that figures not relevant to the feature type can stay empty.
 */
using System;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Represents an anomaly detected in the weld data via baseline comparison.
/// </summary>
public class NotableFeature
{
    /// <summary>
    /// A fresh GUID string is assigned on construction, so each new instance gets a distinct Id
    /// unless it is overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int FeatureNumber { get; set; }
    public NotableFeatureType FeatureType { get; set; }
    public DateTime Timestamp { get; set; }
    public double Confidence { get; set; } = 1.0;

    // Which weld triggered the notable feature
    public int WeldNumber { get; set; }

    // Relevant values (depending on type)
    public double? AmplitudeBefore { get; set; }
    public double? AmplitudeAfter { get; set; }
    public double? AmplitudeChangePercent { get; set; }

    public double? SpacingBefore { get; set; }
    public double? SpacingAfter { get; set; }
    public double? SpacingChangePercent { get; set; }

    public double? SpeedBeforeMph { get; set; }
    public double? SpeedAfterMph { get; set; }

    // Description
    public string Description { get; set; } = "";
    public string? Notes { get; set; }
    public bool IsDismissed { get; set; }
    public bool InElevatedBaselineSection { get; set; }
    public bool InRoughSection { get; set; }
    public int? SectionNumber { get; set; }
    public string? ReliabilityNote { get; set; }

    /// <summary>
    /// The timestamp is shown as 24-hour time of day only, so the date is dropped.
    /// </summary>
    public override string ToString()
        => $"Notable Feature #{FeatureNumber}: {FeatureType} at {Timestamp:HH:mm:ss} (Weld #{WeldNumber})";
}
