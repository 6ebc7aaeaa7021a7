/*
 * Holds one run's analysis results for report building, with many figures derived on each read
 * rather than stored. Counts and totals are recomputed from the Stoppages, Bends and DataGaps
 * lists every time they are read. The weld, vibration, cap and pipeline section values all pass
 * through WeldDetectionResult: when it is null, counts read 0, flags read false, lists read empty,
 * and the speed profile and section summary read null. DataGapInfo describes one gap, and
 * ReportProgress carries progress state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace PigViewAnalytics.Core.Analysis
{
    public class ReportData
    {
        public string RunId { get; set; }
        public string ProjectName { get; set; } = "";
        public DateTime DataStartTime { get; set; }
        public DateTime DataEndTime { get; set; }
        /// <summary>
        /// Negative when DataEndTime is earlier than DataStartTime.
        /// </summary>
        public TimeSpan DataDuration => DataEndTime - DataStartTime;
        public ReportTier Tier { get; set; }
        /// <summary>
        /// Stamped in UTC when the object is built, not when the report is written.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Counts every entry, including dismissed ones and other classifications that
        /// TotalStoppageTime leaves out.
        /// </summary>
        public int StoppageCount => Stoppages.Count;
        public TimeSpan TotalStoppageTime
        {
            get
            {
                // Example: a 30 s Stoppage, a dismissed 20 s Stoppage and a 10 s entry of another
                // classification total 30 s.
                TimeSpan total = TimeSpan.Zero;
                foreach (var s in Stoppages)
                    if (s.Classification == StoppageType.Stoppage && !s.IsDismissed)
                        total += s.Duration;
                return total;
            }
        }
        /// <summary>
        /// Example: 30 s of stoppage over a 600 s run gives 30 / 600 × 100 = 5.0; a zero or
        /// negative duration gives 0 instead of dividing.
        /// </summary>
        public double StoppagePercentage => DataDuration.TotalSeconds > 0
            ? (TotalStoppageTime.TotalSeconds / DataDuration.TotalSeconds * 100.0) : 0;

        public int BendCount => Bends.Count;
        public GyroBiasCalibration GyroBiasCalibration { get; set; }

        // ── Weld-derived data ─────────────────────────────────────────
        public WeldDetectionResult WeldDetectionResult { get; set; }
        public int WeldCount => WeldDetectionResult?.ValidWeldCount ?? 0;
        /// <summary>
        /// Unlike the list properties, this returns null, not an empty object, when there is no
        /// weld result.
        /// </summary>
        public WeldBasedSpeedProfile SpeedProfile => WeldDetectionResult?.SpeedProfile;
        /// <summary>
        /// The fallback list is new on every read, so items added to it are not kept.
        /// </summary>
        public List<NotableFeature> NotableFeatures => WeldDetectionResult?.NotableFeatures ?? new();
        public int NotableFeatureCount => WeldDetectionResult?.NotableFeatureCount ?? 0;
        public List<VibrationEvent> VibrationEvents => WeldDetectionResult?.VibrationEvents ?? new();
        public int VibrationEventCount => WeldDetectionResult?.VibrationEventCount ?? 0;
        public int ShockEventCount => WeldDetectionResult?.ShockEventCount ?? 0;
        public int ElevatedVibrationCount => WeldDetectionResult?.ElevatedVibrationCount ?? 0;

        // ── Cap tracking ──────────────────────────────────────────────
        public int TotalShockEventsBeforeCap => WeldDetectionResult?.TotalShockEventsBeforeCap ?? 0;
        public int TotalVibrationZonesBeforeCap => WeldDetectionResult?.TotalVibrationZonesBeforeCap ?? 0;
        public bool ShockEventsCapped => WeldDetectionResult?.ShockEventsCapped ?? false;
        public bool VibrationZonesCapped => WeldDetectionResult?.VibrationZonesCapped ?? false;

        // ── Pipeline section data ────────────────────────────────────
        public List<PipelineSection> PipelineSections => WeldDetectionResult?.PipelineSections ?? new();
        /// <summary>
        /// Null when there is no weld result, so callers must check before reading it.
        /// </summary>
        public PipelineSectionSummary PipelineSectionSummary => WeldDetectionResult?.SectionSummary;
        public int PipelineSectionCount => PipelineSections.Count;

        // ── Unit settings ────────────────────────────────────────────
        public string PressureUnit { get; set; } = "psi";
        /// <summary>
        /// The units default to psi and °F unless the caller sets them; nothing in this class
        /// converts values between units.
        /// </summary>
        public string TemperatureUnit { get; set; } = "°F";

        // ── Device / run metadata ────────────────────────────────────
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareRevision { get; set; }
        public string FirmwareRevision { get; set; }
        public bool HasGyroscopeData { get; set; }
        public bool HasPressureData { get; set; }
        public bool HasTemperatureData { get; set; }
        /// <summary>
        /// Null means no median was set, as distinct from a real reading of 0.
        /// </summary>
        public double? MedianPressure { get; set; }
        public double? MedianTemperature { get; set; }

        // ── Data quality ─────────────────────────────────────────────
        public int DataGapCount => DataGaps.Count;
        /// <summary>
        /// Sums the stored DurationSeconds rather than EndTime minus StartTime; gaps of 1.5 s and
        /// 2.5 s give 4 s, and no gaps give zero.
        /// </summary>
        public TimeSpan TotalGapDuration => TimeSpan.FromSeconds(DataGaps.Sum(g => g.DurationSeconds));

        public List<Stoppage> Stoppages { get; set; } = new();
        public List<Bend> Bends { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Unlike the other Has flags, this one starts true and must be cleared explicitly when
        /// accelerometer data is missing.
        /// </summary>
        public bool HasAccelerometerData { get; set; } = true;
        public List<DataGapInfo> DataGaps { get; set; } = new();
    }

    public class DataGapInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double DurationSeconds { get; set; }
        /// <summary>
        /// Used when the code that records a gap gives no specific reason.
        /// </summary>
        public string Reason { get; set; } = "Data break detected";
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Progress
    // ═══════════════════════════════════════════════════════════════════════

    public class ReportProgress
    {
        public double PercentComplete { get; set; }
        public string CurrentStep { get; set; } = "";
        public string StatusMessage { get; set; }
    }
}
