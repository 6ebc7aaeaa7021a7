/*
 * Bundles one detection run's output: the weld list, speed profile, notable features, vibration
 * and shock events, pipeline sections and summary, quality metrics and the config used. Every
 * count is recomputed from the lists on each read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Container for weld detection results along with quality metrics.
/// </summary>
public class WeldDetectionResult
{
    public List<DetectedWeld> Welds { get; set; } = new();
    public int TotalWeldCount => Welds.Count;
    public int ValidWeldCount => Welds.Count(w => !w.IsFiltered);

    public WeldBasedSpeedProfile SpeedProfile { get; set; } = new();

    public List<NotableFeature> NotableFeatures { get; set; } = new();
    public int NotableFeatureCount => NotableFeatures.Count;
    public List<VibrationEvent> VibrationEvents { get; set; } = new();
    public int VibrationEventCount => VibrationEvents.Count;
    /// <summary>
    /// The shock count includes both ordinary and high shock events; elevated vibration zones are
    /// counted separately.
    /// </summary>
    public int ShockEventCount => VibrationEvents.Count(e => e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock);
    public int ElevatedVibrationCount => VibrationEvents.Count(e => e.EventType == VibrationEventType.ElevatedVibration);

    // Pre-cap totals (set when caps are applied; 0 means no capping was done)
    public int TotalShockEventsBeforeCap { get; set; }
    public int TotalVibrationZonesBeforeCap { get; set; }
    /// <summary>
    /// True only when a pre-cap total was recorded and it exceeds the current list count; with the
    /// default of 0, this stays false.
    /// </summary>
    public bool ShockEventsCapped => TotalShockEventsBeforeCap > ShockEventCount;
    public bool VibrationZonesCapped => TotalVibrationZonesBeforeCap > ElevatedVibrationCount;

    public PipelineSectionSummary? SectionSummary { get; set; }

    public WeldDetectionQuality Quality { get; set; } = new();
    public WeldDetectionConfig Config { get; set; } = new();

    /// <summary>
    /// Defaults to the UTC time at which the object was constructed.
    /// </summary>
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;

    public List<PipelineSection> PipelineSections { get; set; } = new();
}
