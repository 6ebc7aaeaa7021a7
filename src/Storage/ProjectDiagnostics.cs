/*
 * Carries the results of a project alignment check, filled in by callers, and turns them into a
 * readable text report through GetSummary. SensorFileInfo holds one row per sensor file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Diagnostics information about a project's file alignment
/// </summary>
public class ProjectDiagnostics
{
    public bool TimestampFileExists { get; set; }
    public long TimestampCount { get; set; }
    public DateTime FirstTimestamp { get; set; }
    public DateTime LastTimestamp { get; set; }
    public List<SensorFileInfo> SensorFiles { get; set; } = new();
    public List<string> MisalignedFiles { get; set; } = new();
    public bool HasMisalignment { get; set; }

    public string GetSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Project Diagnostics ===");
        sb.AppendLine($"Timestamps: {TimestampCount:N0} samples");
        sb.AppendLine($"Time Range: {FirstTimestamp:yyyy-MM-dd HH:mm:ss.fff} to {LastTimestamp:yyyy-MM-dd HH:mm:ss.fff}");
        // Uses the two timestamps as they were set; left at their defaults this prints 0.0
        // minutes, and a LastTimestamp earlier than FirstTimestamp gives a negative duration.
        sb.AppendLine($"Duration: {(LastTimestamp - FirstTimestamp).TotalMinutes:F1} minutes");
        sb.AppendLine();
        sb.AppendLine($"Sensor Files ({SensorFiles.Count}):");
        
        foreach (var file in SensorFiles)
        {
            // The custom format puts a sign on nonzero differences: 5 prints +5, -3 prints -3 and
            // 0 prints 0.
            var status = file.IsAligned ? "OK" : $"MISALIGNED (diff={file.Difference:+#;-#;0})";
            sb.AppendLine($"  {file.FileName,-30} {file.SampleCount,12:N0} samples  [{file.RateType}]  {status}");
        }
        
        // The warning follows HasMisalignment as the caller set it, not the IsAligned flags of the
        // listed files, so the two must be kept consistent.
        if (HasMisalignment)
        {
            sb.AppendLine();
            sb.AppendLine("WARNING: Misaligned files detected! This may cause timing issues.");
            sb.AppendLine("Consider recreating the project from raw data files.");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("All files are properly aligned.");
        }
        
        return sb.ToString();
    }
}

public class SensorFileInfo
{
    public SensorType SensorType { get; set; }
    public string FileName { get; set; } = "";
    public string RateType { get; set; } = "";
    public long SampleCount { get; set; }
    public long ExpectedCount { get; set; }
    public long FileSize { get; set; }
    public bool IsAligned { get; set; }
    public long Difference { get; set; }
}
