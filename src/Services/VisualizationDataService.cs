/*
 * Summarises loaded pig data files for a dashboard: a status record per file, a comparison of
 * sensor sets across files, and project statistics taken from the injected project manager. Both
 * file methods check which of twelve fixed sensor series in each file's processed data hold at
 * least one sample. They do this through two private helpers that test the same properties. All
 * work runs synchronously and is returned as an already completed Task.
 */
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Processing;

namespace PigViewAnalytics.Core.Services;

/// <summary>
/// Powers the visualization dashboard
/// Manages data flow from processing pipeline to visualization widgets
/// </summary>
public class VisualizationDataService
{
    private readonly ILogger<VisualizationDataService> _logger;
    private readonly IProjectManager _projectManager;
    

    public VisualizationDataService(
        ILogger<VisualizationDataService> logger,
        IProjectManager projectManager)
    {
        _logger = logger;
        _projectManager = projectManager;
    }

    /// <summary>
    /// Get file processing status
    /// </summary>
    public Task<Dictionary<string, FileProcessingInfo>> GetFileProcessingStatusAsync(
        IEnumerable<PigDataFile> files)
    {
        // Keyed by full path, so when two files share a FilePath only the later one's entry
        // remains.
        var status = new Dictionary<string, FileProcessingInfo>();
        
        foreach (var file in files)
        {
            // A file without processed Data still gets an entry, with zero points, zero duration
            // and zero sensors.
            var processingInfo = new FileProcessingInfo
            {
                FileName = Path.GetFileName(file.FilePath),
                FilePath = file.FilePath,
                IsProcessed = file.IsLoaded,
                HasErrors = file.HasErrors,
                DataPointCount = file.Data?.TotalDataPoints ?? 0,
                Duration = file.Data?.Duration ?? TimeSpan.Zero,
                SensorCount = CountSensorsWithData(file.Data)
            };
            
            status[file.FilePath] = processingInfo;
        }
        
        return Task.FromResult(status);
    }

    /// <summary>
    /// Check for files with different sensor configurations
    /// </summary>
    public Task<FileConsistencyCheck> CheckFileConsistencyAsync(IEnumerable<PigDataFile> files)
    {
        var result = new FileConsistencyCheck();
        var fileList = files.ToList();
        
        if (fileList.Count == 0)
        {
            result.IsConsistent = true;
            result.Message = "No files to check";
            return Task.FromResult(result);
        }

        // Compare sensor configurations between files
        var firstFile = fileList.First();
        if (firstFile.Data != null)
        {
            var baseSensors = GetAvailableSensors(firstFile.Data);
            
            foreach (var file in fileList.Skip(1))
            {
                // Files without Data are skipped rather than counted as mismatches.
                if (file.Data != null)
                {
                    var fileSensors = GetAvailableSensors(file.Data);
                    if (!baseSensors.SetEquals(fileSensors))
                    {
                        result.IsConsistent = false;
                        // Message is overwritten on each mismatch, so it names only the last
                        // mismatched file, while InconsistentFiles collects every mismatched path.
                        result.Message = $"Sensor mismatch in file {file.FileName}";
                        result.InconsistentFiles.Add(file.FilePath);
                    }
                }
            }
        }

        if (result.IsConsistent)
        {
            // This count includes files that were skipped for missing Data.
            result.Message = $"All {fileList.Count} files are consistent";
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Get cumulative project statistics
    /// </summary>
    public Task<ProjectStatistics?> GetProjectStatisticsAsync()
    {
        // Returns the project manager's result as is, wrapped in a completed task.
        var stats = _projectManager.GetProjectStatistics();
        return Task.FromResult<ProjectStatistics?>(stats);
    }

    #region Private Helper Methods

    /// <summary>
    /// Returns 0 to 12. For non-null data it equals the size of the set GetAvailableSensors builds,
    /// because both test the same twelve series with Any().
    /// </summary>
    private int CountSensorsWithData(ProcessedSensorData? data)
    {
        if (data == null) return 0;
        
        int count = 0;
        if (data.AccelX.Any()) count++;
        if (data.AccelY.Any()) count++;
        if (data.AccelZ.Any()) count++;
        if (data.GyroX.Any()) count++;
        if (data.GyroY.Any()) count++;
        if (data.GyroZ.Any()) count++;
        if (data.Temperature.Any()) count++;
        if (data.Pressure.Any()) count++;
        if (data.PressureChannel2.Any()) count++;
        if (data.BatteryVoltage.Any()) count++;
        if (data.BatteryVoltageHighRate.Any()) count++;
        if (data.GeometrySensor.Any()) count++;
        
        return count;
    }

    private HashSet<string> GetAvailableSensors(ProcessedSensorData data)
    {
        // The set is compared with SetEquals, which ignores order, so only which series are
        // present matters, not how many samples they hold.
        var sensors = new HashSet<string>();
        if (data.AccelX.Any()) sensors.Add("AccelX");
        if (data.AccelY.Any()) sensors.Add("AccelY");
        if (data.AccelZ.Any()) sensors.Add("AccelZ");
        if (data.GyroX.Any()) sensors.Add("GyroX");
        if (data.GyroY.Any()) sensors.Add("GyroY");
        if (data.GyroZ.Any()) sensors.Add("GyroZ");
        if (data.Temperature.Any()) sensors.Add("Temperature");
        if (data.Pressure.Any()) sensors.Add("Pressure");
        if (data.PressureChannel2.Any()) sensors.Add("PressureChannel2");
        if (data.BatteryVoltage.Any()) sensors.Add("BatteryVoltage");
        if (data.BatteryVoltageHighRate.Any()) sensors.Add("BatteryVoltageHighRate");
        if (data.GeometrySensor.Any()) sensors.Add("GeometrySensor");
        return sensors;
    }

    #endregion
}

public class FileProcessingInfo
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public bool IsProcessed { get; set; }
    public bool HasErrors { get; set; }
    public long DataPointCount { get; set; }
    public TimeSpan Duration { get; set; }
    public int SensorCount { get; set; }
}

public class FileConsistencyCheck
{
    /// <summary>
    /// Defaults to true, so CheckFileConsistencyAsync marks a mismatch by setting it false and
    /// otherwise leaves it alone.
    /// </summary>
    public bool IsConsistent { get; set; } = true;
    public string Message { get; set; } = "";
    public List<string> InconsistentFiles { get; set; } = new();
}
