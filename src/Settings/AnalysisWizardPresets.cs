using System;
using System.Linq;
using PigViewAnalytics.Core.Analysis;

namespace PigViewAnalytics.Core.Settings;

public static class AnalysisWizardPresets
{
    /// <summary>
    /// Reference speed (5 mph) is the speed at which the base preset values are tuned.
    /// Faster speeds need proportionally shorter intervals, vibration thresholds,
    /// and stoppage durations.
    /// </summary>
    private const double ReferenceSpeedMph = 5.0;

    /// <summary>
    /// Default pipeline diameter in inches. Larger diameters provide shorter transit
    /// times per joint at the same speed, requiring shorter weld interval filters.
    /// </summary>
    private const double DefaultDiameterInches = 12.0;

    /// <summary>
    /// Default joint length in feet when not provided by the operator.
    /// </summary>
    private const double DefaultJointLengthFeet = 40.0;

    /// <summary>
    /// Multiplier applied to the diameter-scaled transit time.
    /// </summary>
    private const double PigLengthMultiplier = 2.0;

    /// <summary>
    /// Buffer to ensure the filter is shorter than the expected time.
    /// </summary>
    private const double TransitTimeBuffer = 2.0;

    /// <summary>
    /// Unset optional inputs take the reference values of 5 mph, 12 in and 40 ft; if all three are
    /// unset the preset comes back unscaled.
    /// </summary>
    public static AnalysisConfigSettings GetPresetFor(
        PipelineMedium medium,
        DeviceMountingType mounting,
        double? expectedSpeedMph = null,
        double? diameterInches = null,
        double? jointLengthFeet = null)
    {
        // Default to SecurelyMounted when mounting is unknown
        var effectiveMounting = mounting == DeviceMountingType.Unknown
            ? DeviceMountingType.SecurelyMounted
            : mounting;

        var preset = (medium, effectiveMounting) switch
        {
            (PipelineMedium.Gas, DeviceMountingType.SecurelyMounted) => GetGasMounted(),
            (PipelineMedium.Gas, DeviceMountingType.Loose) => GetGasLoose(),
            (PipelineMedium.Liquid, DeviceMountingType.SecurelyMounted) => GetLiquidMounted(),
            (PipelineMedium.Liquid, DeviceMountingType.Loose) => GetLiquidLoose(),
            _ => GetGasMounted()
        };

        // Append unknown-mounting note to preset description when applicable
        if (mounting == DeviceMountingType.Unknown)
        {
            // Only the description records the Unknown choice; PresetName stays the secure-mount
            // name, so it still matches the built-in preset.
            preset.Description += " (mounting unknown — using secure mount defaults)";
        }

        ApplySpeedAdjustments(preset, expectedSpeedMph, diameterInches, jointLengthFeet);
        // Runs last so the spike clamp holds for every medium and mounting pair, including the
        // path that returns early without speed values.
        EnsureSpikeThresholdConsistency(preset);

        return preset;
    }

    /// <summary>
    /// Ensures SpikeThreshold does not exceed 75% of WeldMinimumPeakThreshold.
    /// This prevents the ringing-spike detector from missing actual welds.
    /// Call after any preset manipulation (construction, upgrade, or auto-tune).
    /// </summary>
    public static void EnsureSpikeThresholdConsistency(AnalysisConfigSettings config)
    {
        // Example: with a weld peak of 3.0 g the spike threshold is capped at 2.25 g.
        var maxSpikeThreshold = config.WeldMinimumPeakThreshold * 0.75;
        if (config.SpikeThreshold > maxSpikeThreshold)
        {
            Console.WriteLine($"[SPIKE-CLAMP] SpikeThreshold {config.SpikeThreshold:F3}g → {maxSpikeThreshold:F3}g " +
                $"(75% of WeldMinPeakThreshold {config.WeldMinimumPeakThreshold:F3}g)");
            config.SpikeThreshold = Math.Round(maxSpikeThreshold, 4);
        }
    }

