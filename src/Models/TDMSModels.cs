using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Models;

/// <summary>
/// Represents a PIG data file header structure
/// </summary>
public class PigDataFileHeader
{
    /// <summary>
    /// File version/type identifier
    /// </summary>
    public byte Version { get; set; }
    
    /// <summary>
    /// Product type identifier
    /// </summary>
    public byte ProductId { get; set; }
    
    /// <summary>
    /// Hardware revision (major.minor)
    /// </summary>
    public byte HardwareRevisionMajor { get; set; }
    
    /// <summary>
    /// Hardware revision (minor)
    /// </summary>
    public byte HardwareRevisionMinor { get; set; }
    
    /// <summary>
    /// Device serial number
    /// </summary>
    public uint SerialNumber { get; set; }
    
    /// <summary>
    /// Firmware revision (major.minor.build)
    /// </summary>
    public byte FirmwareRevisionMajor { get; set; }
    
    /// <summary>
    /// Firmware revision (minor)
    /// </summary>
    public byte FirmwareRevisionMinor { get; set; }
    
    /// <summary>
    /// Firmware revision (build number)
    /// </summary>
    public byte FirmwareRevisionBuild { get; set; }
    
    /// <summary>
    /// Device name
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;
    
    /// <summary>
    /// File creation timestamp
    /// </summary>
    public DateTime CreatedDate { get; set; }
    
    // Configuration data from file header
    public byte TransmitterEnabled { get; set; }
    /// <summary>
    /// These configuration fields are raw bytes copied from the file header. The model applies no
    /// range or meaning to them.
    /// </summary>
    public byte DutyCycleEnabled { get; set; }
    public byte WaterShutdown { get; set; }
    public byte Frequency { get; set; }
    public byte Amplitude { get; set; }
    public byte Channel { get; set; }
    
    // Sample rates from file header
    public uint HighRate { get; set; }     // Hz
    /// <summary>
    /// Rates are in Hz and are stored unvalidated, so zero is possible.
    /// </summary>
    public uint MediumRate { get; set; }   // Hz
    public uint LowRate { get; set; }      // Hz
    
    // Input bitmap configuration from file header  
    public uint AnalogHighRateBitmap { get; set; }
    /// <summary>
    /// There is one bitmap per rate tier, with analog and digital inputs kept apart.
    /// </summary>
    public uint AnalogMediumRateBitmap { get; set; }
    public uint AnalogLowRateBitmap { get; set; }
    public uint DigitalHighRateBitmap { get; set; }
    public uint DigitalMediumRateBitmap { get; set; }
    public uint DigitalLowRateBitmap { get; set; }
}

/// <summary>
/// Represents a data packet from PIG HDF binary files
/// </summary>
public class SensorDataPacket
{
    /// <summary>
    /// Timestamp in milliseconds since device startup
    /// </summary>
    public uint Timestamp { get; set; }
    
    /// <summary>
    /// Bitmap of which input channels are present in this packet
    /// </summary>
    public uint InputBitmap { get; set; }
    
    /// <summary>
    /// Odometer reading at time of sampling
    /// </summary>
    public uint Odometer { get; set; }
    
    /// <summary>
    /// Sequence number for gap detection
    /// </summary>
    public uint SequenceNumber { get; set; }
    
    /// <summary>
    /// Accelerometer X axis readings
    /// </summary>
    public short[] AccelX { get; set; } = null!;
    
    /// <summary>
    /// Accelerometer Y axis readings
    /// </summary>
    public short[] AccelY { get; set; } = null!;
    
    /// <summary>
    /// Accelerometer Z axis readings
    /// </summary>
    public short[] AccelZ { get; set; } = null!;
    
    /// <summary>
    /// Gyroscope X axis readings
    /// </summary>
    public short[] GyroX { get; set; } = null!;
    
    /// <summary>
    /// Gyroscope Y axis readings
    /// </summary>
    public short[] GyroY { get; set; } = null!;
    
    /// <summary>
    /// Gyroscope Z axis readings
    /// </summary>
    public short[] GyroZ { get; set; } = null!;
    
    /// <summary>
    /// Geometry sensor readings
    /// </summary>
    public short[] GeometrySensor { get; set; } = null!;
    
    /// <summary>
    /// Smart gauge readings
    /// </summary>
    public short[] SmartGauge { get; set; } = null!;
    
    /// <summary>
    /// Temperature sensor readings
    /// </summary>
    public ushort[] Temperature { get; set; } = null!;
    
