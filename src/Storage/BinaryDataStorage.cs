using System.Text.Json;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Storage;

/// <summary>
/// Binary file format for streaming pig sensor data.
/// Project structure:
/// MyProject/
///   metadata.json        // Sensor info, sample rates, total samples
///   timestamps.bin       // int64[] timeline (DateTime ticks)
///   accel_x.bin          // float32[] raw accelerometer X values
///   accel_y.bin          // float32[] raw accelerometer Y values
///   accel_z.bin          // float32[] raw accelerometer Z values
///   gyro_x.bin           // float32[] raw gyroscope X values (if enabled)
///   gyro_y.bin           // float32[] raw gyroscope Y values (if enabled)
///   gyro_z.bin           // float32[] raw gyroscope Z values (if enabled)
///   temperature.bin      // float32[] raw temperature values (if enabled)
///   pressure.bin         // float32[] raw pressure values (if enabled)
///   battery.bin          // float32[] raw battery voltage values (if enabled)
/// </summary>
public class BinaryDataStorage
{
    private readonly string _projectDirectory;
    private readonly ILogger<BinaryDataStorage> _logger;
    private ProjectMetadata? _metadata;
    private Dictionary<string, JsonElement>? _projectMetadataUnits; // Cached unit configs
    private bool _projectMetadataLoaded; // Track if we've tried loading

    public string ProjectDirectory => _projectDirectory;

    /// <summary>
    /// Gets the project directory path (method for serialization/logging services).
    /// </summary>
    /// <returns>Project directory path</returns>
    public string GetProjectDirectory()
    {
        return _projectDirectory;
    }

    /// <summary>
    /// Time correction offset applied to all timestamps (in ticks).
    /// </summary>
    public long TimeCorrectionOffsetTicks { get; set; } = 0;

    /// <summary>
    /// Apply time correction to a raw ticks value and return corrected DateTime.
    /// </summary>
    private DateTime ApplyTimeCorrection(long rawTicks)
    {
        // This converts raw file ticks into corrected display time. The offset may be negative,
        // and the DateTime constructor throws if the sum falls outside its range.
        return new DateTime(rawTicks + TimeCorrectionOffsetTicks);
    }

    /// <summary>
    /// Apply time correction to a raw DateTime and return corrected DateTime.
    /// </summary>
    private DateTime ApplyTimeCorrection(DateTime rawTime)
    {
        return rawTime.AddTicks(TimeCorrectionOffsetTicks);
    }

    public BinaryDataStorage(string projectDirectory, ILogger<BinaryDataStorage> logger)
    {
        _projectDirectory = projectDirectory;
        _logger = logger;

        // Create project directory
        Directory.CreateDirectory(_projectDirectory);
    }

    /// <summary>
    /// Initializes a new project with metadata.
    /// </summary>
    public async Task InitializeProjectAsync(ProjectMetadata metadata)
    {
        _metadata = metadata;

        var metadataPath = Path.Combine(_projectDirectory, "metadata.json");
        var json = JsonSerializer.Serialize(metadata, _jsonOptions);
        // This overwrites any existing metadata.json in the project directory.
        await File.WriteAllTextAsync(metadataPath, json);

        _logger.LogInformation("Initialized binary storage project at {ProjectDirectory}", _projectDirectory);
        _logger.LogInformation("Sensors: {SensorCount}, High Rate: {HighRate}Hz, Medium Rate: {MediumRate}Hz",
            metadata.Sensors.Count, metadata.HighSampleRate, metadata.MediumSampleRate);
    }

    /// <summary>
    /// Loads project metadata.
    /// </summary>
    public async Task<ProjectMetadata?> LoadMetadataAsync()
    {
        var metadataPath = Path.Combine(_projectDirectory, "metadata.json");
        if (!File.Exists(metadataPath))
            return null;

        var json = await File.ReadAllTextAsync(metadataPath);
        // The cached metadata is replaced even when the file deserializes to null.
        _metadata = JsonSerializer.Deserialize<ProjectMetadata>(json, _jsonOptions);
        return _metadata;
    }