    /// <summary>
    /// Adjusts wizard preset values based on expected vehicle speed, pipeline diameter,
    /// and joint length. Values are tuned so that at the reference speed (5 mph) the
    /// preset is appropriate, and at faster speeds filters tighten proportionally.
    /// </summary>
    private static void ApplySpeedAdjustments(AnalysisConfigSettings preset,
        double? expectedSpeedMph, double? diameterInches, double? jointLengthFeet)
    {
        var speed = expectedSpeedMph ?? ReferenceSpeedMph;
        var diameter = diameterInches ?? DefaultDiameterInches;
        var jointLength = jointLengthFeet ?? DefaultJointLengthFeet;
        var hasSpeed = expectedSpeedMph.HasValue;
        var hasDiameter = diameterInches.HasValue;
        var hasJointLength = jointLengthFeet.HasValue;

        // No operator values — preset defaults are already tuned for benchmark data
        if (!hasSpeed && !hasDiameter && !hasJointLength)
        {
            // Returning here leaves every preset value, the spike threshold included, exactly as
            // its preset builder set it.
            return;
        }

        // --- Calculated values ---

        // Convert mph to ft/s: 1 mph = 5280 ft / 3600 s = 1.4667 ft/s
        var speedFps = speed * 5280.0 / 3600.0;

        // Current time = scaled by diameter
        var diameterFactor = PigLengthMultiplier * diameter / DefaultDiameterInches;
        // Example at the defaults of 5 mph and 12 in: 7.333 ft/s, factor 2, so (2 / 7.333) * 2 =
        // 0.55 s. At zero speed this is 1.5 * 2 = 3 s. Negative speed is not guarded and gives a
        // negative time.
        var transitTime = (speedFps > 0 ? diameterFactor / speedFps : 1.5) * PigLengthMultiplier;

        // Weld/joint interval: time to travel one joint at current speed
        var weldIntervalSeconds = speedFps > 0 ? jointLength / speedFps : 10.0;

        // Half the joint transit time. At 5 mph and 40 ft: 40 / 7.333 = 5.45 s, halved to 2.73 s;
        // the smaller transit time of 0.55 s wins.
        var finalWeldMinInterval = weldIntervalSeconds * 0.5;

        preset.WeldMinimumIntervalSeconds = Math.Round(Math.Min(transitTime, finalWeldMinInterval), 2);

        // --- Speed-proportional values ---

        // Vibration stoppage duration
        // Stoppages are pauses in movement, so actual speed entered by operator is used directly.
        var stoppageDuration = Math.Max(20.0, weldIntervalSeconds * 2.0);
        // With the 20 s floor, speeds at or above about 2.7 mph on 40 ft joints always yield 20 s,
        // overriding preset values such as 30 s.
        preset.MinimumDurationSeconds = Math.Round(stoppageDuration, 0);

        // Bend minimum duration inversely proportional (minimum 0.2s)
        var bendFactor = ReferenceSpeedMph / speed;
        // At 10 mph a 1.0 s bend duration halves to 0.5 s. Zero speed makes the factor infinite
        // and the clamp gives 5.0 s.
        preset.MinimumBendDuration = Math.Round(Math.Clamp(preset.MinimumBendDuration * bendFactor, 0.2, 5.0), 2);

        // --- Speed-aware amplitude and baseline tuning ---
        // Scale amplitude-based thresholds by sqrt(speed / reference). Baselines use an
        // absolute delta from 5 mph rather than ratio-scaling, since they are raw percentile values.
        if (hasSpeed)
        {
            // At 10 mph the factor is sqrt(2), about 1.414, so a 50% vibration threshold becomes
            // 70.7%. Amplitude scaling applies only when the operator gave a speed.
            var speedAmpFactor = Math.Sqrt(speed / ReferenceSpeedMph);

            preset.VibrationThresholdPercent = Math.Round(preset.VibrationThresholdPercent * speedAmpFactor, 1);
            preset.ShockMinimumMagnitude = Math.Round(preset.ShockMinimumMagnitude * speedAmpFactor, 1);
            preset.ShockMinimumAbsoluteMagnitude = Math.Round(preset.ShockMinimumAbsoluteMagnitude * speedAmpFactor, 1);
            preset.HighShockAbsoluteOnlyThreshold = Math.Round(preset.HighShockAbsoluteOnlyThreshold * speedAmpFactor, 1);

            // Baselines: add fixed delta proportional to speed offset from reference.
            // At 5 mph: unchanged. At 10 mph +7.5pts. At 2 mph -4.5pts.
            preset.VibrationBaselinePercentile = Math.Round(Math.Clamp(
                preset.VibrationBaselinePercentile + (speed - ReferenceSpeedMph) * 1.5, 20.0, 75.0), 0);
            // At 10 mph 97 becomes 98.5, which rounds to 98 (ties round to even); the clamp keeps
            // the value within 75 to 99.
            preset.ShockBaselinePercentile = Math.Round(Math.Clamp(
                preset.ShockBaselinePercentile + (speed - ReferenceSpeedMph) * 0.3, 75.0, 99.0), 0);
        }

        // Spike threshold must stay below 75% of weld peak threshold.
        var speedSpikeMaxThreshold = preset.WeldMinimumPeakThreshold * 0.75;
        if (preset.SpikeThreshold > speedSpikeMaxThreshold)
        {
            Console.WriteLine($"[WIZARD-PRESET] Clamping SpikeThreshold {preset.SpikeThreshold:F3}g → {speedSpikeMaxThreshold:F3}g " +
                $"(75% of WeldMinPeakThreshold {preset.WeldMinimumPeakThreshold:F3}g)");
            preset.SpikeThreshold = Math.Round(speedSpikeMaxThreshold, 4);
        }

        if (hasJointLength)
        {
            // Stored only when entered by the operator; the 40 ft default is not persisted.
            preset.ExpectedJointLengthFeet = jointLength;
        }

        Console.WriteLine($"[WIZARD-PRESET] Speed adjustments: speed={speed:F1}mph, diameter={diameter:F0}in, " +
            $"jointLen={jointLength:F0}ft → transitTime={preset.WeldMinimumIntervalSeconds:F2}s, " +
            $"weldInterval={weldIntervalSeconds:F1}s, stoppageMinDuration={preset.MinimumDurationSeconds:F0}s, " +
            $"bendDuration={preset.MinimumBendDuration:F2}s, " +
            $"vibThreshold={preset.VibrationThresholdPercent:F1}%, " +
            $"shockMin={preset.ShockMinimumMagnitude:F1}g, " +
            $"spikeThreshold={preset.SpikeThreshold:F3}g");
    }