    /// <summary>
    /// Pressure sensor readings - Channel 1
    /// </summary>
    public ushort[] Pressure { get; set; } = null!;
    
    /// <summary>
    /// Pressure sensor readings - Channel 2
    /// </summary>
    public ushort[] PressureChannel2 { get; set; } = null!;
    
    /// <summary>
    /// Battery voltage reading
    /// </summary>
    public ushort? BatteryVoltage { get; set; }
    
    /// <summary>
    /// Internal voltage reading  
    /// </summary>
    public ushort? InternalVoltage { get; set; }
    
    /// <summary>
    /// Battery voltage high rate samples
    /// </summary>
    public short[] BatteryVoltageArray { get; set; } = null!;
    
    /// <summary>
    /// DateTime timestamp
    /// </summary>
    public DateTime DateTime { get; set; }
    
    /// <summary>
    /// Timestamp in milliseconds
    /// </summary>
    public double TimestampMilliseconds { get; set; }
}

/// <summary>
/// Represents processed sensor data ready for analysis
/// </summary>
public class ProcessedSensorData
{
    /// <summary>
    /// Accelerometer X axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> AccelX { get; set; } = new();
    
    /// <summary>
    /// Accelerometer Y axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> AccelY { get; set; } = new();
    
    /// <summary>
    /// Accelerometer Z axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> AccelZ { get; set; } = new();
    
    /// <summary>
    /// Gyroscope X axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> GyroX { get; set; } = new();
    
    /// <summary>
    /// Gyroscope Y axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> GyroY { get; set; } = new();
    
    /// <summary>
    /// Gyroscope Z axis data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> GyroZ { get; set; } = new();
    
    /// <summary>
    /// Temperature data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> Temperature { get; set; } = new();
    
    /// <summary>
    /// Pressure channel 1 data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> Pressure { get; set; } = new();
    
    /// <summary>
    /// Pressure channel 2 data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> PressureChannel2 { get; set; } = new();
    
    /// <summary>
    /// Battery voltage data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> BatteryVoltage { get; set; } = new();
    
    /// <summary>
    /// Battery voltage high rate data
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> BatteryVoltageHighRate { get; set; } = new();
    
    /// <summary>
    /// Geometry sensor data (main geometry measurements)
    /// </summary>
    [JsonIgnore]
    public List<DataPoint> GeometrySensor { get; set; } = new();
    
    /// <summary>
    /// Duration of the complete dataset
    /// </summary>
    public TimeSpan Duration { get; set; }
    
    /// <summary>
    /// Start time of the dataset
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// End time of the dataset
    /// </summary>
    public DateTime EndTime { get; set; }
    
    /// <summary>
    /// Total number of data points across all sensors
    /// </summary>
    public long TotalDataPoints { get; set; }
    
    /// <summary>
    /// Data gaps detected in the sequence
    /// </summary>
    [JsonIgnore]
    public List<DataGap> Gaps { get; set; } = new();
    
    /// <summary>
    /// Total number of gaps detected
    /// </summary>
    public long TotalGaps { get; set; }
}

/// <summary>
/// Represents a single data point with timestamp
/// </summary>
public struct DataPoint
{
    /// <summary>
    /// Time of the measurement
    /// </summary>
    public double X { get; set; }
    
    /// <summary>
    /// Measurement value
    /// </summary>
    public double Y { get; set; }
    
    /// <summary>
    /// Timestamp (optional, for more detailed analysis)
    /// </summary>
    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// X is the numeric time axis used for plotting. Timestamp carries the same instant as a
    /// DateTime, and this constructor sets both independently.
    /// </summary>
    public DataPoint(double x, double y, DateTime timestamp)
    {
        // A struct is copied on assignment, so editing a DataPoint taken from a List changes only
        // the copy.
        X = x;
        Y = y;
        Timestamp = timestamp;
    }
}

/// <summary>
/// Represents a gap in data sequence (missing packets)
/// </summary>
public class DataGap
{
    /// <summary>
    /// Starting time of the gap
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// Ending time of the gap
    /// </summary>
    public DateTime EndTime { get; set; }
    
    /// <summary>
    /// Duration of the data gap
    /// </summary>
    public TimeSpan Duration { get; set; }
    
    /// <summary>
    /// Last good sequence number before gap
    /// </summary>
    public uint LastSequenceNumber { get; set; }
    
    /// <summary>
    /// First sequence number after gap
    /// </summary>
    public uint NextSequenceNumber { get; set; }
    
