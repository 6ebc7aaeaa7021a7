using System.Collections.Generic;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Configuration options for weld detection algorithm.
/// </summary>
public class WeldDetectionConfig
{
    /// <summary>
    /// Whether weld detection is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Decimate accelerometer data for faster processing.
    /// Use every Nth sample instead of all samples.
    /// </summary>
    public int DecimationFactor { get; set; } = 50;

    /// <summary>
    /// Rolling baseline window in seconds for threshold calculation.
    /// </summary>
    public double BaselineWindowSeconds { get; set; } = 5.0;

    /// <summary>
    /// High-pass filter cutoff frequency in Hz (removes low-frequency motion).
    /// </summary>
    public double HighPassCutoffHz { get; set; } = 12.0;

    /// <summary>
    /// Threshold multiplier above baseline to consider a weld spike.
    /// </summary>
    public double ThresholdMultiplier { get; set; } = 4.0;

    /// <summary>
    /// Minimum magnitude threshold in G to count as a spike.
    /// </summary>
    public double MinimumThreshold { get; set; } = 0.1;

    /// <summary>
    /// Expected pig transit time across the sensor in seconds.
    /// Spikes within this window are part of the same weld detection.
    /// </summary>
    public double PigTransitTimeSeconds { get; set; } = 2.0;

    /// <summary>
    /// Local maximum search window in seconds.
    /// Used to find the peak within a pig transit window.
    /// </summary>
    public double LocalMaxWindowSeconds { get; set; } = 1.0;

    /// <summary>
    /// Maximum expected time between welds in seconds.
    /// If exceeded, the weld may have been missed.
    /// </summary>
    public double MaximumWeldIntervalSeconds { get; set; } = 60.0;

    /// <summary>
    /// Speed smoothing window size.
    /// </summary>
    public int SpeedSmoothingWindowSize { get; set; } = 21;

    /// <summary>
    /// Joint length in feet for distance estimation. Null if unknown/unsure.
    /// Standard: 40 ft (12m), Short: 20 ft (6m), Double: 80 ft (24m).
    /// </summary>
    public double? ExpectedJointLengthFeet { get; set; }

    /// <summary>
    /// Pipeline segments with different diameters and characteristics.
    /// When set, enables per-segment weld detection tuning and joint length derivation.
    /// </summary>
    public List<PipelineSegment> Segments { get; set; } = new();

    /// <summary>
    /// Whether the pipeline has multiple diameters with different welding speeds.
    /// Changes how anomalous recording gaps are interpreted (gap may be joint length change).
    /// </summary>
    public bool IsMultiDiameter { get; set; } = false;

    /// <summary>
    /// Enable periodicity validation — compare spike interval against weld baseline,
    /// reject spikes that don't match the expected periodic pattern.
    /// </summary>
    public bool EnablePeriodicityValidation { get; set; } = true;

    /// <summary>
    /// Tolerance for periodicity matching as a fraction of baseline interval.
    /// 0.5 means welds within 50% of expected interval are considered matching.
    /// </summary>
    public double PeriodicityToleranceFraction { get; set; } = 0.5;

    /// <summary>
    /// Window size (in welds) for computing the baseline.
    /// For distribution mode this is the half-window (window + 1 + window = total).
    /// For single-weld-before mode this is the number of preceding welds averaged.
    /// </summary>
    public int NotableFeatureWindowSize { get; set; } = 20;

    /// <summary>
    /// Percentage threshold for amplitude deviation from baseline median.
    /// A weld exceeding baseline + (threshold% of baseline) is flagged as special.
    /// </summary>
    public double NotableFeatureAmplitudeThresholdPercent { get; set; } = 50.0;

    /// <summary>
    /// Percentage threshold for spacing deviation from baseline median.
    /// </summary>
    public double NotableFeatureSpacingThresholdPercent { get; set; } = 30.0;

    /// <summary>
    /// Comparison method for notable feature detection.
    /// </summary>
    public NotableFeatureComparisonMethod NotableFeatureComparisonMethod { get; set; }
        = NotableFeatureComparisonMethod.Distribution;

    // ---- Vibration zone detection (baseline comparison) ----

    public bool EnableVibrationZoneDetection { get; set; } = true;
    /// <summary>
    /// The vibration windows are in seconds; the short-term median is compared against the
    /// long-term one, and a zone needs ThresholdPercent elevation for at least
    /// MinZoneDurationSeconds.
    /// </summary>
    public double VibrationLongTermWindowSeconds { get; set; } = 120.0;
    public double VibrationShortTermWindowSeconds { get; set; } = 20.0;
    public double VibrationThresholdPercent { get; set; } = 50.0;
    public double VibrationBaselinePercentile { get; set; } = 50.0;
    public double VibrationMinZoneDurationSeconds { get; set; } = 10.0;
    /// <summary>
    /// Limits how many zones are kept; the count before the limit goes to
    /// TotalVibrationZonesBeforeCap.
    /// </summary>
    public int VibrationMaxZones { get; set; } = 50;

    // ---- Shock event detection (high-frequency impacts) ----

    public bool EnableShockEventDetection { get; set; } = true;
    public double ShockShortTermWindowSeconds { get; set; } = 2.0;
    public double ShockBaselinePercentile { get; set; } = 97.0;
    public double ShockThresholdMultiple { get; set; } = 4.0;
    public double ShockMinimumMagnitude { get; set; } = 5.0;
    public double ShockMinimumAbsoluteMagnitude { get; set; } = 5.0;
    public double ShockMinimumIntervalSeconds { get; set; } = 5.0;
    /// <summary>
    /// Limits how many shocks are kept; the count before the limit goes to
    /// TotalShockEventsBeforeCap.
    /// </summary>
    public int ShockMaxEvents { get; set; } = 100;

    // ---- High shock (critical impact) sub-classification ----

    public bool HighShockUseRelativeOnly { get; set; } = true;
    public double HighShockRelativeMultiple { get; set; } = 6.0;
    public bool HighShockUseRelativeAndAbsolute { get; set; } = false;
    public double HighShockRelativeAndAbsoluteMultiple { get; set; } = 4.0;
    public double HighShockAbsoluteThreshold { get; set; } = 10.0;
    public bool HighShockUseAbsoluteOnly { get; set; } = true;
    public double HighShockAbsoluteOnlyThreshold { get; set; } = 15.0;

    // ---- Pipeline section analysis ----

    public bool EnablePipelineSectionAnalysis { get; set; } = true;
    /// <summary>
    /// Size of each pipeline section in welds, also reported as
    /// PipelineSectionSummary.WeldsPerSection.
    /// </summary>
    public int WeldsPerSection { get; set; } = 132;

    // ---- Rough section detection ----

    public double RoughSectionElevationThresholdPercent { get; set; } = 50.0;
    public double RoughSectionHighElevationThresholdPercent { get; set; } = 100.0;
    /// <summary>
    /// Compared with a section's WeldIntervalCV, the ratio of standard deviation to mean of weld
    /// intervals.
    /// </summary>
    public double RoughSectionCVThreshold { get; set; } = 0.35;
    public double RoughSectionSpikeMultiplier { get; set; } = 2.0;
    public double RoughSectionMinSpikePercent { get; set; } = 5.0;
    public int RoughSectionMinClusteredFeatures { get; set; } = 3;

    // ---- Bend-vibration correlation ----

    public double BendVibrationPeakProximitySeconds { get; set; } = 10.0;
    public double BendVibrationMagnitudeThreshold { get; set; } = 15.0;
}
