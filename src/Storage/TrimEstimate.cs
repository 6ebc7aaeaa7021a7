using System;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Estimate of what trimming would produce without actually doing the trim
/// </summary>
public class TrimEstimate
{
    /// <summary>Whether the estimate is valid</summary>
    public bool IsValid { get; set; }
    
    /// <summary>Error message if invalid</summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>Original start time</summary>
    public DateTime OriginalStartTime { get; set; }
    
    /// <summary>Original end time</summary>
    public DateTime OriginalEndTime { get; set; }
    
    /// <summary>Estimated trimmed start time</summary>
    public DateTime TrimmedStartTime { get; set; }
    
    /// <summary>Estimated trimmed end time</summary>
    public DateTime TrimmedEndTime { get; set; }
    
    /// <summary>Original duration</summary>
    public TimeSpan OriginalDuration { get; set; }
    
    /// <summary>Trimmed duration</summary>
    public TimeSpan TrimmedDuration { get; set; }
    
    /// <summary>Original sample count</summary>
    public long OriginalSampleCount { get; set; }
    
    /// <summary>Trimmed sample count</summary>
    public long TrimmedSampleCount { get; set; }
    
    /// <summary>Original size in bytes</summary>
    public long OriginalSizeBytes { get; set; }
    
    /// <summary>Estimated trimmed size in bytes</summary>
    public long EstimatedTrimmedSizeBytes { get; set; }
    
    /// <summary>Estimated size reduction percentage</summary>
    public double EstimatedSizeReductionPercent => 
        OriginalSizeBytes > 0 ? (1.0 - (double)EstimatedTrimmedSizeBytes / OriginalSizeBytes) * 100 : 0;
}