    /// <summary>
    /// Reason for gap (if determinable)
    /// </summary>
    public string Reason { get; set; } = string.Empty;
    
    /// <summary>
    /// Estimated number of missed packets
    /// </summary>
    public long MissedPackets { get; set; }
}

/// <summary>
/// Overall PIG data file container with header and processed data
/// </summary>
public class PigDataFile
{
    /// <summary>
    /// File path
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    
    /// <summary>
    /// File name (without path)
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    
    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; set; }
    
    /// <summary>
    /// File header information
    /// </summary>
    public PigDataFileHeader Header { get; set; } = new();
    
    /// <summary>
    /// Processed sensor data
    /// </summary>
    public ProcessedSensorData Data { get; set; } = new();
    
    /// <summary>
    /// Processing timestamp
    /// </summary>
    public DateTime CreatedDate { get; set; }
    
    /// <summary>
    /// Last modification timestamp
    /// </summary>
    public DateTime LastModified { get; set; }
    
    /// <summary>
    /// Whether the file has been successfully loaded
    /// </summary>
    public bool IsLoaded { get; set; }
    
    /// <summary>
    /// Any error messages during processing
    /// </summary>
    public List<string> Errors { get; set; } = new();
    
    /// <summary>
    /// Detected gaps in the data sequence
    /// </summary>
    [JsonIgnore]
    public List<DataGap> Gaps { get; set; } = new();
    
    /// <summary>
    /// Whether the file has processing errors
    /// </summary>
    public bool HasErrors { get; set; }
    
    /// <summary>
    /// Hash of the source file for cache validation
    /// </summary>
    public string CacheHash { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether this file has been loaded from cache
    /// </summary>
    public bool IsCached { get; set; }
}

/// <summary>
/// Represents a complete PIG data project with multiple files
/// </summary>
public class PigDataProject
{
    /// <summary>
    /// Path to the project file
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    
    /// <summary>
    /// Project directory containing the files
    /// </summary>
    public string ProjectDirectory { get; set; } = string.Empty;
    
    /// <summary>
    /// Override name for the project (empty = use directory name)
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Project creation date
    /// </summary>
    public DateTime CreatedDate { get; set; }
    
    /// <summary>
    /// Last modified date
    /// </summary>
    public DateTime LastModified { get; set; }
    
    /// <summary>
    /// Project files
    /// </summary>
    public List<PigDataFile> Files { get; set; } = new();
    
    /// <summary>
    /// Earliest data time across all files
    /// </summary>
    public DateTime? EarliestDataTime { get; set; }
    
    /// <summary>
    /// Latest data time across all files
    /// </summary>
    public DateTime? LatestDataTime { get; set; }
    
    /// <summary>
    /// Total duration covered by all files
    /// </summary>
    public TimeSpan? TotalDuration { get; set; }
    
    /// <summary>
    /// Total data points across all files
    /// </summary>
    public long TotalDataPoints { get; set; }
    
    /// <summary>
    /// Total gaps detected across all files
    /// </summary>
    public long TotalGaps { get; set; }
    
    /// <summary>
    /// Description or notes about this project
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Project version for compatibility tracking
    /// </summary>
    public string Version { get; set; } = "1.0";
}

/// <summary>
/// Constants related to PIG data structures
/// </summary>
public static class PigDataConstants
{
    /// <summary>
    /// Sync value for file header validation
    /// </summary>
    public const ushort FILE_HEADER_SYNC = 0xC8EC;
    
    /// <summary>
    /// Sync value for data packet validation
    /// </summary>
    public const ushort DATA_PACKET_SYNC = 0x894A;
    
    /// <summary>
    /// Number of samples per high-rate packet
    /// </summary>
    public const int SAMPLES_PER_HIGH_RATE_PACKET = 40;
    
    /// <summary>
    /// Number of samples per medium-rate packet
    /// </summary>
    public const int SAMPLES_PER_MEDIUM_RATE_PACKET = 10;
    
    /// <summary>
    /// Number of samples per low-rate packet
    /// </summary>
    public const int SAMPLES_PER_LOW_RATE_PACKET = 1;
    
    /// <summary>
    /// Maximum file size (1GB)
    /// </summary>
    public const long FILE_SIZE_LIMIT = 1073741824; // 1GB
    
    /// <summary>
    /// PIG legacy epoch start (January 1, 2017)
    /// </summary>
    public static readonly DateTime EPOCH_START = new(2017, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
