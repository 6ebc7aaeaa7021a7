/*
 * Parses a sensor data file, groups its non-empty sensor series by type, and appends each series
 * to a BinaryDataStorage in blocks of at most 10,000 samples. ProcessFileAsync drives the import:
 * it parses, checks the result, groups the series with DetermineSensorConfiguration, and then
 * writes one sensor at a time. Each chunk is awaited before the next one, so appends arrive in
 * sample order. ValidateFileCompatibilityAsync reuses the same parser and grouping to compare a
 * new file's rates and sensor set against saved ProjectMetadata, and CreateProjectMetadata
 * summarises a grouping into metadata. In all three places, sample rates are the header value
 * divided by 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Parsers;
using System.IO;

namespace PigViewAnalytics.Core.Storage;

public class ChunkedFileProcessor
{
    /// <summary>
    /// Upper bound on the samples copied into each pair of arrays handed to storage; only the last
    /// chunk of a series can be smaller.
    /// </summary>
    private const int CHUNK_SIZE = 10000; // Process 10K samples at a time
    private readonly ILogger<ChunkedFileProcessor> _logger;
    private readonly BioFormatParser _parser;

    public ChunkedFileProcessor(ILogger<ChunkedFileProcessor> logger)
    {
        _logger = logger;
        // If the injected logger does not also implement ILogger<BioFormatParser>, the cast yields
        // null and the parser gets a FakeLogger, so the parser's messages are dropped.
        _parser = new BioFormatParser(logger as ILogger<BioFormatParser> 
            ?? new FakeLogger<BioFormatParser>());
    }

    public async Task ProcessFileAsync(string filePath, BinaryDataStorage storage)
    {
        _logger.LogInformation("Processing file: {FilePath}", filePath);

        var pigDataFile = await _parser.ParseFileAsync(filePath);
        
        // A null file, a file with null Data and a file the parser failed on all throw here.
        if (pigDataFile?.Data == null || pigDataFile.HasErrors)
        {
            throw new InvalidOperationException($"Failed to parse file: {filePath}");
        }

        var header = pigDataFile.Header;
        var processedData = pigDataFile.Data;
        _logger.LogInformation("File header - High Rate: {HighRate}Hz, Medium Rate: {MediumRate}Hz", header.HighRate / 1000.0, header.MediumRate / 1000.0);

        // Extract all sensor data
        var sensorConfig = DetermineSensorConfiguration(processedData);
        _logger.LogInformation("Detected sensors: {SensorCount}", sensorConfig.Count);

        foreach (var kvp in sensorConfig)
        {
            _logger.LogInformation("  {SensorType}: {SampleCount} samples", kvp.Key, kvp.Value.Count);
        }

        // Process each sensor in chunks
        foreach (var (sensorType, sensorData) in sensorConfig)
        {
            await ProcessSensorInChunksAsync(storage, sensorType, sensorData);
        }

        _logger.LogInformation("Completed processing file: {FilePath}", filePath);
    }

    private async Task ProcessSensorInChunksAsync(
        BinaryDataStorage storage,
        SensorType sensorType,
        List<DataPoint> sensorData)
    {
        _logger.LogInformation("Processing {SensorType} in chunks: {TotalSamples} samples", sensorType, sensorData.Count);

        // Ceiling division: 25,000 samples give 3 chunks of 10,000, 10,000 and 5,000. An empty
        // list gives 0 chunks and no append, though the grouping used here never passes an empty
        // list.
        int totalChunks = (int)Math.Ceiling(sensorData.Count / (double)CHUNK_SIZE);
        int chunkIndex = 0;

        while (chunkIndex < totalChunks)
        {
            int startIdx = chunkIndex * CHUNK_SIZE;
            int endIdx = Math.Min(startIdx + CHUNK_SIZE, sensorData.Count);
            int chunkSize = endIdx - startIdx;

            // Extract chunk
            float[] yData = new float[chunkSize];
            long[] timestamps = new long[chunkSize];

            for (int i = 0; i < chunkSize; i++)
            {
                var dataPoint = sensorData[startIdx + i];
                // Values are narrowed to float and timestamps are stored as DateTime ticks
                // (100-nanosecond units), so storage receives two parallel arrays per chunk.
                yData[i] = (float)dataPoint.Y;
                timestamps[i] = dataPoint.Timestamp.Ticks;
            }

            // Write chunk to storage
            await storage.AppendSensorDataAsync(sensorType, yData, timestamps);

            // Log progress every 10 chunks instead of every chunk
            if (chunkIndex % 10 == 0 || chunkIndex == totalChunks - 1)
            {
                // Progress is logged for chunk 0, every tenth chunk and the last chunk; with 3
                // chunks the first line reads 33.3% (1/3) and the last reads 100.0% (3/3).
                double progress = (chunkIndex + 1) / (double)totalChunks * 100;
                _logger.LogInformation("  {SensorType} progress: {Progress:F1}% ({ChunkIndex}/{TotalChunks} chunks)", sensorType, progress, chunkIndex + 1, totalChunks);
            }

            chunkIndex++;
        }

        _logger.LogInformation("Completed {SensorType}: {TotalSamples} samples in {TotalChunks} chunks", sensorType, sensorData.Count, totalChunks);
    }

    /// <summary>
    /// Maps each sensor type to its list from the parsed data and leaves out lists that are null or
    /// empty. The dictionary holds the parsed lists themselves, not copies, so a caller that
    /// changes a list changes the parsed data.
    /// </summary>
    private Dictionary<SensorType, List<DataPoint>> DetermineSensorConfiguration(ProcessedSensorData processedData)
    {
        var configuration = new Dictionary<SensorType, List<DataPoint>>();

        // Add all available sensors from the processed data
        if (processedData.AccelX?.Any() == true)
        {
            configuration[SensorType.AccelerometerX] = processedData.AccelX;
        }

        if (processedData.AccelY?.Any() == true)
        {
            configuration[SensorType.AccelerometerY] = processedData.AccelY;
        }

        if (processedData.AccelZ?.Any() == true)
        {
            configuration[SensorType.AccelerometerZ] = processedData.AccelZ;
        }

        if (processedData.GyroX?.Any() == true)
        {
            configuration[SensorType.GyroscopeX] = processedData.GyroX;
        }

        if (processedData.GyroY?.Any() == true)
        {
            configuration[SensorType.GyroscopeY] = processedData.GyroY;
        }

        if (processedData.GyroZ?.Any() == true)
        {
            configuration[SensorType.GyroscopeZ] = processedData.GyroZ;
        }

        if (processedData.Pressure?.Any() == true)
        {
            configuration[SensorType.Pressure] = processedData.Pressure;
        }

        if (processedData.Temperature?.Any() == true)
        {
            configuration[SensorType.Temperature] = processedData.Temperature;
        }

        if (processedData.BatteryVoltage?.Any() == true)
        {
            configuration[SensorType.BatteryVoltage] = processedData.BatteryVoltage;
        }

        if (processedData.BatteryVoltageHighRate?.Any() == true)
        {
            configuration[SensorType.BatteryVoltageHighRate] = processedData.BatteryVoltageHighRate;
        }

        return configuration;
    }

    /// <summary>
    /// Builds metadata from a grouping like the one DetermineSensorConfiguration returns.
    /// TotalSamples adds up all series, so three sensors with 1,000 samples each give 3,000.
    /// StartTime and EndTime are the earliest and latest timestamps across every sensor, and they
    /// keep their default values when there are no samples. SensorUnits is left empty.
    /// </summary>
    public ProjectMetadata CreateProjectMetadata(
        PigDataFileHeader header,
        Dictionary<SensorType, List<DataPoint>> sensorConfig,
        string projectName)
    {
        var metadata = new ProjectMetadata
        {
            ProjectName = projectName,
            Sensors = sensorConfig.Keys.ToList(),
            HighSampleRate = header.HighRate / 1000.0,
            MediumSampleRate = header.MediumRate / 1000.0,
            Version = 1 // Current metadata format version
        };

        // Calculate total samples and time range
        if (sensorConfig.Any())
        {
            // Flattening copies every data point reference into one list, so memory grows with the
            // total sample count across all sensors.
            var allData = sensorConfig.Values.SelectMany(x => x).ToList();

            if (allData.Any())
            {
                metadata.TotalSamples = allData.Count;
                metadata.StartTime = allData.Min(dp => dp.Timestamp);
                metadata.EndTime = allData.Max(dp => dp.Timestamp);
            }
        }

        return metadata;
    }

    /// <summary>
    /// Returns false instead of throwing: a null parse result or null Data, a rate mismatch, a
    /// different sensor set, or any exception all give false.
    /// </summary>
    public async Task<bool> ValidateFileCompatibilityAsync(string filePath, ProjectMetadata existingMetadata)
    {
        try
        {
            var pigDataFile = await _parser.ParseFileAsync(filePath);
            if (pigDataFile?.Data == null)
                return false;

            var header = pigDataFile.Header;

            // Check sample rates match
            var newHighRate = header.HighRate / 1000.0;
            var newMediumRate = header.MediumRate / 1000.0;

            // The tolerance is 1.0 after dividing by 1000, so 100.4 against 100.0 passes and 101.5
            // against 100.0 fails; both rates must pass.
            if (Math.Abs(newHighRate - existingMetadata.HighSampleRate) > 1.0 ||
                Math.Abs(newMediumRate - existingMetadata.MediumSampleRate) > 1.0)
            {
                _logger.LogWarning("Sample rate mismatch - File: {FileHighRate}Hz/{FileMediumRate}Hz, Project: {ProjectHighRate}Hz/{ProjectMediumRate}Hz", newHighRate, newMediumRate, existingMetadata.HighSampleRate, existingMetadata.MediumSampleRate);
                return false;
            }

            // Check sensor configuration
            var sensorConfig = DetermineSensorConfiguration(pigDataFile.Data);
            var newSensorTypes = sensorConfig.Keys.ToHashSet();
            var existingSensorTypes = existingMetadata.Sensors.ToHashSet();

            // SetEquals ignores order and duplicates, so the file must have exactly the project's
            // sensor types, no more and no fewer.
            if (!newSensorTypes.SetEquals(existingSensorTypes))
            {
                _logger.LogWarning("Sensor configuration mismatch - File sensors: {FileSensors}, Project sensors: {ProjectSensors}", string.Join(", ", newSensorTypes), string.Join(", ", existingSensorTypes));
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating file compatibility: {FilePath}", filePath);
            return false;
        }
    }

    // Simple fake logger implementation for when no logger is provided
    public class FakeLogger<T> : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) => null;
        /// <summary>
        /// IsEnabled reports true, so callers go on to Log, which discards every entry.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) { }
    }
}