    /// <summary>
    /// Returns the expected weld interval in seconds based on speed and joint length.
    /// Returns null when speed is not provided.
    /// </summary>
    public static double? GetExpectedWeldIntervalSeconds(double? expectedSpeedMph, double? jointLengthFeet)
    {
        // Non-positive or missing speed gives null rather than a zero or infinite interval.
        // Example: 5 mph with 40 ft joints gives 5.45 s.
        if (!expectedSpeedMph.HasValue || expectedSpeedMph.Value <= 0)
            return null;

        var jointLength = jointLengthFeet ?? DefaultJointLengthFeet;
        var speedFps = expectedSpeedMph.Value * 5280.0 / 3600.0;
        return speedFps > 0 ? jointLength / speedFps : null;
    }

    /// <summary>
    /// Only the weld high-pass cutoff differs from the class defaults; every other value comes from
    /// AnalysisConfigSettings.
    /// </summary>
    private static AnalysisConfigSettings GetGasMounted()
    {
        return new()
        {
            WeldHighPassCutoffHz = 39.0,  // Core detection parameter
            PresetName = "Gas Pipeline (Mounted)",
            Description = "Standard settings optimized for gas pipeline with securely mounted device.",
        };
    }

    private static AnalysisConfigSettings GetGasLoose()
    {
        return new()
        {
            SpikeThreshold = 0.15,
            MinimumDurationSeconds = 25,
            AngularVelocityThreshold = 10.0,
            MinimumBendAngle = 20,
            MinimumBendDuration = 1.5,
            GyroCutoffFrequency = 2.5,
            WeldAdaptiveThresholdMultiplier = 5.0,
            WeldHighPassCutoffHz = 39.0,  // Core detection parameter
            ShockThresholdMultiple = 6.0,
            ShockMinimumMagnitude = 8.0,
            ShockMinimumAbsoluteMagnitude = 8.0,
            ShockBaselinePercentile = 98.0,
            VibrationThresholdPercent = 75.0,
            VibrationBaselinePercentile = 60.0,
            HighShockRelativeMultiple = 8.0,
            HighShockAbsoluteOnlyThreshold = 20.0,
            MaxShockEvents = 150,
            MaxVibrationZones = 75,
            PresetName = "Gas Pipeline (Loose Mount)",
            Description = "Higher thresholds for gas pipeline with loosely mounted device. Filters device-induced noise.",
        };
    }

    private static AnalysisConfigSettings GetLiquidMounted()
    {
        return new()
        {
            SpikeThreshold = 0.15,
            MinimumDurationSeconds = 30,
            ShockThresholdMultiple = 5.0,
            ShockMinimumMagnitude = 8.0,
            ShockMinimumAbsoluteMagnitude = 8.0,
            VibrationThresholdPercent = 70.0,
            VibrationBaselinePercentile = 40.0,
            HighShockRelativeMultiple = 8.0,
            HighShockAbsoluteOnlyThreshold = 20.0,
            PresetName = "Liquid Pipeline (Mounted)",
            Description = "Optimized for liquid pipeline with securely mounted device. Clean signal environment.",
        };
    }

    private static AnalysisConfigSettings GetLiquidLoose()
    {
        return new()
        {
            SpikeThreshold = 0.2,
            MinimumDurationSeconds = 30,
            AngularVelocityThreshold = 10.0,
            MinimumBendAngle = 20,
            MinimumBendDuration = 1.5,
            GyroCutoffFrequency = 2.5,
            ShockThresholdMultiple = 6.0,
            ShockMinimumMagnitude = 10.0,
            ShockMinimumAbsoluteMagnitude = 10.0,
            ShockBaselinePercentile = 99.0,
            VibrationThresholdPercent = 80.0,
            VibrationBaselinePercentile = 60.0,
            HighShockRelativeMultiple = 8.0,
            HighShockAbsoluteOnlyThreshold = 20.0,
            MaxShockEvents = 150,
            MaxVibrationZones = 75,
            PresetName = "Liquid Pipeline (Loose Mount)",
            Description = "Aggressive filtering for liquid pipeline with loose mount. Filters device-induced noise.",
        };
    }
}