    /// <summary>
    /// Load project_metadata.json to get accurate unit configurations.
    /// </summary>
    private void LoadProjectMetadataUnits()
    {
        // The flag is set before the attempt, so a missing or bad file is tried only once per
        // instance and later calls return the cached result.
        if (_projectMetadataLoaded)
            return;

        _projectMetadataLoaded = true;

        try
        {
            // project_metadata.json is typically in the parent directory of the .pigview project
            var parentDir = Path.GetDirectoryName(_projectDirectory) ?? _projectDirectory;
            var projectMetadataPath = Path.Combine(parentDir, "project_metadata.json");

            Console.WriteLine($"[UNITS] Looking for project_metadata.json at: {projectMetadataPath}");

            if (File.Exists(projectMetadataPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(projectMetadataPath));
                if (doc.RootElement.TryGetProperty("unitConfigurations", out var unitConfigs))
                {
                    _projectMetadataUnits = new Dictionary<string, JsonElement>();
                    foreach (var prop in unitConfigs.EnumerateObject())
                    {
                        // Clone is needed because the JsonDocument is disposed at the end of this
                        // block, and the cached elements must outlive it.
                        _projectMetadataUnits[prop.Name] = prop.Value.Clone();
                    }
                    Console.WriteLine($"[UNITS] Loaded {_projectMetadataUnits.Count} unit configurations from project_metadata.json");
                    Console.WriteLine($"[UNITS] Keys: {string.Join(", ", _projectMetadataUnits.Keys)}");
                }
            }
            else
            {
                Console.WriteLine($"[UNITS] project_metadata.json not found at: {projectMetadataPath}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UNITS] Failed to load project_metadata.json: {ex.Message}");
        }
    }

    /// <summary>
    /// Get unit from project_metadata.json for a given sensor key.
    /// </summary>
    private string? GetUnitFromProjectMetadata(params string[] sensorKeys)
    {
        LoadProjectMetadataUnits();

        if (_projectMetadataUnits == null)
            return null;

        // Keys are tried in the given order, and the first non-empty unitName wins. Entries that
        // are present but have an empty name are skipped.
        foreach (var key in sensorKeys)
        {
            if (_projectMetadataUnits.TryGetValue(key, out var config))
            {
                if (config.TryGetProperty("unitName", out var unitNameProp))
                {
                    var unitName = unitNameProp.GetString();
                    if (!string.IsNullOrEmpty(unitName))
                    {
                        Console.WriteLine($"[UNITS] Found unit '{unitName}' for key '{key}'");
                        return unitName;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Gets pressure unit from project metadata (fallback to psi).
    /// </summary>
    public string GetPressureUnit()
    {
        // First try project_metadata.json (has accurate user-selected units)
        var unitFromProject = GetUnitFromProjectMetadata("PressureLowRange", "PressureHighRange", "Pressure", "PressureChannel2LowRange", "PressureChannel2HighRange", "PressureChannel2");
        if (!string.IsNullOrEmpty(unitFromProject))
            return unitFromProject;

        // Fallback: Ensure metadata is loaded and contains unit info
        if (_metadata == null)
        {
            var metadataPath = Path.Combine(_projectDirectory, "metadata.json");
            if (File.Exists(metadataPath))
            {
                try
                {
                    var json = File.ReadAllText(metadataPath);
                    _metadata = JsonSerializer.Deserialize<ProjectMetadata>(json, _jsonOptions);
                    Console.WriteLine($"[UNITS] Loaded metadata from {metadataPath}, SensorUnits count={_metadata?.SensorUnits?.Count ?? 0}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[UNITS] Failed to load metadata: {ex.Message}");
                }
            }
        }

        // Try all known pressure sensor types (including range-specific types)
        if (_metadata?.SensorUnits != null && _metadata.SensorUnits.Count > 0)
        {
            // Priority order: Channel 1 pressure, Channel 2 pressure, range-specific variants
            if (_metadata.SensorUnits.TryGetValue(Models.SensorType.PressureHighRange, out var pressureConfig) ||
                _metadata.SensorUnits.TryGetValue(Models.SensorType.PressureLowRange, out pressureConfig) ||
                _metadata.SensorUnits.TryGetValue(Models.SensorType.Pressure, out pressureConfig) ||
                _metadata.SensorUnits.TryGetValue(Models.SensorType.PressureChannel2, out pressureConfig) ||
                _metadata.SensorUnits.TryGetValue(Models.SensorType.PressureChannel2HighRange, out pressureConfig) ||
                _metadata.SensorUnits.TryGetValue(Models.SensorType.PressureChannel2LowRange, out pressureConfig))
            {
                return pressureConfig.UnitName;
            }
            else
            {
                Console.WriteLine($"[UNITS] SensorUnits has {_metadata.SensorUnits.Count} keys but no pressure: {string.Join(", ", _metadata.SensorUnits.Keys)}");
            }
        }
        else
        {
            Console.WriteLine($"[UNITS] GetPressureUnit: metadata={_metadata != null}, SensorUnits count={_metadata?.SensorUnits?.Count ?? 0}");
        }

        // psi is returned when neither metadata source names a pressure unit.
        return "psi"; // Default fallback
    }

    public string GetTemperatureUnit()
    {
        // First try project_metadata.json (has accurate user-selected units)
        var unitFromProject = GetUnitFromProjectMetadata("Temperature");
        if (!string.IsNullOrEmpty(unitFromProject))
            return unitFromProject;

        // Fallback: Ensure metadata is loaded and contains unit info
        if (_metadata == null)
        {
            var metadataPath = Path.Combine(_projectDirectory, "metadata.json");
            if (File.Exists(metadataPath))
            {
                try
                {
                    var json = File.ReadAllText(metadataPath);
                    _metadata = JsonSerializer.Deserialize<ProjectMetadata>(json, _jsonOptions);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[UNITS] Failed to load metadata: {ex.Message}");
                }
            }
        }

        if (_metadata?.SensorUnits?.TryGetValue(Models.SensorType.Temperature, out var config) == true)
        {
            return config.UnitName;
        }

        // °F is returned when no temperature unit is configured.
        return "°F"; // Default fallback
    }

    /// <summary>
    /// Appends sensor data to the appropriate binary file.
    /// </summary>
    public async Task AppendSensorDataAsync(SensorType sensorType, float[] values, long[] timestamps)
    {
        // One timestamp per value is required even though only the reference sensor writes them,
        // so every sensor's batches keep the same shape.
        if (values.Length != timestamps.Length)
            throw new ArgumentException("Values and timestamps must have same length");

        var fileName = GetSensorFileName(sensorType);
        var filePath = Path.Combine(_projectDirectory, fileName);
        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");

        _logger.LogInformation("=== APPENDING {SensorType} DATA ===", sensorType);
        _logger.LogInformation("Values to write: {Count}", values.Length);
        _logger.LogInformation("Timestamps to write: {Count}", timestamps.Length);
        _logger.LogInformation("Sensor file path: {Path}", filePath);
        _logger.LogInformation("Timestamp file path: {Path}", timestampPath);

        // A missing file counts as 0 bytes, so the first append shows its full size as growth.
        var sensorFileSizeBefore = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
        var timestampFileSizeBefore = File.Exists(timestampPath) ? new FileInfo(timestampPath).Length : 0;

        _logger.LogInformation("Sensor file size before: {Size} bytes", sensorFileSizeBefore);
        _logger.LogInformation("Timestamp file size before: {Size} bytes", timestampFileSizeBefore);

        // DETAILED DATA VALIDATION
        if (values.Length > 0)
        {
            _logger.LogInformation("Sample values: [{First}, {Second}, ..., {Last}]",
                values[0], values.Length > 1 ? values[1] : 0.0f, values[values.Length-1]);
        }

        if (timestamps.Length > 0)
        {
            _logger.LogInformation("Sample timestamps: [{First}, {Second}, ..., {Last}]",
                timestamps[0], timestamps.Length > 1 ? timestamps[1] : 0L, timestamps[timestamps.Length-1]);
        }

        // Append sensor data
        using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write))
        using (var writer = new BinaryWriter(fs))
        {
            foreach (var value in values)
            {
                writer.Write(value);
            }
            // The flush happens before disposal so the size read after this block includes every
            // written value.
            writer.Flush();
        }

        // Append timestamps (only for the reference sensor)
        var shouldWriteTimestamps = sensorType == SensorType.AccelerometerX; // AccelerometerX is the reference sensor
        _logger.LogInformation("Should write timestamps for {SensorType}: {ShouldWrite}", sensorType, shouldWriteTimestamps);

        if (shouldWriteTimestamps)
        {
            using (var fs = new FileStream(timestampPath, FileMode.Append, FileAccess.Write))
            using (var writer = new BinaryWriter(fs))
            {
                foreach (var timestamp in timestamps)
                {
                    writer.Write(timestamp);
                }
                writer.Flush();
            }
        }

        var sensorFileSizeAfter = new FileInfo(filePath).Length;
        var timestampFileSizeAfter = File.Exists(timestampPath) ? new FileInfo(timestampPath).Length : 0;

        _logger.LogInformation("Sensor file size after: {Size} bytes (grew by {Growth})",
            sensorFileSizeAfter, sensorFileSizeAfter - sensorFileSizeBefore);
        _logger.LogInformation("Timestamp file size after: {Size} bytes (grew by {Growth})",
            timestampFileSizeAfter, timestampFileSizeAfter - timestampFileSizeBefore);

        _logger.LogInformation("=== COMPLETED {SensorType} DATA APPEND ===", sensorType);
    }

    /// <summary>
    /// Gets overview data for a sensor (decimated for chart rendering).
    /// If the dataset is too large, returns decimated data suitable for initial chart display.
    /// </summary>
    public async Task<OverviewData> GetOverviewDataAsync(SensorType sensorType, int maxPoints = 4000)
    {
        // Ensure metadata is loaded
        if (_metadata == null)
        {
            // The metadata is only used as a project-initialized check here. The sample counts
            // come from file sizes.
            _metadata = await LoadMetadataAsync();
            if (_metadata == null)
                throw new InvalidOperationException("No metadata found. Project not initialized.");
        }

        var fileName = GetSensorFileName(sensorType);
        var filePath = Path.Combine(_projectDirectory, fileName);
        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");

        // A sensor with no file, or a project with no timeline, yields an empty non-decimated
        // result instead of an error.
        if (!File.Exists(filePath) || !File.Exists(timestampPath))
        {
            // Return empty data instead of throwing for missing optional sensors
            return new OverviewData(Array.Empty<long>(), Array.Empty<float>(), Array.Empty<float>(), false);
        }

        // Calculate total samples from file size (4 bytes per float)
        var fileInfo = new FileInfo(filePath);
        var timestampInfo = new FileInfo(timestampPath);
        // The sensor file holds 4-byte floats and timestamps.bin holds 8-byte ticks, so byte
        // lengths divided by element size give sample counts. A trailing partial element is
        // dropped by the integer division.
        var totalSamples = (int)(fileInfo.Length / 4);
        var totalTimestamps = (int)(timestampInfo.Length / 8);

        // DETAILED DIAGNOSTIC LOGGING FOR PIGSPEED
        if (sensorType == SensorType.PigSpeed || sensorType == SensorType.PigSpeedSmoothed)
        {
            Console.WriteLine($"[SPEED-LOAD] GetOverviewDataAsync: {sensorType}");
            Console.WriteLine($"[SPEED-LOAD]   File: {fileName}, Size: {fileInfo.Length:N0} bytes");
            Console.WriteLine($"[SPEED-LOAD]   Total samples: {totalSamples:N0}, Total timestamps: {totalTimestamps:N0}");
            Console.WriteLine($"[SPEED-LOAD]   MaxPoints requested: {maxPoints}");
        }

        // Handle sample count mismatch
        if (totalSamples != totalTimestamps)
        {
            _logger.LogWarning("Sample count mismatch: {SensorSamples} sensor vs {TimestampSamples} timestamps",
                totalSamples, totalTimestamps);
            // Only the shorter count can be read from both files, so the extra samples in the
            // longer file are ignored rather than read past the end of the shorter one.
            totalSamples = Math.Min(totalSamples, totalTimestamps);
        }

        if (totalSamples == 0)
            return new OverviewData(Array.Empty<long>(), Array.Empty<float>(), Array.Empty<float>(), false);

        // Below the limit, min and max are the same array because each point is a single sample.
        if (totalSamples <= maxPoints)
        {
            // Return all data if it's small enough
            var timestamps = new long[totalSamples];
            var values = new float[totalSamples];
            // Medium- and low-rate sample i sits at high-rate timestamp i * 4 or i * 40.
            var timestampStep = Math.Max(1, totalTimestamps / totalSamples);

            using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var timestampReader = new BinaryReader(timestampFs))
            {
                for (int i = 0; i < totalSamples; i++)
                {
                    timestampFs.Seek((long)i * timestampStep * 8, SeekOrigin.Begin);
                    timestamps[i] = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;
                }
            }

            using (var sensorFs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sensorReader = new BinaryReader(sensorFs))
            {
                for (int i = 0; i < totalSamples; i++)
                {
                    values[i] = sensorReader.ReadSingle();
                }
            }

            return new OverviewData(timestamps, values, values, false);
        }
        else
        {
            // Decimate data for overview display
            var decimationFactor = (int)Math.Ceiling((double)totalSamples / maxPoints);

            _logger.LogInformation("Generating overview for {SensorType}: {TotalSamples} samples → {MaxPoints} points (decimation: {Decimation}x)",
                sensorType, totalSamples, maxPoints, decimationFactor);

            // DIAGNOSTIC: Log decimation details for speed sensors
            if (sensorType == SensorType.PigSpeed || sensorType == SensorType.PigSpeedSmoothed)
            {
                Console.WriteLine($"[SPEED-LOAD]   Decimation factor: {decimationFactor}x ({totalSamples} → ~{totalSamples/decimationFactor} points)");
            }

            OverviewData result;

            // For staircase sensors (like processed speed), use point sampling to preserve structure
            // Min/max decimation destroys the staircase pattern by showing variations within bins
            if (sensorType == SensorType.PigSpeed || sensorType == SensorType.PigSpeedSmoothed)
            {
                Console.WriteLine($"[SPEED-LOAD]   Using point sampling decimation for staircase data");
                result = await ReadPointSampledDataAsync(filePath, timestampPath, totalSamples, decimationFactor);
            }
            else
            {
                // For analog sensors, use min/max decimation to preserve peaks/valleys
                result = await ReadDecimatedDataAsync(filePath, timestampPath, totalSamples, decimationFactor);
            }

            // DIAGNOSTIC: Log result for speed sensors
            if (sensorType == SensorType.PigSpeed || sensorType == SensorType.PigSpeedSmoothed)
            {
                Console.WriteLine($"[SPEED-LOAD]   Result: {result.Count} points, IsDecimated: {result.IsDecimated}");
                if (result.Count >= 10)
                {
                    Console.WriteLine($"[SPEED-LOAD]   First 5 max values: {string.Join(", ", result.MaxValues.Take(5).Select(v => v.ToString("F2")))}");
                    // Check for variance in values
                    var changes = 0;
                    for (int i = 1; i < Math.Min(100, result.Count); i++)
                    {
                        if (Math.Abs(result.MaxValues[i] - result.MaxValues[i-1]) > 0.01)
                            changes++;
                    }
                    Console.WriteLine($"[SPEED-LOAD]   Value changes in first 100 points: {changes}");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Calculates zoom data for a specific time range.
    /// Uses O(log N) reverse lookup to find the exact sample indices,
    /// then applies optimal decimation if needed.
    /// </summary>
    /// <param name="sensorType">The sensor to get data for</param>
    /// <param name="startTime">Requested start time</param>
    /// <param name="endTime">Requested end time</param>
    /// <param name="targetPoints">Target number of points to render</param>
    /// <returns>Zoom result with optimal data for display</returns>
    public async Task<ZoomResult> CalculateZoomDataAsync(
        SensorType sensorType,
        DateTime startTime,
        DateTime endTime,
        int targetPoints = 4000)
    {
        _logger.LogDebug("Zoom: {SensorType}, Range: {Start} - {End}, Target: {Target} points",
            sensorType, startTime, endTime, targetPoints);

        // Get file paths
        var fileName = GetSensorFileName(sensorType);
        var sensorPath = Path.Combine(_projectDirectory, fileName);
        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");

        if (!File.Exists(sensorPath) || !File.Exists(timestampPath))
        {
            _logger.LogWarning("Sensor or timestamp file not found for zoom calculation");
            return new ZoomResult(
                startTime, endTime, startTime, endTime,
                new OverviewData(Array.Empty<long>(), Array.Empty<float>(), Array.Empty<float>(), false),
                true, 1, 0, targetPoints);
        }

        // STEP 1: Find the indices for the requested time range using binary search
        // Always search in high-rate timestamp space
        var (highRateStartIndex, highRateEndIndex, totalHighRateTimestamps) =
            await FindTimeRangeIndicesAsync(timestampPath, startTime, endTime);

        // At least two samples must match. A single matching index is reported as an empty range.
        if (highRateStartIndex == -1 || highRateEndIndex == -1 || highRateStartIndex >= highRateEndIndex)
        {
            _logger.LogWarning("No samples found in requested time range");
            return new ZoomResult(
                startTime, endTime, startTime, endTime,
                new OverviewData(Array.Empty<long>(), Array.Empty<float>(), Array.Empty<float>(), false),
                true, 1, 0, targetPoints);
        }

        // Determine sensor rate
        bool isMediumRateSensor = IsMediumRateSensor(sensorType);
        bool isLowRateSensor = IsLowRateSensor(sensorType);

        // Get sensor file info for this sensor
        var sensorInfo = new FileInfo(sensorPath);
        var totalSensorSamples = (int)(sensorInfo.Length / 4);

        // Convert high-rate indices to sensor-specific indices for data reading
        long startIndex, endIndex;

        if (isMediumRateSensor)
        {
            // Map high-rate range [start, end] to medium-rate indices
            // Use proportional mapping to ensure we cover the full time range
            var startFraction = (double)highRateStartIndex / totalHighRateTimestamps;
            var endFraction = (double)highRateEndIndex / totalHighRateTimestamps;
            startIndex = (long)(startFraction * totalSensorSamples);
            endIndex = (long)(endFraction * totalSensorSamples);
            _logger.LogDebug("Medium-rate sensor: indices {Start}-{End} ({Count} points)", startIndex, endIndex, endIndex - startIndex + 1);
        }
        else if (isLowRateSensor)
        {
            // Map high-rate range [start, end] to low-rate indices
            // Use proportional mapping to ensure we cover the full time range
            var startFraction = (double)highRateStartIndex / totalHighRateTimestamps;
            var endFraction = (double)highRateEndIndex / totalHighRateTimestamps;
            startIndex = (long)(startFraction * totalSensorSamples);
            endIndex = (long)(endFraction * totalSensorSamples);
            _logger.LogDebug("Low-rate sensor: indices {Start}-{End} ({Count} points)", startIndex, endIndex, endIndex - startIndex + 1);
        }
        else
        {
            // High-rate sensors: use direct mapping
            startIndex = highRateStartIndex;
            endIndex = highRateEndIndex;
            _logger.LogDebug("High-rate sensor: indices {Start}-{End}", startIndex, endIndex);
        }

        // Both indices are inclusive, so the count includes both endpoints.
        var requestedSampleCount = endIndex - startIndex + 1;

        _logger.LogDebug("Found {Count} samples (indices {Start}-{End})", requestedSampleCount, startIndex, endIndex);

        // STEP 2: Determine if we need to decimate
        if (requestedSampleCount <= targetPoints)
        {
            _logger.LogDebug("Returning raw data (count <= target)");
            // Return all samples directly
            var rawData = await ReadRawDataRangeAsync(sensorPath, timestampPath, startIndex, endIndex, isMediumRateSensor, isLowRateSensor, highRateStartIndex);
            return new ZoomResult(
                startTime, endTime, startTime, endTime,
                rawData,
                true, 1, requestedSampleCount, targetPoints);
        }

        // STEP 3: Calculate optimal decimation
        // Use ceiling division to ensure we don't exceed target points
        var decimationFactor = (int)Math.Ceiling((double)requestedSampleCount / targetPoints);
        var optimalSampleCount = decimationFactor * targetPoints;

        _logger.LogDebug("Decimation: {Factor}x, samples: {Count}", decimationFactor, optimalSampleCount);

        // STEP 4: Adjust start/end indices to get exactly optimalSampleCount samples
        // We'll extend the range symmetrically to capture exactly N points
        var (adjustedStartIndex, adjustedEndIndex) = AdjustTimeRangeForDecimation(
            startIndex, endIndex, optimalSampleCount, totalSensorSamples);

        // Use the correct high-rate indices for timestamp conversion
        var adjustedStartTime = await GetTimestampAtIndexAsync(timestampPath, highRateStartIndex);
        var adjustedEndTime = await GetTimestampAtIndexAsync(timestampPath, highRateEndIndex);


        _logger.LogDebug("Adjusted range: {Start}-{End}, {StartTime} - {EndTime}",
            adjustedStartIndex, adjustedEndIndex, adjustedStartTime, adjustedEndTime);

        // Choose decimation method based on sensor type
        OverviewData result;
        if (sensorType == SensorType.PigSpeed || sensorType == SensorType.PigSpeedSmoothed)
        {
            // For staircase sensors (speed), use point sampling
            // Min/max decimation destroys the staircase pattern
            result = await ReadPointSampledDataRangeAsync(sensorPath, timestampPath, adjustedStartIndex, adjustedEndIndex,
                                                           decimationFactor, targetPoints, isMediumRateSensor, isLowRateSensor,
                                                           highRateStartIndex);
        }
        else
        {
            // For analog sensors, use min/max decimation to preserve peaks/valleys
            result = await ReadDecimatedDataRangeAsync(sensorPath, timestampPath, adjustedStartIndex, adjustedEndIndex,
                                                        decimationFactor, targetPoints, isMediumRateSensor, isLowRateSensor,
                                                        highRateStartIndex);
        }

        // This counts the adjusted range, which can be larger than the requested range.
        var actualSampleCount = adjustedEndIndex - adjustedStartIndex + 1;

        return new ZoomResult(
            adjustedStartTime, adjustedEndTime, startTime, endTime,
            result,
            false, decimationFactor, actualSampleCount, targetPoints);
    }

    /// <summary>
    /// Gets the filename for a sensor type.
    /// </summary>
    private string GetSensorFileName(SensorType sensorType)
    {
        return sensorType switch
        {
            SensorType.AccelerometerX => "accel_x.bin",
            SensorType.AccelerometerY => "accel_y.bin",
            SensorType.AccelerometerZ => "accel_z.bin",
            SensorType.GyroscopeX => "gyro_x.bin",
            SensorType.GyroscopeY => "gyro_y.bin",
            SensorType.GyroscopeZ => "gyro_z.bin",
            SensorType.Pressure => "pressure.bin",
            SensorType.PressureChannel2 => "pressure2.bin",
            SensorType.PressureHighRange => "pressure.bin",
            SensorType.PressureLowRange => "pressure.bin",
            SensorType.PressureChannel2HighRange => "pressure2.bin",
            SensorType.PressureChannel2LowRange => "pressure2.bin",
            SensorType.Temperature => "temperature.bin",
            SensorType.BatteryVoltage => "battery.bin",
            SensorType.BatteryVoltageHighRate => "battery_hr.bin",
            SensorType.GeometrySensor => "geometry.bin",
            SensorType.DigitalSmartGauge => "digital_smart_gauge.bin",
            SensorType.AccelerometerXFiltered => "accel_x_filtered.bin",
            SensorType.AccelerometerYFiltered => "accel_y_filtered.bin",
            SensorType.AccelerometerZFiltered => "accel_z_filtered.bin",
            SensorType.TiltAngle => "tilt_angle.bin",
            SensorType.ClockPosition => "clock_position.bin",
            SensorType.GyroscopeXFiltered => "gyro_x_filtered.bin",
            SensorType.GyroscopeYFiltered => "gyro_y_filtered.bin",
            SensorType.GyroscopeZFiltered => "gyro_z_filtered.bin",
            SensorType.AccelerometerXHighPass => "accel_x_highpass.bin",
            SensorType.AccelerometerYHighPass => "accel_y_highpass.bin",
            SensorType.AccelerometerZHighPass => "accel_z_highpass.bin",
            SensorType.PigSpeed => "speed.bin",
            SensorType.PigSpeedSmoothed => "speed_smoothed.bin",
            _ => throw new ArgumentException($"Unknown sensor type: {sensorType}")
        };
    }

    /// <summary>
    /// Determines if a sensor is medium-rate (1 sample per 4 timestamps).
    /// Medium-rate: pressure, temperature
    /// </summary>
    private bool IsMediumRateSensor(SensorType sensorType)
    {
        return sensorType switch
        {
            // Pressure sensors
            SensorType.Pressure => true,
            SensorType.PressureChannel2 => true,
            SensorType.PressureHighRange => true,
            SensorType.PressureLowRange => true,
            SensorType.PressureChannel2HighRange => true,
            SensorType.PressureChannel2LowRange => true,
            // Temperature sensors
            SensorType.Temperature => true,
            _ => false
        };
    }

    /// <summary>
    /// Determines if a sensor is low-rate (1 sample per 40 timestamps).
    /// Low-rate: digital smart gauge
    /// </summary>
    private bool IsLowRateSensor(SensorType sensorType)
    {
        return sensorType switch
        {
            SensorType.DigitalSmartGauge => true,
            _ => false
        };
    }

    /// <summary>
    /// Reads all data from both files.
    /// </summary>
    private async Task<OverviewData> ReadAllDataAsync(string sensorPath, string timestampPath, int totalSamples)
    {
        var timestamps = new long[totalSamples];
        var values = new float[totalSamples];

        // Read timestamps
        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        {
            for (int i = 0; i < totalSamples; i++)
            {
                timestamps[i] = timestampReader.ReadInt64();
            }
        }

        if (totalSamples > 0)
        {
            _logger.LogDebug("Read {Count} timestamps: {First} to {Last}",
                totalSamples, new DateTime(timestamps[0]), new DateTime(timestamps[totalSamples - 1]));
        }

        // Read sensor values
        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        {
            for (int i = 0; i < totalSamples; i++)
            {
                values[i] = sensorReader.ReadSingle();
            }
        }

        return new OverviewData(timestamps, values, values, false);
    }

    /// <summary>
    /// Reads and decimates data optimized for chart rendering.
    /// </summary>
    private async Task<OverviewData> ReadDecimatedDataAsync(string sensorPath, string timestampPath,
        int totalSamples, int decimation)
    {
        var outputPoints = (int)Math.Ceiling((double)totalSamples / decimation);
        var timestamps = new long[outputPoints];
        var minValues = new float[outputPoints];
        var maxValues = new float[outputPoints];

        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        {
            // IMPORTANT: Different sensors have different sample rates:
            // - High-rate sensors: sensor count ≈ timestamp count
            // - Medium-rate sensors: sensor count << timestamp count
            // - Low-rate sensors: sensor count << timestamp count (very small)
            var timestampFileSize = new FileInfo(timestampPath).Length;
            var totalTimestamps = (int)(timestampFileSize / 8);

            // Determine sensor rate by sample count ratio
            bool isMediumRateSensor = totalSamples * 4 == totalTimestamps;     // 4x sample ratio
            bool isLowRateSensor = totalSamples * 40 == totalTimestamps;       // 40x sample ratio

            // Read first and last timestamps
            timestampReader.BaseStream.Seek(0, SeekOrigin.Begin);
            var firstTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

            // This is the last whole timestamp in the file, independent of the sensor's own sample
            // count.
            timestampReader.BaseStream.Seek((totalTimestamps - 1) * 8L, SeekOrigin.Begin);
            var lastTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

            if (isMediumRateSensor)
            {
                _logger.LogDebug("Medium-rate sensor: {TotalSamples} sensor samples, {TotalTimestamps} timestamps",
                    totalSamples, totalTimestamps);
            }
            else if (isLowRateSensor)
            {
                _logger.LogDebug("Low-rate sensor: {TotalSamples} sensor samples, {TotalTimestamps} timestamps",
                    totalSamples, totalTimestamps);
            }
            else
            {
                _logger.LogDebug("High-rate sensor: {TotalSamples} samples, {TotalTimestamps} timestamps",
                    totalSamples, totalTimestamps);
            }

            // Calculate time range for overview display
            long timeRange = lastTimestamp - firstTimestamp;
            double timeIntervalPerPoint = outputPoints > 1 ? (double)timeRange / (outputPoints - 1) : 0;

            _logger.LogDebug("Overview: {OutputPoints} points, {TimePerPoint}ms/point",
                outputPoints, timeIntervalPerPoint / 10000.0);

            for (int i = 0; i < outputPoints; i++)
            {
                var startIndex = i * decimation;
                var endIndex = Math.Min(startIndex + decimation, totalSamples);
                var count = endIndex - startIndex;

                // Generate reference timestamp using fixed time intervals (for display purposes only)
                timestamps[i] = firstTimestamp + (long)(i * timeIntervalPerPoint);

                // Read min/max for this decimated point
                sensorFs.Seek(startIndex * 4, SeekOrigin.Begin);
                var min = sensorReader.ReadSingle();
                var max = min;

                // count is already an int, so this cap never changes it. It only fixes the loop
                // bound type.
                var safeCount = count > int.MaxValue ? int.MaxValue : (int)count;
                // j starts at 1 because the first value of the bin has already seeded both min and
                // max.
                for (int j = 1; j < safeCount; j++)
                {
                    var value = sensorReader.ReadSingle();
                    if (value < min) min = value;
                    if (value > max) max = value;
                }

                minValues[i] = min;
                maxValues[i] = max;
            }
        }

        return new OverviewData(timestamps, minValues, maxValues, true);
    }

    /// <summary>
    /// Reads decimated data using point sampling (takes first value of each bin).
    /// Better for staircase/state sensors where Min/Max decimation destroys the pattern.
    /// </summary>
    private async Task<OverviewData> ReadPointSampledDataAsync(string sensorPath, string timestampPath,
        int totalSamples, int decimation)
    {
        var outputPoints = (int)Math.Ceiling((double)totalSamples / decimation);
        var timestamps = new long[outputPoints];
        var values = new float[outputPoints];

        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        {
            var totalTimestamps = (int)(new FileInfo(timestampPath).Length / 8);

            // Read first and last timestamps
            timestampReader.BaseStream.Seek(0, SeekOrigin.Begin);
            var firstTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

            timestampReader.BaseStream.Seek((totalTimestamps - 1) * 8L, SeekOrigin.Begin);
            var lastTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

            // Calculate time range for overview display
            long timeRange = lastTimestamp - firstTimestamp;
            double timeIntervalPerPoint = outputPoints > 1 ? (double)timeRange / (outputPoints - 1) : 0;

            _logger.LogDebug("Point sampling: {OutputPoints} points, {TimePerPoint}ms/point",
                outputPoints, timeIntervalPerPoint / 10000.0);

            for (int i = 0; i < outputPoints; i++)
            {
                // Sample the first value in each bin (preserves staircase structure)
                var sampleIndex = i * decimation;
                // Clamping keeps the last bin's seek inside the file when the bin start would fall
                // past the final sample.
                if (sampleIndex >= totalSamples)
                    sampleIndex = totalSamples - 1;

                // Generate reference timestamp
                timestamps[i] = firstTimestamp + (long)(i * timeIntervalPerPoint);

                // Read single value at sampleIndex
                sensorFs.Seek(sampleIndex * 4L, SeekOrigin.Begin);
                values[i] = sensorReader.ReadSingle();
            }

            return new OverviewData(timestamps, values, values, true);
        }
    }

    /// <summary>
    /// Reads a specific range of data using point sampling for chart rendering.
    /// Used for zoom operations.
    /// </summary>
    private async Task<OverviewData> ReadPointSampledDataRangeAsync(string sensorPath, string timestampPath,
        long startIndex, long endIndex, int decimationFactor, int targetPoints,
        bool isMediumRate = false, bool isLowRate = false, long highRateStartIndex = 0)
    {
        // Exactly targetPoints points are always produced. Bins that would start past endIndex
        // repeat the value at endIndex.
        var timestamps = new long[targetPoints];
        var values = new float[targetPoints];

        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        {
            // Always read timestamps directly using file offsets
            var timestampFileLength = timestampReader.BaseStream.Length;
            var totalTimestamps = timestampFileLength / 8;

            // Read first timestamp at startIndex
            timestampReader.BaseStream.Seek(Math.Max(0, Math.Min(startIndex, totalTimestamps - 1)) * 8, SeekOrigin.Begin);
            var firstTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

            // Read last timestamp at endIndex
            timestampReader.BaseStream.Seek(Math.Max(0, Math.Min(endIndex, totalTimestamps - 1)) * 8, SeekOrigin.Begin);
            var lastTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;
            var timeRange = lastTimestamp - firstTimestamp;
            // Dividing by targetPoints − 1 puts the first and last points on the range endpoints.
            // A single point gets an interval of 0.
            double timeIntervalPerPoint = targetPoints > 1 ? (double)timeRange / (targetPoints - 1) : 0;

            // Read decimated points using point sampling
            for (int i = 0; i < targetPoints; i++)
            {
                // Sample the first value in each decimation bin
                // i * decimationFactor gives us the start of each bin
                var sampleIndex = startIndex + ((long)i * decimationFactor);

                // Don't exceed the requested end index
                if (sampleIndex > endIndex)
                    sampleIndex = endIndex;

                // Generate reference timestamp using fixed time intervals
                timestamps[i] = firstTimestamp + (long)(i * timeIntervalPerPoint);

                // Read single value at sampleIndex (no min/max aggregation)
                sensorFs.Seek(sampleIndex * 4, SeekOrigin.Begin);
                values[i] = sensorReader.ReadSingle();
            }

            return new OverviewData(timestamps, values, values, true);
        }
    }

    /// <summary>
    /// Binary search to find sample indices matching a time range.
    /// Returns the first and last indices where timestamp >= startTime and timestamp <= endTime.
    /// </summary>
    private async Task<(long startIndex, long endIndex, long totalSamples)> FindTimeRangeIndicesAsync(
        string timestampPath, DateTime startTime, DateTime endTime)
    {
        // Convert the corrected time range back into raw file timestamp space
        var searchStartTicks = startTime.Ticks - TimeCorrectionOffsetTicks;
        var searchEndTicks = endTime.Ticks - TimeCorrectionOffsetTicks;

        var fileInfo = new FileInfo(timestampPath);
        var totalSamples = fileInfo.Length / 8;

        long startIndex = -1;
        long endIndex = -1;

        _logger.LogDebug("FindTimeRange: {StartTime} to {EndTime}, offset={Offset} ticks, samples={TotalSamples}",
            startTime, endTime, TimeCorrectionOffsetTicks, totalSamples);

        using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            // Binary search for the FIRST index where timestamp >= startTime
            long left = 0;
            long right = totalSamples - 1;

            while (left <= right)
            {
                // (left + right) / 2 cannot overflow here because both values stay below the
                // sample count.
                long mid = (left + right) / 2;
                fs.Seek(mid * 8, SeekOrigin.Begin);
                var timestampAtMid = reader.ReadInt64();

                // This is a lower-bound search. It keeps moving left after each match so that it
                // ends on the earliest timestamp at or after the start.
                if (timestampAtMid >= searchStartTicks)
                {
                    startIndex = mid;
                    right = mid - 1; // Search left for earlier match
                }
                else
                {
                    left = mid + 1;
                }
            }

            // Binary search for the LAST index where timestamp <= endTime
            left = 0;
            right = totalSamples - 1;

            while (left <= right)
            {
                long mid = (left + right) / 2;
                fs.Seek(mid * 8, SeekOrigin.Begin);
                var timestampAtMid = reader.ReadInt64();

                // This is an upper-bound search. It keeps moving right so that it ends on the
                // latest timestamp at or before the end.
                if (timestampAtMid <= searchEndTicks)
                {
                    endIndex = mid;
                    left = mid + 1; // Search right for later match
                }
                else
                {
                    right = mid - 1;
                }
            }

            _logger.LogDebug("Binary search results: startIndex={StartIndex}, endIndex={EndIndex}", startIndex, endIndex);

            // If exact match not found, try approximate matching for very small time ranges
            if (startIndex == -1 || endIndex == -1 || startIndex >= endIndex)
            {
                _logger.LogDebug("Exact match failed, trying approximate matching for small time range...");

                // Read first and last timestamps
                fs.Seek(0, SeekOrigin.Begin);
                var firstTimestamp = reader.ReadInt64();

                fs.Seek((totalSamples - 1) * 8, SeekOrigin.Begin);
                var lastTimestamp = reader.ReadInt64();

                _logger.LogDebug("File timestamp range: {First} to {Last}",
                    new DateTime(firstTimestamp), new DateTime(lastTimestamp));

                // If search time range is within file bounds, do linear interpolation
                if (searchEndTicks >= firstTimestamp && searchStartTicks <= lastTimestamp)
                {
                    var fileRange = lastTimestamp - firstTimestamp;
                    var searchStart = Math.Max(0, searchStartTicks - firstTimestamp);
                    var searchEnd = Math.Min(fileRange, searchEndTicks - firstTimestamp);

                    // Calculate approximate indices based on time position
                    startIndex = (int)((double)searchStart / fileRange * totalSamples);
                    endIndex = (int)((double)searchEnd / fileRange * totalSamples);

                    // Ensure bounds
                    startIndex = Math.Max(0, Math.Min(startIndex, totalSamples - 1));
                    // End is never placed before start, so the result is at worst a single index.
                    // Callers reject that because they require start < end.
                    endIndex = Math.Max(startIndex, Math.Min(endIndex, totalSamples - 1));

                    _logger.LogDebug("Approximate match: startIndex={StartIndex}, endIndex={EndIndex}", startIndex, endIndex);
                }
            }
        }

        _logger.LogDebug("Final result: startIndex={StartIndex}, endIndex={EndIndex}, totalSamples={TotalSamples}",
            startIndex, endIndex, totalSamples);

        return (startIndex, endIndex, totalSamples);
    }

    /// <summary>
    /// Adjusts the time range to capture exactly the target number of samples.
    /// Extends the range symmetrically around the center of the requested range.
    /// </summary>
    private (long startIndex, long endIndex) AdjustTimeRangeForDecimation(
        long requestedStart, long requestedEnd, int optimalSampleCount, long totalSamples)
    {
        // Both ends are inclusive, so count is end − start + 1.
        var requestedCount = requestedEnd - requestedStart + 1;
        // If the request already holds at least optimalSampleCount samples, the value is zero or
        // negative and the range is left as it is or shrinks.
        var totalNeeded = optimalSampleCount - requestedCount;

        // Split the extra samples between before and after
        var extraBefore = totalNeeded / 2;
        var extraAfter = totalNeeded - extraBefore; // Handles odd numbers

        // Calculate new start/end
        var adjustedStart = Math.Max(0, requestedStart - extraBefore);
        var adjustedEnd = Math.Min(totalSamples - 1, requestedEnd + extraAfter);

        // Ensure we have exactly optimalSampleCount
        var actualCount = adjustedEnd - adjustedStart + 1;
        if (actualCount < optimalSampleCount)
        {
            // Try to extend the range further in either direction
            var shortfall = optimalSampleCount - actualCount;

            // Only one direction is extended. If both edges are hit, the file is too short and the
            // range stays smaller than optimalSampleCount.
            if (adjustedStart == 0)
            {
                // Can't go further back - extend forward
                adjustedEnd = Math.Min(totalSamples - 1, adjustedEnd + shortfall);
            }
            else if (adjustedEnd == totalSamples - 1)
            {
                // Can't go further forward - extend back
                adjustedStart = Math.Max(0, adjustedStart - shortfall);
            }
        }

        return (adjustedStart, adjustedEnd);
    }

    /// <summary>
    /// Gets the timestamp at a specific sample index.
    /// </summary>
    private async Task<DateTime> GetTimestampAtIndexAsync(string timestampPath, long index)
    {
        using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            fs.Seek(index * 8, SeekOrigin.Begin);
            var ticks = reader.ReadInt64();
            return ApplyTimeCorrection(ticks);
        }
    }

    /// <summary>
    /// Gets the timestamp at a specific medium-rate sample index.
    /// For medium-rate sensors (1/4 of high-rate), index 0 = high-rate index 0, index 1 = high-rate index 4, etc.
    /// </summary>
    private async Task<DateTime> GetMediumRateTimestampAtIndexAsync(string timestampPath, int mediumIndex)
    {
        using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            // Convert medium-rate index to high-rate index (every 4th)
            var highRateIndex = mediumIndex * 4L;
            fs.Seek(highRateIndex * 8, SeekOrigin.Begin);
            var ticks = reader.ReadInt64();
            return ApplyTimeCorrection(ticks);
        }
    }

    /// <summary>
    /// Reads raw data for a specific sample range (no decimation needed).
    /// Supports medium-rate (1/4) and low-rate (1/40) sensors.
    /// </summary>
    private async Task<OverviewData> ReadRawDataRangeAsync(string sensorPath, string timestampPath,
        long startIndex, long endIndex, bool isMediumRate = false, bool isLowRate = false, long highRateStartIndex = 0)
    {
        var count = endIndex - startIndex + 1;
        // Arrays are indexed by int, so a longer range is rejected before any allocation.
        if (count > int.MaxValue)
        {
            throw new ArgumentException($"Requested range too large: {count} samples exceeds maximum array size of {int.MaxValue}");
        }

        // Get sensor sample count
        var sensorFileInfo = new FileInfo(sensorPath);
        var totalSensorSamples = sensorFileInfo.Length / 4;

        var timestamps = new long[(int)count];
        var values = new float[(int)count];

        // Read timestamps with proper rate handling
        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        {
            // IMPORTANT: Different sensors have different sample rates
            // High-rate sensors: sensor count ≈ timestamp count
            // Medium-rate sensors: sensor count << timestamp count
            // Low-rate sensors: sensor count << timestamp count

            var totalTimestamps = timestampReader.BaseStream.Length / 8;

            // For medium and low-rate sensors, we need to map using the high-rate timestamps
            // by generating approximate timestamps from the file's time range
            if (isMediumRate || isLowRate)
            {
                // Read first and last timestamps
                timestampReader.BaseStream.Seek(0, SeekOrigin.Begin);
                var firstTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

                timestampReader.BaseStream.Seek((totalTimestamps - 1) * 8, SeekOrigin.Begin);
                var lastTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

                // Generate timestamps by linear interpolation
                // For medium/low-rate sensors, spread values across the entire file range
                // based on their fractional position in the file
                for (int i = 0; i < count; i++)
                {
                    // Map sensor sample index to fractional position in the file
                    double fractionalPos = (double)(startIndex + i) / (totalSensorSamples > 1 ? totalSensorSamples - 1 : 1);

                    // Interpolate between first and last timestamps
                    timestamps[i] = firstTimestamp + (long)(fractionalPos * (lastTimestamp - firstTimestamp));
                }
            }
            else
            {
                // For high-rate sensors, sensor count ≈ timestamp count
                for (int i = 0; i < count; i++)
                {
                    // High-rate sensors share indices with timestamps.bin one to one, so each time
                    // is read directly.
                    var timestampIndex = startIndex + i;

                    timestampReader.BaseStream.Seek(timestampIndex * 8, SeekOrigin.Begin);
                    timestamps[i] = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;
                }
            }
        }

        // Read sensor values (always direct 1:1 mapping)
        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        {
            // Values are read one to one from startIndex regardless of rate, because the index is
            // already in this sensor's own sample space.
            sensorReader.BaseStream.Seek(startIndex * 4, SeekOrigin.Begin);
            for (int i = 0; i < count; i++)
            {
                values[i] = sensorReader.ReadSingle();
            }
        }

        return new OverviewData(timestamps, values, values, false);
    }

    /// <summary>
    /// Reads and decimates a specific range of data optimized for chart rendering.
    /// Used for zoom operations.
    /// </summary>
    private async Task<OverviewData> ReadDecimatedDataRangeAsync(string sensorPath, string timestampPath,
        long startIndex, long endIndex, int decimationFactor, int targetPoints,
        bool isMediumRate = false, bool isLowRate = false, long highRateStartIndex = 0)
    {
        // Only bins that hold samples: a range that could not be widened to targetPoints bins
        // (near the file's ends) gives fewer points.
        targetPoints = (int)Math.Min(targetPoints, (endIndex - startIndex) / decimationFactor + 1);
        var timestamps = new long[targetPoints];
        var minValues = new float[targetPoints];
        var maxValues = new float[targetPoints];

        // Get sensor sample count once for all sensors
        var sensorFileInfo = new FileInfo(sensorPath);
        long totalSensorSamples = sensorFileInfo.Length / 4;

        using (var sensorFs = new FileStream(sensorPath, FileMode.Open, FileAccess.Read))
        using (var sensorReader = new BinaryReader(sensorFs))
        using (var timestampFs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var timestampReader = new BinaryReader(timestampFs))
        {
            var timestampFileLength = timestampReader.BaseStream.Length;
            var totalTimestamps = timestampFileLength / 8;

            _logger.LogDebug("ReadDecimatedData: {File}, indices {Start}-{End}, MediumRate={Medium}, LowRate={Low}, Decimation={Factor}x",
                Path.GetFileName(sensorPath), startIndex, endIndex, isMediumRate, isLowRate, decimationFactor);

            // For medium/low-rate sensors, we need interpolated timestamps because medium-rate sensors
            // don't have their own timestamps (they reference high-rate timestamps by position)
            long firstIntTimestamp = 0;
            long lastIntTimestamp = 0;
            if (isMediumRate || isLowRate)
            {
                // Read first and last timestamps for interpolation
                timestampReader.BaseStream.Seek(0, SeekOrigin.Begin);
                firstIntTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

                timestampReader.BaseStream.Seek((totalTimestamps - 1) * 8, SeekOrigin.Begin);
                lastIntTimestamp = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;

                _logger.LogDebug("Using interpolated timestamps for {Rate} sensor: file spans {First} to {Last}",
                    isMediumRate ? "medium-rate" : "low-rate",
                    new DateTime(firstIntTimestamp), new DateTime(lastIntTimestamp));
            }

            // This is the highest valid timestamp index, used to cap high-rate bin lookups.
            long highRateLastIndex = totalTimestamps - 1;

            // Read decimated points
            for (int i = 0; i < targetPoints; i++)
            {
                // Calculate start and end indices for this decimation bin
                var binStart = startIndex + ((long)i * decimationFactor);
                // A bin is cut short at endIndex, so the last bin may hold fewer than
                // decimationFactor samples.
                var binEnd = Math.Min(binStart + decimationFactor - 1, endIndex);
                var binCount = (int)(binEnd - binStart + 1);

                // Get timestamp for this decimated point
                if (isMediumRate || isLowRate)
                {
                    // Map sensor index proportionally to the timestamp time range.
                    var fraction = (double)binStart / Math.Max(1, totalSensorSamples - 1);
                    timestamps[i] = firstIntTimestamp + (long)(fraction * (lastIntTimestamp - firstIntTimestamp));
                }
                else
                {
                    // High-rate: sensor index = timestamp index (1:1 mapping)
                    var timestampIndex = Math.Min(binStart, highRateLastIndex);
                    timestampReader.BaseStream.Seek(timestampIndex * 8, SeekOrigin.Begin);
                    timestamps[i] = timestampReader.ReadInt64() + TimeCorrectionOffsetTicks;
                }

                // Get min/max for this bin - seek directly to binStart in sensor file
                float binMin = float.MaxValue;
                float binMax = float.MinValue;

                sensorReader.BaseStream.Seek(binStart * 4, SeekOrigin.Begin);
                for (int j = 0; j < binCount; j++)
                {
                    var value = sensorReader.ReadSingle();
                    binMin = Math.Min(binMin, value);
                    binMax = Math.Max(binMax, value);
                }

                minValues[i] = binMin;
                maxValues[i] = binMax;
            }

            _logger.LogDebug("Read {Points} decimated points", targetPoints);
        }

        return new OverviewData(timestamps, minValues, maxValues, true);
    }

    /// <summary>
    /// Trims all sensor files to a specified time range.
    /// Uses O(log N) reverse lookup to find exact sample indices, then copies/trims all sensor files.
    /// </summary>
    /// <param name="startTime">Start time for the trim (inclusive)</param>
    /// <param name="endTime">End time for the trim (inclusive)</param>
    /// <param name="outputDirectory">Directory where trimmed files will be written</param>
    /// <param name="progress">Optional progress callback (0.0 to 1.0)</param>
    /// <returns>Trim result with statistics</returns>
    public async Task<TrimResult> TrimProjectAsync(
        DateTime startTime,
        DateTime endTime,
        string outputDirectory,
        Action<double>? progress = null)
    {
        _logger.LogInformation("=== TRIM PROJECT START ===");
        _logger.LogInformation("Trim range: {Start} to {End}", startTime, endTime);
        _logger.LogInformation("Output directory: {OutputDir}", outputDirectory);

        // Ensure metadata is loaded
        if (_metadata == null)
        {
            _metadata = await LoadMetadataAsync();
            if (_metadata == null)
                throw new InvalidOperationException("No metadata found. Project not initialized.");
        }

        // Find the indices in the high-rate timestamp file (this is our reference)
        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");
        if (!File.Exists(timestampPath))
        {
            throw new FileNotFoundException("Timestamp file not found", timestampPath);
        }

        var (highRateStartIndex, highRateEndIndex, totalHighRateTimestamps) =
            await FindTimeRangeIndicesAsync(timestampPath, startTime, endTime);

        // Trimming needs at least two matching timestamps. Anything less throws, unlike the zoom
        // path, which returns an empty result.
        if (highRateStartIndex == -1 || highRateEndIndex == -1 || highRateStartIndex >= highRateEndIndex)
        {
            throw new InvalidOperationException($"No data found in the specified time range: {startTime} to {endTime}");
        }

        // Save original indices for logging
        long originalHighRateStartIndex = highRateStartIndex;
        long originalHighRateEndIndex = highRateEndIndex;

        // Snap to 40-multiples to ensure low-rate sensors have clean boundaries
        highRateStartIndex = (highRateStartIndex / 40) * 40;
        highRateEndIndex = ((highRateEndIndex / 40) + 1) * 40 - 1;
        // The start cannot go below 0, and the end is then capped to the last timestamp.
        highRateStartIndex = Math.Max(0, highRateStartIndex);
        highRateEndIndex = Math.Min(totalHighRateTimestamps - 1, highRateEndIndex);

        // Since we extended the end, recalculate the actual sample count 
        // and ensure it's also a multiple of 40
        var snappedSampleCount = ((highRateEndIndex - highRateStartIndex + 1) / 40) * 40;
        if (snappedSampleCount < 40) snappedSampleCount = 40;

        // Re-calculate highRateEndIndex to match the snapped sample count exactly from the start
        highRateEndIndex = highRateStartIndex + snappedSampleCount - 1;

        var trimmedHighRateSamples = (highRateEndIndex - highRateStartIndex + 1);

        _logger.LogInformation("High-rate trim indices: {Start} to {End} ({Count} samples, snapped from {OrigStart}-{OrigEnd})",
            highRateStartIndex, highRateEndIndex, trimmedHighRateSamples,
            originalHighRateStartIndex, originalHighRateEndIndex);

        // Read actual timestamps at trim boundaries for metadata
        DateTime actualStartTime, actualEndTime;
        using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            fs.Seek(highRateStartIndex * 8, SeekOrigin.Begin);
            // These are raw file ticks. The time correction is added only when the result is built
            // at the end.
            actualStartTime = new DateTime(reader.ReadInt64());

            fs.Seek(highRateEndIndex * 8, SeekOrigin.Begin);
            actualEndTime = new DateTime(reader.ReadInt64());
        }

        // Create output directory
        Directory.CreateDirectory(outputDirectory);

        // Check if this is an in-place trim (output == source)
        bool isInPlace = Path.GetFullPath(outputDirectory) == Path.GetFullPath(_projectDirectory);
        // For an in-place trim, output goes to temporary names first. Writing straight over a
        // source file would truncate it while it is still being read.
        string tempSuffix = isInPlace ? ".trim_temp" : "";

        // Copy/trim all sensor files
        var originalTotalSize = 0L;

        // Trim timestamps.bin
        var originalTimestampSize = new FileInfo(timestampPath).Length;
        originalTotalSize += originalTimestampSize;

        // Progress steps are 0.05 after setup, 0.1 to 0.9 across files, 0.92 and 0.95 while
        // finishing, and 1.0 at the end.
        progress?.Invoke(0.05);

        var outputTimestampPath = Path.Combine(outputDirectory, "timestamps.bin" + tempSuffix);
        // Timestamps are 8-byte elements, and both indices are inclusive.
        await TrimBinaryFileAsync(timestampPath, outputTimestampPath, highRateStartIndex, highRateEndIndex, 8);

        _logger.LogInformation("Trimmed timestamps.bin: {OriginalSamples} → {TrimmedSamples}",
            totalHighRateTimestamps, trimmedHighRateSamples);

        // Trim all sensor files
        var sensorFiles = GetAllSensorFilesInProject();
        var totalFiles = sensorFiles.Count + 1; // +1 for timestamps.bin
        var processedFiles = 1; // Already did timestamps

        var trimmedTotalSize = new FileInfo(outputTimestampPath).Length;

        foreach (var (sensorFileName, sensorType) in sensorFiles)
        {
            var originalSensorPath = Path.Combine(_projectDirectory, sensorFileName);
            if (!File.Exists(originalSensorPath))
            {
                _logger.LogDebug("Sensor file not found, skipping: {FileName}", sensorFileName);
                continue;
            }

            var originalSize = new FileInfo(originalSensorPath).Length;
            originalTotalSize += originalSize;

            var totalSamples = originalSize / 4;

            // Calculate trimmed indices for this sensor based on its sample rate relationship
            // to the high-rate timestamp file
            long startIndex, endIndex;

            if (IsMediumRateSensor(sensorType))
            {
                // Medium-rate: High-rate index / 4
                startIndex = highRateStartIndex / 4;
                endIndex = highRateEndIndex / 4;
                _logger.LogDebug("Medium-rate sensor {Type}: indices {Start}-{End} (high-rate {HRStart}-{HREnd} / 4)",
                    sensorType, startIndex, endIndex, highRateStartIndex, highRateEndIndex);
            }
            else if (IsLowRateSensor(sensorType))
            {
                // Low-rate: High-rate index / 40
                startIndex = highRateStartIndex / 40;
                // Low-rate indices are high-rate indices divided by 40. For example, 80–239
                // becomes 2–5, which is 4 samples.
                endIndex = highRateEndIndex / 40;
                _logger.LogDebug("Low-rate sensor {Type}: indices {Start}-{End} (high-rate {HRStart}-{HREnd} / 40)",
                    sensorType, startIndex, endIndex, highRateStartIndex, highRateEndIndex);
            }
            else
            {
                // High-rate sensor: 1:1 mapping
                startIndex = highRateStartIndex;
                endIndex = highRateEndIndex;
            }

            // Clamp to valid range
            startIndex = Math.Max(0, Math.Min(startIndex, totalSamples - 1));
            endIndex = Math.Max(startIndex, Math.Min(endIndex, totalSamples - 1));

            var outputPath = Path.Combine(outputDirectory, sensorFileName + tempSuffix);

            await TrimBinaryFileAsync(originalSensorPath, outputPath, startIndex, endIndex, 4);

            var trimmedSize = new FileInfo(outputPath).Length;
            trimmedTotalSize += trimmedSize;

            processedFiles++;
            // For example, with 10 files total, after the 5th the progress is 0.1 + 0.8 × 5/10 =
            // 0.5.
            progress?.Invoke(0.1 + 0.8 * processedFiles / totalFiles);

            _logger.LogDebug("Trimmed {FileName}: {Original} → {Trimmed} samples",
                sensorFileName, totalSamples, endIndex - startIndex + 1);
        }

        // For in-place trim: replace original files with trimmed versions
        if (isInPlace)
        {
            progress?.Invoke(0.92);
            _logger.LogInformation("Finalizing in-place trim - replacing original files");

            // Replace timestamps.bin
            var finalTimestampPath = Path.Combine(outputDirectory, "timestamps.bin");
            // File.Move does not overwrite by default, so the original file is deleted first.
            if (File.Exists(finalTimestampPath))
                File.Delete(finalTimestampPath);
            File.Move(outputTimestampPath, finalTimestampPath);

            // Replace all sensor files
            foreach (var (sensorFileName, _) in sensorFiles)
            {
                var tempPath = Path.Combine(outputDirectory, sensorFileName + tempSuffix);
                var finalPath = Path.Combine(outputDirectory, sensorFileName);

                // Only files that were actually trimmed have a temporary copy. Sensor files
                // missing from the source are skipped.
                if (File.Exists(tempPath))
                {
                    if (File.Exists(finalPath))
                        File.Delete(finalPath);
                    File.Move(tempPath, finalPath);
                }
            }
        }

        progress?.Invoke(0.95);

        // The original range is read before an in-place trim replaces the metadata
        var originalStartCorrected = ApplyTimeCorrection(_metadata?.StartTime ?? DateTime.MinValue);
        var originalEndCorrected = ApplyTimeCorrection(_metadata?.EndTime ?? DateTime.MaxValue);

        // Create updated metadata file
        var updatedMetadata = new ProjectMetadata
        {
            Sensors = _metadata.Sensors,
            HighSampleRate = _metadata.HighSampleRate,
            MediumSampleRate = _metadata.MediumSampleRate,
            TotalSamples = trimmedHighRateSamples,
            StartTime = actualStartTime,
            EndTime = actualEndTime,
            ProjectName = _metadata.ProjectName,
            Version = _metadata.Version,
            SensorUnits = _metadata.SensorUnits
        };

        var metadataPath = Path.Combine(outputDirectory, "metadata.json");
        var json = System.Text.Json.JsonSerializer.Serialize(updatedMetadata, _jsonOptions);
        await File.WriteAllTextAsync(metadataPath, json);

        // Update current metadata if in-place
        if (isInPlace)
        {
            _metadata = updatedMetadata;
        }
        else
        {
            // Also copy project_metadata.json
            // (contains time correction settings that should travel with the trimmed data)
            var sourceParent = Path.GetDirectoryName(_projectDirectory) ?? _projectDirectory;
            // project_metadata.json sits in the parent of a project directory, matching where
            // LoadProjectMetadataUnits looks for it. The copy therefore goes to the parent of the
            // output directory.
            var outputDir = Path.GetDirectoryName(outputDirectory); // Get parent of output directory
            if (outputDir == null)
                outputDir = outputDirectory;
            var sourceProjectMetadataPath = Path.Combine(sourceParent, "project_metadata.json");
            var destProjectMetadataPath = Path.Combine(outputDir, "project_metadata.json");

            _logger.LogInformation("Looking for project_metadata.json at: {SourcePath}", sourceProjectMetadataPath);
            if (File.Exists(sourceProjectMetadataPath))
            {
                // Passing true overwrites any existing project_metadata.json at the destination.
                File.Copy(sourceProjectMetadataPath, destProjectMetadataPath, true);
                _logger.LogInformation("Copied project_metadata.json (includes time correction settings) to: {DestPath}", destProjectMetadataPath);
            }
            else
            {
                _logger.LogInformation("No project_metadata.json found at source location");
            }
        }

        progress?.Invoke(1.0);

        _logger.LogInformation("=== TRIM PROJECT COMPLETE ===");
        _logger.LogInformation("Original size: {OriginalSize:N0} bytes, Trimmed size: {TrimmedSize:N0} bytes ({Reduction:F1}% reduction)",
            originalTotalSize, trimmedTotalSize, (1.0 - (double)trimmedTotalSize / originalTotalSize) * 100);

        // Calculate corrected timestamps for return value (for UI display)
        var trimmedStartCorrected = ApplyTimeCorrection(actualStartTime);
        var trimmedEndCorrected = ApplyTimeCorrection(actualEndTime);

        return new TrimResult
        {
            OriginalStartTime = originalStartCorrected,
            OriginalEndTime = originalEndCorrected,
            TrimmedStartTime = trimmedStartCorrected,
            TrimmedEndTime = trimmedEndCorrected,
            OriginalSampleCount = totalHighRateTimestamps,
            TrimmedSampleCount = trimmedHighRateSamples,
            OriginalSizeBytes = originalTotalSize,
            TrimmedSizeBytes = trimmedTotalSize,
            OutputDirectory = outputDirectory,
            IsInPlace = isInPlace
        };
    }

    /// <summary>
    /// Estimates the result of a trim operation without actually performing it.
    /// </summary>
    public async Task<TrimEstimate> EstimateTrimAsync(DateTime startTime, DateTime endTime)
    {
        if (_metadata == null)
        {
            _metadata = await LoadMetadataAsync();
            if (_metadata == null)
                throw new InvalidOperationException("No metadata found.");
        }

        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");
        if (!File.Exists(timestampPath))
        {
            throw new FileNotFoundException("Timestamp file not found");
        }

        // Find the indices in the timestamp file
        var (startIndex, endIndex, totalTimestamps) =
            await FindTimeRangeIndicesAsync(timestampPath, startTime, endTime);

        // The estimate uses the same validity rule as the trim, but reports it as IsValid = false
        // instead of throwing.
        if (startIndex == -1 || endIndex == -1 || startIndex >= endIndex)
        {
            return new TrimEstimate
            {
                IsValid = false,
                ErrorMessage = "No data found in the specified time range"
            };
        }

        // The estimate uses the unsnapped indices, so it can differ slightly from what
        // TrimProjectAsync actually keeps after snapping to multiples of 40.
        var trimmedSamples = endIndex - startIndex + 1;
        var trimRatio = (double)trimmedSamples / totalTimestamps;

        // Read actual timestamps at boundaries
        DateTime actualStartTime, actualEndTime;
        using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
        using (var reader = new BinaryReader(fs))
        {
            fs.Seek(startIndex * 8, SeekOrigin.Begin);
            actualStartTime = new DateTime(reader.ReadInt64());

            fs.Seek(endIndex * 8, SeekOrigin.Begin);
            actualEndTime = new DateTime(reader.ReadInt64());
        }

        // Calculate original and estimated sizes
        var originalSizeBytes = new FileInfo(timestampPath).Length;

        // Add sensor file sizes
        foreach (var (sensorFileName, _) in GetAllSensorFilesInProject())
        {
            var sensorPath = Path.Combine(_projectDirectory, sensorFileName);
            if (File.Exists(sensorPath))
            {
                originalSizeBytes += new FileInfo(sensorPath).Length;
            }
        }

        // Size is assumed proportional to the sample fraction across all files. For example, 25%
        // of the samples out of 400 MB gives an estimate of 100 MB.
        var estimatedTrimmedSizeBytes = (long)(originalSizeBytes * trimRatio);

        // Apply time correction for display
        var originalStartCorrected = ApplyTimeCorrection(_metadata.StartTime);
        var originalEndCorrected = ApplyTimeCorrection(_metadata.EndTime);
        var trimmedStartCorrected = ApplyTimeCorrection(actualStartTime);
        var trimmedEndCorrected = ApplyTimeCorrection(actualEndTime);

        return new TrimEstimate
        {
            IsValid = true,
            OriginalStartTime = originalStartCorrected,
            OriginalEndTime = originalEndCorrected,
            TrimmedStartTime = trimmedStartCorrected,
            TrimmedEndTime = trimmedEndCorrected,
            OriginalDuration = originalEndCorrected - originalStartCorrected,
            TrimmedDuration = trimmedEndCorrected - trimmedStartCorrected,
            OriginalSampleCount = totalTimestamps,
            TrimmedSampleCount = trimmedSamples,
            OriginalSizeBytes = originalSizeBytes,
            EstimatedTrimmedSizeBytes = estimatedTrimmedSizeBytes
        };
    }

    /// <summary>
    /// Trims a binary file to a specified range of samples.
    /// Copies the specified range from source to output, skipping samples outside the range.
    /// </summary>
    private async Task TrimBinaryFileAsync(string sourcePath, string outputPath,
        long startIndex, long endIndex, int elementSize)
    {
        var startOffset = startIndex * elementSize;
        // Both indices are inclusive. For example, elements 10–19 of 4 bytes start at offset 40
        // and copy 40 bytes.
        var bytesToCopy = (endIndex - startIndex + 1) * elementSize;

        using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

        // Seek to start position
        sourceStream.Seek(startOffset, SeekOrigin.Begin);

        // Copy in chunks
        var buffer = new byte[81920];
        var remaining = bytesToCopy;

        while (remaining > 0)
        {
            var toRead = (int)Math.Min(buffer.Length, remaining);
            var read = await sourceStream.ReadAsync(buffer, 0, toRead);
            // If the source ends early, copying stops and the output is shorter than requested
            // instead of looping forever.
            if (read == 0) break;

            await outputStream.WriteAsync(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Gets list of all sensor files that exist in the project.
    /// </summary>
    public List<(string FileName, SensorType SensorType)> GetAllSensorFilesInProject()
    {
        var sensorFiles = new List<(string, SensorType)>();

        // The range-specific pressure types share pressure.bin and pressure2.bin, so only one
        // entry per file appears here. That way each file is trimmed and counted once.
        var fileMappings = new Dictionary<string, SensorType>
        {
            { "accel_x.bin", SensorType.AccelerometerX },
            { "accel_y.bin", SensorType.AccelerometerY },
            { "accel_z.bin", SensorType.AccelerometerZ },
            { "gyro_x.bin", SensorType.GyroscopeX },
            { "gyro_y.bin", SensorType.GyroscopeY },
            { "gyro_z.bin", SensorType.GyroscopeZ },
            { "pressure.bin", SensorType.Pressure },
            { "pressure2.bin", SensorType.PressureChannel2 },
            { "temperature.bin", SensorType.Temperature },
            { "battery.bin", SensorType.BatteryVoltage },
            { "battery_hr.bin", SensorType.BatteryVoltageHighRate },
            { "geometry.bin", SensorType.GeometrySensor },
            { "digital_smart_gauge.bin", SensorType.DigitalSmartGauge },
            { "accel_x_filtered.bin", SensorType.AccelerometerXFiltered },
            { "accel_y_filtered.bin", SensorType.AccelerometerYFiltered },
            { "accel_z_filtered.bin", SensorType.AccelerometerZFiltered },
            { "tilt_angle.bin", SensorType.TiltAngle },
            { "clock_position.bin", SensorType.ClockPosition },
            { "gyro_x_filtered.bin", SensorType.GyroscopeXFiltered },
            { "gyro_y_filtered.bin", SensorType.GyroscopeYFiltered },
            { "gyro_z_filtered.bin", SensorType.GyroscopeZFiltered },
            { "accel_x_highpass.bin", SensorType.AccelerometerXHighPass },
            { "accel_y_highpass.bin", SensorType.AccelerometerYHighPass },
            { "accel_z_highpass.bin", SensorType.AccelerometerZHighPass },
            { "speed.bin", SensorType.PigSpeed },
            { "speed_smoothed.bin", SensorType.PigSpeedSmoothed }
        };

        // Only files present on disk are returned, so optional sensors that were never recorded
        // are skipped by trim, estimate and verification.
        foreach (var (fileName, sensorType) in fileMappings)
        {
            var filePath = Path.Combine(_projectDirectory, fileName);
            if (File.Exists(filePath))
            {
                sensorFiles.Add((fileName, sensorType));
            }
        }

        return sensorFiles;
    }

    /// <summary>
    /// Verifies the integrity of a binary project by checking for misalignment.
    /// </summary>
    public async Task<ProjectDiagnostics> VerifyProjectIntegrityAsync()
    {
        var diagnostics = new ProjectDiagnostics();

        // Check timestamps.bin
        var timestampPath = Path.Combine(_projectDirectory, "timestamps.bin");
        if (File.Exists(timestampPath))
        {
            var timestampFileInfo = new FileInfo(timestampPath);
            diagnostics.TimestampCount = timestampFileInfo.Length / 8;
            diagnostics.TimestampFileExists = true;

            // Read first and last timestamps
            using (var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(fs))
            {
                // Reads are only attempted when the file has at least one timestamp, since an
                // empty file has no first or last value to read.
                if (diagnostics.TimestampCount > 0)
                {
                    diagnostics.FirstTimestamp = new DateTime(reader.ReadInt64() + TimeCorrectionOffsetTicks);

                    fs.Seek((diagnostics.TimestampCount - 1) * 8, SeekOrigin.Begin);
                    diagnostics.LastTimestamp = new DateTime(reader.ReadInt64() + TimeCorrectionOffsetTicks);
                }
            }
        }

        // Check each sensor file
        var sensorFiles = GetAllSensorFilesInProject();
        foreach (var (fileName, sensorType) in sensorFiles)
        {
            var filePath = Path.Combine(_projectDirectory, fileName);
            if (!File.Exists(filePath)) continue;

            var fileInfo = new FileInfo(filePath);
            var sampleCount = fileInfo.Length / 4;

            var fileInfoItem = new SensorFileInfo
            {
                FileName = fileName,
                SensorType = sensorType,
                SampleCount = sampleCount,
                FileSize = fileInfo.Length
            };

            // Determine expected sample count based on sensor rate
            if (IsMediumRateSensor(sensorType))
            {
                // Medium-rate (1/4): pressure, temperature
                fileInfoItem.ExpectedCount = diagnostics.TimestampCount / 4;
                fileInfoItem.RateType = "Medium (1:4)";
            }
            else if (IsLowRateSensor(sensorType))
            {
                // Low-rate (1/40): digital_smart_gauge
                fileInfoItem.ExpectedCount = diagnostics.TimestampCount / 40;
                fileInfoItem.RateType = "Low (1:40)";
            }
            else
            {
                // High-rate (1:1): everything else
                fileInfoItem.ExpectedCount = diagnostics.TimestampCount;
                fileInfoItem.RateType = "High (1:1)";
            }

            // Alignment requires an exact count match. Any difference, even one sample, marks the
            // project as misaligned.
            fileInfoItem.IsAligned = fileInfoItem.SampleCount == fileInfoItem.ExpectedCount;
            fileInfoItem.Difference = fileInfoItem.SampleCount - fileInfoItem.ExpectedCount;

            diagnostics.SensorFiles.Add(fileInfoItem);

            if (!fileInfoItem.IsAligned)
            {
                diagnostics.HasMisalignment = true;
                diagnostics.MisalignedFiles.Add($"{fileName}: {fileInfoItem.SampleCount} samples (expected {fileInfoItem.ExpectedCount}, diff={fileInfoItem.Difference})");
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Options are shared by every read and write of metadata.json. The fault-tolerant sensor-type
    /// converters are listed before the general enum converter, so they take precedence for the
    /// types they handle.
    /// </summary>
    private readonly static JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters =
        {
            new FaultTolerantSensorTypeListConverter(),
            new FaultTolerantSensorTypeDictionaryConverter(),
            new System.Text.Json.Serialization.JsonStringEnumConverter()
        },
        PropertyNameCaseInsensitive = true
    };
}
