using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Models;

/// <summary>
/// Represents a timing anchor for mapping RTC timestamps to high-precision time.
/// Uses packet timestamps from data packets as the source of truth for timing calibration.
/// </summary>
public class TimingAnchor
{
    /// <summary>
    /// Packet timestamp from PIG device (RTC time)
    /// </summary>
    public uint PacketTimestamp { get; set; }
    
    /// <summary>
    /// High-precision timestamp (Stopwatch-based when available)
    /// </summary>
    public DateTime EdgeTime { get; set; }
    
    /// <summary>
    /// Cumulative sample index from start of recording
    /// </summary>
    public long CumulativeSampleIndex { get; set; }
    
    /// <summary>
    /// Packet number for debugging/analysis
    /// </summary>
    public int PacketNumber { get; set; }
}

/// <summary>
/// Represents timing calculation results for a recording segment between anchors
/// </summary>
public class TimingSegment
{
    /// <summary>
    /// Starting timing anchor for this segment
    /// </summary>
    public TimingAnchor StartAnchor { get; set; } = null!;
    
    /// <summary>
    /// Ending timing anchor for this segment
    /// </summary>
    public TimingAnchor EndAnchor { get; set; } = null!;
    
    /// <summary>
    /// Number of samples in this segment
    /// </summary>
    public long SampleCount { get; set; }
    
    /// <summary>
    /// Duration of this segment
    /// </summary>
    public TimeSpan Duration { get; set; }
    
    /// <summary>
    /// Calculated sample rate for this segment (Hz)
    /// </summary>
    public double ActualSamplingRate { get; set; }
    
    /// <summary>
    /// Time between samples in this segment (ticks)
    /// </summary>
    public long SampleIntervalTicks { get; set; }
    
    /// <summary>
    /// Range of sample indices in this segment (inclusive)
    /// </summary>
    public (long start, long end) SampleRange { get; set; }
}

/// <summary>
/// Comprehensive timing calibration data for a complete recording
/// </summary>
public class TimingCalibrationData
{
    /// <summary>
    /// All timing anchors found in the data
    /// </summary>
    public List<TimingAnchor> Anchors { get; set; } = new();
    
    /// <summary>
    /// Timing segments between consecutive anchors
    /// </summary>
    public List<TimingSegment> Segments { get; set; } = new();
    
    /// <summary>
    /// Overall average sampling rate across all segments
    /// </summary>
    public double AverageSamplingRate { get; set; }
    
    /// <summary>
    /// Minimum sampling rate observed across segments
    /// </summary>
    public double MinSamplingRate { get; set; }
    
    /// <summary>
    /// Maximum sampling rate observed across segments
    /// </summary>
    public double MaxSamplingRate { get; set; }
    
    /// <summary>
    /// Total number of samples in the recording
    /// </summary>
    public long TotalSamples { get; set; }
    
    /// <summary>
    /// Total duration of the recording
    /// </summary>
    public TimeSpan TotalDuration { get; set; }
}
