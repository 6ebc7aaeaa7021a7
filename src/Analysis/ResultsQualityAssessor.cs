/*
 * Turns summary figures from a finished analysis run into a list of quality warnings, each with
 * parameter suggestions computed from the current config. Assess is the only entry point: it
 * creates one result and hands it to five checks in a fixed order, and each check appends zero or
 * more warnings. Warnings therefore come out grouped as bend, weld, shock, speed variation, then
 * expected-versus-detected speed. Nothing is stored between calls, and suggestions are formatted
 * text, never written back to config. BuildSparseWeldSuggestions is shared by three checks and
 * returns a new list each time.
 */
using System.Collections.Generic;
using System.Linq;
using PigViewAnalytics.Core.Settings;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// One proposed change to a setting. Every field is display text with units and formatting already
/// applied, such as "15.0°", so consumers show these values rather than parse them.
/// </summary>
public class ParameterSuggestion
{
    public string ParameterName { get; set; } = "";
    public string CurrentValue { get; set; } = "";
    public string SuggestedValue { get; set; } = "";
    /// <summary>
    /// Names the settings group the parameter belongs to, e.g. "Bend Detection" or "Weld
    /// Detection", so suggestions can be grouped or linked to that part of the settings.
    /// </summary>
    public string ConfigSection { get; set; } = "";
}

/// <summary>
/// One finding from a check. Category says which check produced it, and Severity is Info, Warning
/// or Critical depending on the branch that fired.
/// </summary>
public class QualityWarning
{
    public QualityWarningCategory Category { get; set; }
    public QualityWarningSeverity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Starts empty, but every warning built in this file fills it with at least one suggestion.
    /// </summary>
    public List<ParameterSuggestion> Suggestions { get; set; } = new();
}

public class QualityAssessmentResult
{
    public List<QualityWarning> Warnings { get; set; } = new();
    /// <summary>
    /// Both flags are recomputed from Warnings on every read, so warnings added later are always
    /// reflected.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
    /// <summary>
    /// Within this file, Critical is only set by the bend check above 60 per hour and the excessive
    /// weld check above 6000 per hour.
    /// </summary>
    public bool HasCriticalWarnings => Warnings.Any(w => w.Severity == QualityWarningSeverity.Critical);
}

public static class ResultsQualityAssessor
{
    /// <summary>
    /// Callers supply precomputed counts and statistics. The two speed arguments are optional, and
    /// when either is left null the expected-versus-detected check adds nothing.
    /// </summary>
    public static QualityAssessmentResult Assess(
        int bendCount,
        int weldCount,
        int shockCount,
        int highShockCount,
        double runDurationHours,
        double? avgShockMagnitude,
        double? speedCoefficientOfVariation,
        int maxShockEventsConfig,
        int maxVibrationZonesConfig,
        AnalysisConfigSettings config,
        double? expectedSpeedMph = null,
        double? detectedAvgSpeedMph = null)
    {
        // A single result object is shared by every check below; each one only appends to its
        // Warnings list.
        var result = new QualityAssessmentResult();

        // The call order sets the order of warnings in the list. Checks never read each other's
        // output, so reordering changes only the list order.
        AssessBendDetection(result, bendCount, runDurationHours, config);
        AssessWeldDetection(result, weldCount, runDurationHours, config);
        AssessShockDetection(result, shockCount, highShockCount, avgShockMagnitude, maxShockEventsConfig, config);
        AssessSpeedProfile(result, weldCount, speedCoefficientOfVariation, runDurationHours, config);
        AssessExpectedVsDetectedSpeed(result, expectedSpeedMph, detectedAvgSpeedMph, weldCount, config);

        return result;
    }

