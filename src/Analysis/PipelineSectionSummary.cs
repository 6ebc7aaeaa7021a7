/*
 * Aggregates section results for the whole run: section count and size, total length, and how many
 * sections fall in each severity band, with derived percentages. It also holds problem section
 * numbers, event totals, reliability counts and an overall condition label.
 */
using System.Collections.Generic;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Top-level summary of the pipeline sectionization analysis.
/// </summary>
public class PipelineSectionSummary
{
    public int TotalSections { get; set; }
    public int WeldsPerSection { get; set; }

    // Total pipeline length (feet)
    public double? TotalLengthFeet { get; set; }
    /// <summary>
    /// A null length stays null through the division; at 5280 feet per mile, 10,560 ft gives 2.0.
    /// </summary>
    public double? TotalLengthMiles => TotalLengthFeet / 5280.0;

    // Severity distribution
    public int LowSeverityCount { get; set; }
    public int ModerateSeverityCount { get; set; }
    public int HighSeverityCount { get; set; }
    public int SevereSeverityCount { get; set; }

    /// <summary>
    /// Each percentage divides by TotalSections and returns 0 when there are no sections, which
    /// avoids dividing by zero; for example, 3 low sections out of 12 gives 25.0.
    /// </summary>
    public double LowSeverityPercent => TotalSections > 0 ? 100.0 * LowSeverityCount / TotalSections : 0;
    public double ModerateSeverityPercent => TotalSections > 0 ? 100.0 * ModerateSeverityCount / TotalSections : 0;
    public double HighSeverityPercent => TotalSections > 0 ? 100.0 * HighSeverityCount / TotalSections : 0;
    public double SevereSeverityPercent => TotalSections > 0 ? 100.0 * SevereSeverityCount / TotalSections : 0;

    // Worst sections (high/severe) for quick review
    public List<int> ProblemSectionNumbers { get; set; } = new();

    // Total counts
    public int TotalShockEvents { get; set; }
    public int TotalVibrationZones { get; set; }
    public int TotalBends { get; set; }

    // Overall reliability
    public double? OverallMedianAccelerometerG { get; set; }
    public int ElevatedBaselineSectionCount { get; set; }
    public int RoughSectionCount { get; set; }
    public int TotalNotableFeatures { get; set; }
    public int NotableFeaturesInRoughSections { get; set; }

    // Overall condition grade
    public string OverallCondition { get; set; } = "Unknown";
}
