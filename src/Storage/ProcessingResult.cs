using System;
using System.IO;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Result of processing a pigvue data file.
/// </summary>
public class ProcessingResult
{
    /// <summary>
    /// File header with metadata.
    /// </summary>
    public PigDataFileHeader Header { get; set; } = new();

    /// <summary>
    /// Total number of samples processed.
    /// </summary>
    public long TotalSamples { get; set; }

    /// <summary>
    /// Number of data packets processed.
    /// </summary>
    public int PacketsProcessed { get; set; }

    /// <summary>
    /// File start timestamp.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// File end timestamp.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Total recording duration.
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Number of sensors.
    /// </summary>
    public int SensorCount { get; set; }

    /// <summary>
    /// Time taken to process the file in seconds.
    /// </summary>
    public double ProcessingTimeSeconds { get; set; }
}
