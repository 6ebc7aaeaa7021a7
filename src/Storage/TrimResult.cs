using System;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Result of a trim operation showing what was trimmed
/// </summary>
public class TrimResult
{
    /// <summary>Original start time before trimming</summary>
    public DateTime OriginalStartTime { get; set; }
    
    /// <summary>Original end time before trimming</summary>
    public DateTime OriginalEndTime { get; set; }
    
    /// <summary>New start time after trimming</summary>
    public DateTime TrimmedStartTime { get; set; }
    
    /// <summary>New end time after trimming</summary>
    public DateTime TrimmedEndTime { get; set; }
    
    /// <summary>Number of samples before trimming</summary>
    public long OriginalSampleCount { get; set; }
    
    /// <summary>Number of samples after trimming</summary>
    public long TrimmedSampleCount { get; set; }
    
    /// <summary>Duration of original data</summary>
    public TimeSpan OriginalDuration => OriginalEndTime - OriginalStartTime;
    
    /// <summary>Duration after trimming</summary>
    public TimeSpan TrimmedDuration => TrimmedEndTime - TrimmedStartTime;
    
    /// <summary>Original total size in bytes</summary>
    public long OriginalSizeBytes { get; set; }
    
    /// <summary>Trimmed total size in bytes</summary>
    public long TrimmedSizeBytes { get; set; }
    
    /// <summary>Size reduction percentage</summary>
    public double SizeReductionPercent => 
        OriginalSizeBytes > 0 ? (1.0 - (double)TrimmedSizeBytes / OriginalSizeBytes) * 100 : 0;
    
    /// <summary>Output directory where trimmed data was saved</summary>
    public string OutputDirectory { get; set; } = "";
    
    /// <summary>Whether trimming was done in-place</summary>
    public bool IsInPlace { get; set; }
}
