using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

public class ProjectMetadata
{
    public string ProjectName { get; set; } = "";
    public double HighSampleRate { get; set; }  // Hz
    public double MediumSampleRate { get; set; } // Hz
    public long TotalSamples { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Written as 1 by CreateProjectMetadata.
    /// </summary>
    public int Version { get; set; } = 1; // Format version for future compatibility
    
    /// <summary>
    /// List of sensor types present in the project.
    /// Uses fault-tolerant converter to skip unknown sensor types from newer app versions.
    /// </summary>
    [JsonConverter(typeof(FaultTolerantSensorTypeListConverter))]
    public List<SensorType> Sensors { get; set; } = new();
    
    /// <summary>
    /// Per-sensor unit configurations.
    /// Uses fault-tolerant converter to skip unknown sensor types from newer app versions.
    /// </summary>
    [JsonConverter(typeof(FaultTolerantSensorTypeDictionaryConverter))]
    public Dictionary<SensorType, UnitConfiguration> SensorUnits { get; set; } = new();
}
