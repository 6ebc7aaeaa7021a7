using System;
using System.Text.Json.Serialization;
using PigViewAnalytics.Core.Analysis;

namespace PigViewAnalytics.Core.Settings;

/// <summary>
/// Defaults here form the baseline, that is the gas secure-mount preset apart from its weld
/// high-pass cutoff. Property names are stored in camelCase and read case-insensitively.
/// </summary>
public class AnalysisConfigSettings
{
    // Spike detection
    public double SpikeThreshold { get; set; } = 0.1;
    /// <summary>
    /// Minimum stoppage length in seconds; the wizard recomputes it as max(20, twice the joint
    /// transit time) whenever operator values are given.
    /// </summary>
    public double MinimumDurationSeconds { get; set; } = 20.0;

    // Stoppage detection (inferred from zero speed)
    public bool IncludeStoppages { get; set; } = true;

    // Bend detection
    public bool IncludeBendAnalysis { get; set; } = true;
    public double GyroCutoffFrequency { get; set; } = 2.5;
    public double AngularVelocityThreshold { get; set; } = 7.5;
    public double MinimumBendDuration { get; set; } = 1.0;
    public double MinimumBendAngle { get; set; } = 20.0;
    public bool ApplyGyroBiasCalibration { get; set; } = true;
    public bool IgnoreXAxisRotation { get; set; } = true;

    // Weld analysis
    public bool IncludeWeldAnalysis { get; set; } = true;
    public double WeldHighPassCutoffHz { get; set; } = 12.0;
    public double WeldMinimumPeakThreshold { get; set; } = 3.0;
    public double WeldAdaptiveThresholdMultiplier { get; set; } = 4.0;
    public double WeldMinimumIntervalSeconds { get; set; } = 1.5;

    // Notable feature detection
    public int NotableFeatureWindowSize { get; set; } = 20;
    public double NotableFeatureAmplitudeThreshold { get; set; } = 50.0;
    public double NotableFeatureSpacingThreshold { get; set; } = 30.0;
    /// <summary>
    /// Method for comparing notable feature count against expected weld count.
    /// Distribution: each section must have max*0.7 <= actual <= max*1.25; Total: total features must be within 10% of expected count.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public NotableFeatureComparisonMethod NotableFeatureComparisonMethod { get; set; } = NotableFeatureComparisonMethod.Distribution;

    // Vibration events
    public bool IncludeVibrationEvents { get; set; } = true;
    public bool IncludeSmoothedSpeed { get; set; } = true;
    public int SpeedSmoothingWindowSize { get; set; } = 21;
    public double VibrationThresholdPercent { get; set; } = 50.0;
    public double VibrationBaselinePercentile { get; set; } = 50.0;
    public double VibrationShortTermWindowSeconds { get; set; } = 20.0;
    public int MaxVibrationZones { get; set; } = 50;

    // Shock events (user configurable)
    public bool IncludeShockEvents { get; set; } = true;
    public double ShockThresholdMultiple { get; set; } = 4.0;
    public double ShockMinimumMagnitude { get; set; } = 5.0;
    public double ShockMinimumAbsoluteMagnitude { get; set; } = 5.0;
    public double ShockBaselinePercentile { get; set; } = 97.0;
    public int MaxShockEvents { get; set; } = 100;

    // Shock event thresholds
    public bool HighShockUseRelativeOnly { get; set; } = true;
    public double HighShockRelativeMultiple { get; set; } = 6.0;
    public double HighShockRelativeAndAbsoluteMultiple { get; set; } = 4.0;
    public double HighShockAbsoluteThreshold { get; set; } = 10.0;
    /// <summary>
    /// Both this and HighShockUseRelativeOnly default to true, so each flag is independent rather
    /// than part of a single mode choice.
    /// </summary>
    public bool HighShockUseAbsoluteOnly { get; set; } = true;
    public double HighShockAbsoluteOnlyThreshold { get; set; } = 15.0;

    // Pipeline sections / rough section
    public bool IncludePipelineSections { get; set; } = true;
    /// <summary>
    /// Section size in welds used when splitting the pipeline into sections for the notable-feature
    /// comparison.
    /// </summary>
    public int WeldsPerSection { get; set; } = 132;
    public double RoughSectionElevationThreshold { get; set; } = 50.0;  // 50g peak elevation
    public double RoughSectionHighElevationThreshold { get; set; } = 100.0;  // 100g peak elevation
    public double RoughSectionCVThreshold { get; set; } = 0.35;  // 35% coefficient of variation
    public double RoughSectionSpikeMultiplier { get; set; } = 2.0;
    public double RoughSectionMinSpikePercent { get; set; } = 5.0;
    public double BendVibrationPeakProximitySeconds { get; set; } = 10.0;
    public double BendVibrationMagnitudeThreshold { get; set; } = 15.0;

    // Auto-tuning
    public bool EnableAutoTuning { get; set; } = true;

    // Metadata for persistence
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stored as a string and never checked on load, so older files deserialize with whatever value
    /// they contain.
    /// </summary>
    public string Version { get; set; } = "1.0";

    public string? PresetName { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Operator-entered expected nominal joint length in feet.
    /// </summary>
    public double? ExpectedJointLengthFeet { get; set; }

    /// <summary>
    /// Controls whether the High Shock Event Summary uses relative threshold only
    /// or combined relative+absolute threshold.
    /// </summary>
    public bool HighShockUseRelativeAndAbsolute { get; set; } = false;
}