    private static void AssessBendDetection(
        QualityAssessmentResult result,
        int bendCount,
        double runDurationHours,
        AnalysisConfigSettings config)
    {
        // A duration of zero or less makes the raw count stand in for the rate, which avoids
        // dividing by zero. For example, 45 bends over 1.5 hours is 30 per hour and raises nothing
        // because the test is strictly above 30, while 31 bends with zero duration gives 31 and
        // does warn.
        double bendsPerHour = runDurationHours > 0 ? bendCount / runDurationHours : bendCount;

        if (bendsPerHour > 30)
        {
            // Between 30 and 60 per hour inclusive is a Warning, and above 60 is Critical; for
            // example, 70 bends in one hour is Critical.
            var severity = bendsPerHour > 60
                ? QualityWarningSeverity.Critical
                : QualityWarningSeverity.Warning;

            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.BendDetection,
                Severity = severity,
                Title = "Excessive Bend Detection",
                Message = $"Detected {bendCount} bends ({bendsPerHour:F0}/hr). " +
                         $"This is unusually high and may indicate the detection thresholds are too sensitive. " +
                         $"Consider adjusting the bend detection parameters to reduce false positives.",
                Suggestions = new List<ParameterSuggestion>
                {
                    new()
                    {
                        // All three suggestions make bend detection less sensitive: angle plus 5,
                        // duration plus 0.5 s, and gyro cutoff minus 0.5 Hz. A current angle of
                        // 10.0 is shown as "10.0°" with "15.0°" suggested.
                        ParameterName = "Minimum Bend Angle",
                        CurrentValue = $"{config.MinimumBendAngle:F1}°",
                        SuggestedValue = $"{(config.MinimumBendAngle + 5.0):F1}°",
                        ConfigSection = "Bend Detection",
                    },
                    new()
                    {
                        ParameterName = "Minimum Bend Duration",
                        CurrentValue = $"{config.MinimumBendDuration:F1}s",
                        SuggestedValue = $"{(config.MinimumBendDuration + 0.5):F1}s",
                        ConfigSection = "Bend Detection",
                    },
                    new()
                    {
                        ParameterName = "Gyro Cutoff Frequency",
                        CurrentValue = $"{config.GyroCutoffFrequency:F1} Hz",
                        SuggestedValue = $"{(config.GyroCutoffFrequency - 0.5):F1} Hz",
                        ConfigSection = "Bend Detection",
                    },
                },
            });
        }
    }

    private static void AssessWeldDetection(
        QualityAssessmentResult result,
        int weldCount,
        double runDurationHours,
        AnalysisConfigSettings config)
    {
        // Both checks always run, but they cannot both fire: sparse needs fewer than 10 welds per
        // hour and excessive needs more than 3000.
        AssessSparseWeldDetection(result, weldCount, runDurationHours, config);
        AssessExcessiveWeldDetection(result, weldCount, runDurationHours, config);
    }

    // Too few welds (sparse)
    private static void AssessSparseWeldDetection(
        QualityAssessmentResult result,
        int weldCount,
        double runDurationHours,
        AnalysisConfigSettings config)
    {
        // Zero welds and runs of one hour or less never produce a sparse warning; the duration
        // test also rules out division by zero. For example, 15 welds over 2 hours is 7.5 per hour
        // and warns.
        if (weldCount > 0 && runDurationHours > 1.0)
        {
            // Only computed here, after the guard has confirmed the duration is above one hour.
            double weldsPerHour = weldCount / runDurationHours;
            if (weldsPerHour < 10)
            {
                result.Warnings.Add(new QualityWarning
                {
                    Category = QualityWarningCategory.WeldDetection,
                    Severity = QualityWarningSeverity.Warning,
                    Title = "Sparse Weld Detection",
                    Message = $"Only {weldCount} welds detected over {runDurationHours:F1} hours ({weldsPerHour:F1}/hr). " +
                             $"Typical pipelines have many more joints per hour. The detection thresholds may be too strict, " +
                             $"or the high-pass filter may be removing the weld signal.",
                    Suggestions = BuildSparseWeldSuggestions(config),
                });
            }
        }
    }

    // Too many welds (excessive)
    private static void AssessExcessiveWeldDetection(
        QualityAssessmentResult result,
        int weldCount,
        double runDurationHours,
        AnalysisConfigSettings config)
    {
        // Uses the same zero-duration fallback as the bend check. For example, 4000 welds in one
        // hour is a Warning and 7000 in one hour is Critical.
        double weldsPerHour = runDurationHours > 0 ? weldCount / runDurationHours : weldCount;
        if (weldsPerHour > 3000) // Far above any plausible joint rate
        {
            var severity = weldsPerHour > 6000
                ? QualityWarningSeverity.Critical
                : QualityWarningSeverity.Warning;

            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.WeldDetection,
                Severity = severity,
                Title = "Excessive Weld Detection",
                Message = $"Detected {weldCount} welds ({weldsPerHour:F0}/hr). " +
                         $"This is far more than expected and likely indicates noise is being detected as welds. " +
                         $"Consider tightening the weld detection parameters.",
                Suggestions = new List<ParameterSuggestion>
                {
                    new()
                    {
                        // Suggestions tighten the detector in the opposite direction to
                        // BuildSparseWeldSuggestions. With a cutoff of 10.0 Hz the range shown is
                        // "13.0–15.0 Hz"; the peak threshold is doubled, the multiplier raised by
                        // 1 to 2, and the interval by 1 s.
                        ParameterName = "Weld High Pass Cutoff",
                        CurrentValue = $"{config.WeldHighPassCutoffHz:F1} Hz",
                        SuggestedValue = $"{(config.WeldHighPassCutoffHz + 3.0):F1}–{(config.WeldHighPassCutoffHz + 5.0):F1} Hz",
                        ConfigSection = "Weld Detection",
                    },
                    new()
                    {
                        ParameterName = "Minimum Peak Threshold",
                        CurrentValue = $"{config.WeldMinimumPeakThreshold:F3}",
                        SuggestedValue = $"{(config.WeldMinimumPeakThreshold * 2.0):F3}",
                        ConfigSection = "Weld Detection",
                    },
                    new()
                    {
                        ParameterName = "Adaptive Threshold Multiplier",
                        CurrentValue = $"{config.WeldAdaptiveThresholdMultiplier:F1}×",
                        SuggestedValue = $"{(config.WeldAdaptiveThresholdMultiplier + 1.0):F1}–{(config.WeldAdaptiveThresholdMultiplier + 2.0):F1}×",
                        ConfigSection = "Weld Detection",
                    },
                    new()
                    {
                        ParameterName = "Minimum Interval",
                        CurrentValue = $"{config.WeldMinimumIntervalSeconds:F1}s",
                        SuggestedValue = $"Try increasing (e.g. {(config.WeldMinimumIntervalSeconds + 1.0):F1}s)",
                        ConfigSection = "Weld Detection",
                    },
                },
            });
        }
    }

    private static void AssessShockDetection(
        QualityAssessmentResult result,
        int shockCount,
        int highShockCount,
        double? avgShockMagnitude,
        int maxShockEventsConfig,
        AnalysisConfigSettings config)
    {
        // Both shock checks run independently, so one run can receive a ratio warning and a cap
        // warning together.
        AssessHighShockRatio(result, shockCount, highShockCount, avgShockMagnitude, config);
        AssessShockCap(result, shockCount, maxShockEventsConfig, config);
    }

    // Large number of high shocks
    private static void AssessHighShockRatio(
        QualityAssessmentResult result,
        int shockCount,
        int highShockCount,
        double? avgShockMagnitude,
        AnalysisConfigSettings config)
    {
        // Needs more than 10 shocks, with high shocks above 70% of the total. For example, 20
        // shocks with 15 high passes because 15 > 14, while 14 high does not.
        if (shockCount > 10 && highShockCount > shockCount * 0.7)
        {
            // The cast avoids integer division, so 15 of 20 gives 75 rather than 0. If
            // avgShockMagnitude is null, neither branch below runs and no warning is added.
            double percentHigh = (double)highShockCount / shockCount * 100;

            // If avg magnitude is low despite many "high" shocks, the thresholds are too low
            if (avgShockMagnitude.HasValue && avgShockMagnitude < 10.0)
            {
                // Below an average of 10g the cause is taken to be thresholds that are too low,
                // reported as a Warning.
                result.Warnings.Add(new QualityWarning
                {
                    Category = QualityWarningCategory.ShockDetection,
                    Severity = QualityWarningSeverity.Warning,
                    Title = "Many High Shocks (Threshold Issue)",
                    Message = $"{highShockCount} of {shockCount} shocks ({percentHigh:F0}%) are classified as high, " +
                             $"but the average magnitude is only {avgShockMagnitude:F1}g. " +
                             $"This suggests the high-shock thresholds are set too low rather than the shocks being genuinely severe.",
                    Suggestions = new List<ParameterSuggestion>
                    {
                        new()
                        {
                            // Every suggestion raises a shock threshold: the multiple by 1 to 2,
                            // the relative multiple by 2, and the absolute threshold by 5g.
                            ParameterName = "Shock Threshold Multiple",
                            CurrentValue = $"{config.ShockThresholdMultiple:F1}×",
                            SuggestedValue = $"{(config.ShockThresholdMultiple + 1.0):F1}–{(config.ShockThresholdMultiple + 2.0):F1}×",
                            ConfigSection = "Shock Detection",
                        },
                        new()
                        {
                            ParameterName = "High Shock Relative Multiple",
                            CurrentValue = $"{config.HighShockRelativeMultiple:F1}×",
                            SuggestedValue = $"{(config.HighShockRelativeMultiple + 2.0):F1}×",
                            ConfigSection = "Shock Detection",
                        },
                        new()
                        {
                            ParameterName = "High Shock Absolute Threshold",
                            CurrentValue = $"{config.HighShockAbsoluteOnlyThreshold:F1}g",
                            SuggestedValue = $"{(config.HighShockAbsoluteOnlyThreshold + 5.0):F1}g",
                            ConfigSection = "Shock Detection",
                        },
                    },
                });
            }
            else if (avgShockMagnitude.HasValue && avgShockMagnitude >= 10.0)
            {
                // High avg magnitude with many high shocks — suggest possible mounting issue
                result.Warnings.Add(new QualityWarning
                {
                    Category = QualityWarningCategory.ShockDetection,
                    Severity = QualityWarningSeverity.Info,
                    Title = "Many High Shocks (Possible Loose Mount)",
                    Message = $"{highShockCount} of {shockCount} shocks ({percentHigh:F0}%) are classified as high " +
                             $"with an average magnitude of {avgShockMagnitude:F1}g. " +
                             $"If the device was loosely mounted, these shocks may reflect device movement rather than pipeline events. " +
                             $"Consider increasing Max Shock Events to capture all events.",
                    Suggestions = new List<ParameterSuggestion>
                    {
                        new()
                        {
                            // The suggestion doubles config.MaxShockEvents, while AssessShockCap
                            // below uses the separately passed cap for its test.
                            ParameterName = "Max Shock Events",
                            CurrentValue = $"{config.MaxShockEvents}",
                            SuggestedValue = $"{config.MaxShockEvents * 2}",
                            ConfigSection = "Shock Detection",
                        },
                    },
                });
            }
        }
    }

    // Shock cap reached
    private static void AssessShockCap(
        QualityAssessmentResult result,
        int shockCount,
        int maxShockEventsConfig,
        AnalysisConfigSettings config)
    {
        // Uses >= so that a count exactly equal to the cap counts as reached. The test uses the
        // maxShockEventsConfig argument, while the suggestion text reads config.MaxShockEvents.
        if (shockCount >= maxShockEventsConfig)
        {
            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.ShockDetection,
                Severity = QualityWarningSeverity.Warning,
                Title = "Shock Event Cap Reached",
                Message = $"The maximum number of shock events ({maxShockEventsConfig}) was reached. " +
                         $"Some shock events may not have been recorded. " +
                         $"Increase the cap to ensure all events are captured.",
                Suggestions = new List<ParameterSuggestion>
                {
                    new()
                    {
                        // Offers a range of two to three times the configured cap, e.g. 500
                        // becomes "1000–1500".
                        ParameterName = "Max Shock Events",
                        CurrentValue = $"{config.MaxShockEvents}",
                        SuggestedValue = $"{config.MaxShockEvents * 2}–{config.MaxShockEvents * 3}",
                        ConfigSection = "Shock Detection",
                    },
                },
            });
        }
    }

    /// <summary>
    /// A high coefficient of variation in speed is treated as a sign of unreliable weld spacing, so
    /// the suggestions loosen weld detection in the same way as for sparse welds.
    /// </summary>
    private static void AssessSpeedProfile(
        QualityAssessmentResult result,
        int weldCount,
        double? speedCoefficientOfVariation,
        double runDurationHours,
        AnalysisConfigSettings config)
    {
        // Only flag erratic speed when we have enough weld data to be meaningful
        if (speedCoefficientOfVariation.HasValue &&
            speedCoefficientOfVariation > 1.5 &&
            weldCount > 50)
        {
            // BuildSparseWeldSuggestions returns a new list, so adding to it here does not affect
            // other warnings. The final list has five entries: four weld settings plus the
            // smoothing window.
            var suggestions = BuildSparseWeldSuggestions(config);

            suggestions.Add(new ParameterSuggestion
            {
                ParameterName = "Speed Smoothing Window",
                CurrentValue = $"{config.SpeedSmoothingWindowSize}",
                SuggestedValue = $"Try increasing (e.g. {config.SpeedSmoothingWindowSize + 3})",
                ConfigSection = "Vibration Analysis",
            });

            // Added only when the variation is above 1.5 and there are more than 50 welds; a null
            // coefficient adds nothing.
            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.SpeedProfile,
                Severity = QualityWarningSeverity.Warning,
                Title = "Erratic Speed Profile",
                Message = $"Speed estimates have a coefficient of variation of {speedCoefficientOfVariation:F2}, " +
                         $"which indicates high variability. This suggests inconsistent weld detection is producing " +
                         $"unreliable inter-weld distances and speed calculations.",
                Suggestions = suggestions,
            });
        }
    }

    /// <summary>
    /// Compares the user's expected speed with the average detected speed and flags ratios far
    /// outside the expected range.
    /// </summary>
    private static void AssessExpectedVsDetectedSpeed(
        QualityAssessmentResult result,
        double? expectedSpeedMph,
        double? detectedAvgSpeedMph,
        int weldCount,
        AnalysisConfigSettings config)
    {
        // Both speeds must be present and there must be at least 20 welds; otherwise the
        // comparison is skipped with no warning.
        if (!expectedSpeedMph.HasValue || !detectedAvgSpeedMph.HasValue || weldCount < 20)
            return;

        double expected = expectedSpeedMph.Value;
        double detected = detectedAvgSpeedMph.Value;

        // A zero or negative speed stops here, which keeps the ratio below from dividing by zero
        // or changing sign.
        if (expected <= 0 || detected <= 0)
            return;

        // Speed is joint length over weld interval. Example: expected 2.0 mph and detected 7.0 mph
        // gives 3.5, above 3.0, so false welds are assumed; detected 0.5 mph gives 0.25, below
        // 0.33, so missed welds are assumed. Ratios from 0.33 to 3.0 inclusive raise nothing.
        double ratio = detected / expected;

        if (ratio > 3.0)
        {
            // The suggestions match those for excessive welds except that Minimum Interval is left
            // out, since the case is the same: too many detections.
            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.SpeedProfile,
                Severity = QualityWarningSeverity.Warning,
                Title = "Detected Speed Much Higher Than Expected",
                Message = $"Expected pig speed was ~{expected:F1} mph but the average detected speed is {detected:F1} mph " +
                         $"({ratio:F1}× higher). This suggests many false weld detections between real welds, " +
                         $"producing artificially short weld intervals and inflated speed estimates.",
                Suggestions = new List<ParameterSuggestion>
                {
                    new()
                    {
                        ParameterName = "Weld High Pass Cutoff",
                        CurrentValue = $"{config.WeldHighPassCutoffHz:F1} Hz",
                        SuggestedValue = $"{(config.WeldHighPassCutoffHz + 3.0):F1}–{(config.WeldHighPassCutoffHz + 5.0):F1} Hz",
                        ConfigSection = "Weld Detection",
                    },
                    new()
                    {
                        ParameterName = "Adaptive Threshold Multiplier",
                        CurrentValue = $"{config.WeldAdaptiveThresholdMultiplier:F1}×",
                        SuggestedValue = $"{(config.WeldAdaptiveThresholdMultiplier + 1.0):F1}–{(config.WeldAdaptiveThresholdMultiplier + 2.0):F1}×",
                        ConfigSection = "Weld Detection",
                    },
                    new()
                    {
                        ParameterName = "Minimum Peak Threshold",
                        CurrentValue = $"{config.WeldMinimumPeakThreshold:F3}",
                        SuggestedValue = $"{(config.WeldMinimumPeakThreshold * 2.0):F3}",
                        ConfigSection = "Weld Detection",
                    },
                },
            });
        }
        else if (ratio < 0.33)
        {
            // Because ratio is positive here, 1.0 / ratio is safe and shows the shortfall as a
            // factor; a ratio of 0.25 is shown as "4.0× lower".
            result.Warnings.Add(new QualityWarning
            {
                Category = QualityWarningCategory.SpeedProfile,
                Severity = QualityWarningSeverity.Warning,
                Title = "Detected Speed Much Lower Than Expected",
                Message = $"Expected pig speed was ~{expected:F1} mph but the average detected speed is {detected:F1} mph " +
                         $"({1.0 / ratio:F1}× lower). This suggests the weld detector is missing many real welds, " +
                         $"causing long weld intervals and low speed estimates.",
                Suggestions = BuildSparseWeldSuggestions(config),
            });
        }
    }

    /// <summary>
    /// Builds suggestions that make weld detection more sensitive. With a cutoff of 10.0 Hz, the
    /// range shown is "6.0–8.0 Hz"; the peak threshold is halved and the multiplier lowered by 1.
    /// </summary>
    private static List<ParameterSuggestion> BuildSparseWeldSuggestions(AnalysisConfigSettings config)
    {
        // A new list is built on every call, so callers such as AssessSpeedProfile may append to
        // it without changing any other warning's suggestions.
        return new List<ParameterSuggestion>
        {
            new()
            {
                ParameterName = "Weld High Pass Cutoff",
                CurrentValue = $"{config.WeldHighPassCutoffHz:F1} Hz",
                SuggestedValue = $"{(config.WeldHighPassCutoffHz - 4.0):F1}–{(config.WeldHighPassCutoffHz - 2.0):F1} Hz",
                ConfigSection = "Weld Detection",
            },
            new()
            {
                ParameterName = "Minimum Peak Threshold",
                CurrentValue = $"{config.WeldMinimumPeakThreshold:F3}",
                SuggestedValue = $"{(config.WeldMinimumPeakThreshold / 2.0):F3}",
                ConfigSection = "Weld Detection",
            },
            new()
            {
                ParameterName = "Adaptive Threshold Multiplier",
                CurrentValue = $"{config.WeldAdaptiveThresholdMultiplier:F1}×",
                SuggestedValue = $"{(config.WeldAdaptiveThresholdMultiplier - 1.0):F1}×",
                ConfigSection = "Weld Detection",
            },
            new()
            {
                ParameterName = "Minimum Interval",
                CurrentValue = $"{config.WeldMinimumIntervalSeconds:F1}s",
                SuggestedValue = $"Check expected pig transit time per joint",
                ConfigSection = "Weld Detection",
            },
        };
    }
}
