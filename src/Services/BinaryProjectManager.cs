using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Parsers;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Services;

/// <summary>
/// Binary storage-based implementation of IProjectManager
/// Uses streaming approach to handle large datasets without memory overflow
/// </summary>
public class BinaryProjectManager : IProjectManager, INotifyPropertyChanged
{
    private readonly ILogger<BinaryProjectManager> _logger;
    private readonly IServiceProvider _serviceProvider;

    // Binary storage components
    private BinaryProject? _currentProject;
    private BinaryDataStorage? _binaryStorage;
    private StreamingFileProcessor? _streamingProcessor;

    // CRITICAL FIX: Cache the legacy project to avoid massive object creation on every property access
    // CurrentBinaryProject.ToLegacyProject() creates hundreds of millions of objects per call, causing OOM
    private PigDataProject? _cachedLegacyProject;

    // MEMORY OPTIMIZATION: Legacy project object does not store sensor data in memory

    public BinaryProjectManager(
        ILogger<BinaryProjectManager> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// MEMORY FIX: Cached legacy project to avoid massive object creation on every property access
    /// CurrentBinaryProject.ToLegacyProject() creates hundreds of millions of objects per call
    /// </summary>
    public PigDataProject? CurrentProject
    {
        get
        {
            if (_currentProject == null)
            {
                // Clearing the cache here keeps a closed project from being returned after
                // _currentProject is set to null.
                _cachedLegacyProject = null;
                return null;
            }

            // CRITICAL: Only create legacy project once and cache it (was causing 8 hour per-file processing!)
            if (_cachedLegacyProject == null)
            {
                // The legacy project is built at most once per project; every path that changes
                // _currentProject must set this cache to null or rebuild it, or readers get stale
                // data.
                _cachedLegacyProject = _currentProject.ToLegacyProject();
            }

            return _cachedLegacyProject;
        }
    }

    /// <summary>
    /// Direct access to current binary project
    /// </summary>
    public BinaryProject? CurrentBinaryProject => _currentProject;

    /// <summary>
    /// Get binary storage for direct access (used by ProjectPersistenceService)
    /// DEPRECATED: This method exposes internal storage implementation
    /// Use IDataStorageService instead for proper abstraction
    /// </summary>
    public BinaryDataStorage? GetBinaryDataStorage() => _binaryStorage;

    /// <summary>
    /// Raised when the current project changes
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Event raised when a project is loaded
    /// </summary>
    public event EventHandler<PigDataProject>? ProjectLoaded;

    /// <summary>
    /// Event raised when a project is closed
    /// </summary>
    public event EventHandler? ProjectUnloaded;

    /// <summary>
    /// Event raised when data files are added to the project
    /// </summary>
    public event EventHandler<List<PigDataFile>>? FilesAdded;

    /// <summary>
    /// Event raised when data files are removed from the project
    /// </summary>
    public event EventHandler<List<PigDataFile>>? FilesRemoved;

    /// <summary>
    /// Event raised when project data is updated
    /// </summary>
    public event EventHandler<PigDataProject>? ProjectDataChanged;

    /// <summary>
    /// Event raised when file processing has made significant progress
    /// This triggers background data loading when files are processed
    /// </summary>
    public event EventHandler<FileProcessingProgress>? FileProcessingProgress;



    /// <summary>
    /// Create new binary storage project with default unit configurations
    /// Uses default units from SensorCalibrations for all known sensor types
    /// </summary>
    public async Task<PigDataProject> CreateNewProjectAsync(string projectName, string projectDirectory)
    {
        // Create default unit configurations for all known sensor types
        var defaultUnitConfigs = new Dictionary<SensorType, UnitConfiguration>();

        foreach (var sensorType in Enum.GetValues<SensorType>())
        {
            try
            {
                var defaultUnit = SensorCalibrations.GetDefaultUnit(sensorType);
                if (!string.IsNullOrEmpty(defaultUnit))
                {
                    defaultUnitConfigs[sensorType] = UnitConfiguration.FromCalibration(sensorType, defaultUnit);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not create default unit configuration for {SensorType}", sensorType);
            }
        }

        // Sensor types whose default unit is empty or whose calibration throws are left out of the
        // dictionary, so the project starts without a unit setting for them.
        return await CreateNewProjectAsync(projectName, projectDirectory, defaultUnitConfigs);
    }

    /// <summary>
    /// Create new binary storage project with unit configurations
    /// Sets up BinaryDataStorage and StreamingFileProcessor with configurable unit scaling
    /// </summary>
    public async Task<PigDataProject> CreateNewProjectAsync(
        string projectName,
        string projectDirectory,
        Dictionary<SensorType, UnitConfiguration> unitConfigurations)
    {
        // Whitespace-only names are rejected because the name becomes part of the .pigproj file
        // name.
        if (string.IsNullOrWhiteSpace(projectName))
            throw new ArgumentException("Project name cannot be empty", nameof(projectName));
        if (string.IsNullOrWhiteSpace(projectDirectory))
            throw new ArgumentException("Project directory cannot be empty", nameof(projectDirectory));

        _logger.LogInformation("Creating new binary storage project: {ProjectName} at {ProjectDirectory} with unit configurations", projectName, projectDirectory);
        foreach (var (sensorType, config) in unitConfigurations)
        {
            _logger.LogInformation("  {SensorType}: {UnitName} ({Polynomial})", sensorType, config.UnitName, config.Polynomial);
        }

        // Ensure project directory exists
        Directory.CreateDirectory(projectDirectory);

        // Create data subdirectory for binary storage
        var dataDirectory = Path.Combine(projectDirectory, "data");
        // Binary sensor files always live in the "data" subdirectory; LoadProjectAsync rebuilds
        // this same path from the project file location.
        Directory.CreateDirectory(dataDirectory);

        // Initialize binary storage
        var storageLogger = _serviceProvider.GetService<ILogger<BinaryDataStorage>>()
            ?? new FakeLogger<BinaryDataStorage>();

        // ═══════════════════════════════════════════════════════════════════
        // CRITICAL: Ensure the same BinaryDataStorage instance is used by both
        // StreamingFileProcessor (for writing) and ProjectPersistenceService (for reading)
        // to prevent file lock conflicts during overview data generation
        // ═══════════════════════════════════════════════════════════════════

        _binaryStorage = new BinaryDataStorage(dataDirectory, storageLogger);

        // Initialize streaming processor with unit configurations
        var processorLogger = _serviceProvider.GetService<ILogger<StreamingFileProcessor>>()
            ?? new FakeLogger<StreamingFileProcessor>();
        // The unit settings given here are handed to the processor and also stored on the project
        // below, so later loads build the processor with the same settings.
        _streamingProcessor = new StreamingFileProcessor(processorLogger, unitConfigurations);

        // Create binary project
        _currentProject = new BinaryProject
        {
            Name = projectName,
            ProjectDirectory = projectDirectory,
            DataDirectory = dataDirectory,
            FilePath = Path.Combine(projectDirectory, $"{projectName}.pigproj"),
            CreatedDate = DateTime.Now,
            LastModified = DateTime.Now,
            Description = $"Binary storage project created on {DateTime.Now:yyyy-MM-dd HH:mm:ss} with unit scaling",
            Version = "3.0", // Version 3.0 = Binary storage with unit scaling
            SourceFiles = new List<string>(),
            UnitConfigurations = unitConfigurations // Store configurable unit scaling settings
        };

        // Save project file
        await SaveProjectAsync(_currentProject.ToLegacyProject()).ConfigureAwait(false);

        // Cache legacy project for later use (avoid recreation on property access)
        _cachedLegacyProject = _currentProject.ToLegacyProject();

        // OPTIMIZATION: Fire PropertyChanged on background thread to prevent UI blocking with large projects
        _ = Task.Run(() =>
        {
            // These events are raised on a thread-pool thread, so UI subscribers must marshal to
            // their own thread. They may run after this method has already returned.
            OnPropertyChanged(nameof(CurrentProject));
            ProjectLoaded?.Invoke(this, _cachedLegacyProject);
        });

        _logger.LogInformation("Created binary storage project: {ProjectName} with {UnitCount} unit configurations", projectName, unitConfigurations.Count);
        // A new legacy object is returned rather than the cached one, so changes the caller makes
        // to it do not reach the cache.
        return _currentProject.ToLegacyProject();
    }

    /// <summary>
    /// Load existing binary storage project
    /// Reads project metadata and initializes binary storage
    /// </summary>
    public async Task<PigDataProject> LoadProjectAsync(string projectFilePath)
    {
        if (!File.Exists(projectFilePath))
            throw new FileNotFoundException($"Project file not found: {projectFilePath}");

        _logger.LogInformation("Loading binary storage project: {ProjectFilePath}", projectFilePath);

        // Read the project file as legacy format (may contain binary metadata)
        var projectJson = await File.ReadAllTextAsync(projectFilePath);
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        
        // Camel-case naming must match the options used by SaveProjectAsync, or properties would
        // not round-trip.
        var legacyProject = JsonSerializer.Deserialize<PigDataProject>(projectJson, jsonOptions);
        
        if (legacyProject == null)
            throw new InvalidOperationException("Failed to deserialize project file");

        // Check if binary metadata exists and load it
        var binaryMetadataPath = Path.Combine(Path.GetDirectoryName(projectFilePath)!, "project_metadata.json");
        // When project_metadata.json is present and readable it takes precedence over the legacy
        // file; the legacy project is only a fallback.
        if (File.Exists(binaryMetadataPath))
        {
            try
            {
                var binaryMetadataJson = await File.ReadAllTextAsync(binaryMetadataPath);
                var binaryProject = JsonSerializer.Deserialize<BinaryProject>(binaryMetadataJson, jsonOptions);
                
                if (binaryProject != null)
                {
                    _currentProject = binaryProject;
                    // Update paths to current location (in case folder was moved)
                    _currentProject.ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "";
                    _currentProject.DataDirectory = Path.Combine(_currentProject.ProjectDirectory, "data");
                    
                    _logger.LogInformation("Loaded binary project metadata from: {MetadataPath}", binaryMetadataPath);
                }
                else
                {
                    // Fallback: Convert legacy project to binary
                    _currentProject = BinaryProject.FromLegacyProject(legacyProject);
                    _currentProject.ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "";
                    _currentProject.DataDirectory = Path.Combine(_currentProject.ProjectDirectory, "data");
                }
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable metadata file does not fail the load; the project is
                // rebuilt from the legacy file instead.
                _logger.LogWarning(ex, "Failed to load binary project metadata, falling back to legacy conversion");
                // Fallback: Convert legacy project to binary
                _currentProject = BinaryProject.FromLegacyProject(legacyProject);
                _currentProject.ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "";
                _currentProject.DataDirectory = Path.Combine(_currentProject.ProjectDirectory, "data");
            }
        }
        else
        {
            // No binary metadata found, convert from legacy (older project version)
            _currentProject = BinaryProject.FromLegacyProject(legacyProject);
            _currentProject.ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "";
            _currentProject.DataDirectory = Path.Combine(_currentProject.ProjectDirectory, "data");
        }

        _currentProject.FilePath = projectFilePath;

        // Initialize binary storage for existing project
        var storageLogger = _serviceProvider.GetService<ILogger<BinaryDataStorage>>()
            ?? new FakeLogger<BinaryDataStorage>();

        // CRITICAL: Create/replace with same instance for consistency with StreamingFileProcessor
        _binaryStorage = new BinaryDataStorage(_currentProject.DataDirectory, storageLogger);

        // CRITICAL: Apply time correction to the storage engine for timezone alignment
        // This ensures overview data generation uses the corrected timestamps
        if (_currentProject.TimeCorrectionOffsetTicks != 0)
        {
            // The offset is applied only when non-zero; a fresh storage instance is created for
            // each load, so a zero offset leaves the storage default.
            _binaryStorage.TimeCorrectionOffsetTicks = _currentProject.TimeCorrectionOffsetTicks;
            _logger.LogInformation("Applied time correction offset: {Offset} ticks ({TimeSpan})",
                _currentProject.TimeCorrectionOffsetTicks, TimeSpan.FromTicks(_currentProject.TimeCorrectionOffsetTicks));
        }

        // Initialize streaming processor with unit configurations if available in project
        var processorLogger = _serviceProvider.GetService<ILogger<StreamingFileProcessor>>()
            ?? new FakeLogger<StreamingFileProcessor>();
            
        // An empty unit dictionary is treated the same as a missing one, and the processor is
        // built without unit settings.
        if (_currentProject.UnitConfigurations != null && _currentProject.UnitConfigurations.Any())
        {
            _streamingProcessor = new StreamingFileProcessor(processorLogger, _currentProject.UnitConfigurations);
            _logger.LogInformation("Initialized StreamingFileProcessor with {UnitCount} unit configurations from project",
                _currentProject.UnitConfigurations.Count);
        }
        else
        {
            // Fallback: Initialize without units (for backward compatibility with older projects)
            _streamingProcessor = new StreamingFileProcessor(processorLogger);
            _logger.LogInformation("Initialized StreamingFileProcessor without unit configurations (legacy project)");
        }

        // Load existing metadata if available
        var metadata = await _binaryStorage.LoadMetadataAsync().ConfigureAwait(false);
        if (metadata != null)
        {
            // MIGRATION: Populate metadata.SensorUnits from project if missing (for backward compatibility)
            if (_currentProject.UnitConfigurations != null &&
                (metadata.SensorUnits == null || metadata.SensorUnits.Count == 0))
            {
                // This assigns the project's dictionary to the in-memory metadata object; this
                // method does not write the metadata back to storage.
                metadata.SensorUnits = _currentProject.UnitConfigurations;
                _logger.LogInformation("Populated metadata.SensorUnits from project UnitConfigurations ({Count} sensors)",
                    _currentProject.UnitConfigurations.Count);
            }
        }

        // MEMORY OPTIMIZATION: Don't load entire project into memory - saves 2-3GB
        // Background service will load data on-demand for charts if needed

        // CRITICAL FIX: Invalidate cache and fire PropertyChanged to notify UI of project load
        // Without this, MainWindow.OnProjectPropertyChanged never fires, so Control Panel never appears
        _cachedLegacyProject = null;
        // Unlike create and close, the load events are raised synchronously on the calling thread.
        OnPropertyChanged(nameof(CurrentProject));
        ProjectLoaded?.Invoke(this, _currentProject.ToLegacyProject());

        _logger.LogInformation("Loaded binary storage project: {ProjectName}", _currentProject.Name);
        return _currentProject.ToLegacyProject();
    }

    /// <summary>
    /// Add files using streaming processor
    /// </summary>
    public async Task<List<PigDataFile>> AddFilesToProjectAsync(IEnumerable<string> filePaths)
    {
        if (_currentProject == null || _binaryStorage == null || _streamingProcessor == null)
            throw new InvalidOperationException("No project loaded or storage not initialized");

        var addedFiles = new List<PigDataFile>();
        var errors = new List<string>();

        // SIMPLIFIED FIX: Sort files alphabetically for predictable data continuity
        // This ensures PigView files (Pig00000.001 → 00001.001 → 00002.001...) and PigTrax files
        // (00001.PIG → 00002.PIG → 00003.PIG...) process in the correct temporal order
        // Files already processed are skipped: their samples are stored, and processing appends.
        var sortedFilePaths = filePaths.Where(path => !_currentProject.ProcessedMetadata.ContainsKey(path)).OrderBy(path => Path.GetFileName(path)).ToList();
        
        _logger.LogInformation("=== MULTI-FILE CONCATENATION PROCESSING ===");
        _logger.LogInformation("Processing {FileCount} files in alphabetical order for data concatenation:", sortedFilePaths.Count);
        for (int i = 0; i < sortedFilePaths.Count; i++)
        {
            _logger.LogInformation("  {Index}: {FileName}", i + 1, Path.GetFileName(sortedFilePaths[i]));
        }

        // Create PigDataFile objects for all files first
        foreach (var filePath in sortedFilePaths)
        {
            if (!File.Exists(filePath))
            {
                errors.Add($"File not found: {Path.GetFileName(filePath)}");
                continue;
            }

            var file = new PigDataFile
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                FileSize = new FileInfo(filePath).Length,
                CreatedDate = File.GetCreationTime(filePath),
                LastModified = File.GetLastWriteTime(filePath),
                IsLoaded = false,
                HasErrors = false,
                Data = new ProcessedSensorData()
            };

            addedFiles.Add(file);
            // SourceFiles is appended to without a duplicate check, so a path given twice before it
            // is processed (twice in one call, or again after a failed import) is recorded twice.
            _currentProject.SourceFiles.Add(filePath);
        }

        // CRITICAL FIX: Notify UI of added files FIRST, before intensive processing
        // This ensures users see files appear immediately in the Control Panel
        // instead of waiting until all files are processed
        if (addedFiles.Count > 0)
        {
            _logger.LogInformation("Notifying UI about {FileCount} files before processing starts", addedFiles.Count);

            // Update cached project to include new files for immediate UI display
            _cachedLegacyProject = _currentProject.ToLegacyProject();

            // Update cached project Files collection for legacy compatibility
            foreach (var file in addedFiles)
            {
                // The fresh legacy project may already hold some of these files; the path check
                // keeps the cached Files list free of duplicates.
                if (!_cachedLegacyProject.Files.Any(f => f.FilePath == file.FilePath))
                {
                    _cachedLegacyProject.Files.Add(file);
                }
            }

            // Fire FilesAdded event immediately so UI can update
            FilesAdded?.Invoke(this, addedFiles);

            // Give UI time to update before starting intensive processing
            await Task.Delay(100).ConfigureAwait(false);

            _logger.LogInformation("UI notification complete, starting sequential file processing for concatenation");
        }

        // IMPROVED FIX: Process ALL files SEQUENTIALLY for true data concatenation
        // This ensures continuous data across file boundaries for PigView, PigTrax, and other formats
        DateTime? overallStartTime = null;
        DateTime? overallEndTime = null;
        long totalSamplesProcessed = 0;
        int totalPacketsProcessed = 0;
        int processedFileCount = 0;

        _logger.LogInformation("=== STARTING SEQUENTIAL FILE PROCESSING ===");

        // Channels derived by an earlier analysis no longer cover the data once files are added;
        // the next analysis rebuilds them.
        new GyroFilterProcessor(_serviceProvider.GetService<ILogger<GyroFilterProcessor>>() ?? new FakeLogger<GyroFilterProcessor>())
            .DeleteFilteredGyroFiles(_currentProject.DataDirectory);
        new AccelHighPassProcessor(_serviceProvider.GetService<ILogger<AccelHighPassProcessor>>() ?? new FakeLogger<AccelHighPassProcessor>())
            .DeleteHighPassAccelFiles(_currentProject.DataDirectory);
        
        foreach (var filePath in sortedFilePaths)
        {
            // Missing files were already reported as errors in the first pass and are skipped
            // here, but processedFileCount only counts files that reach the try block. With any
            // missing file, the per-file percentage never reaches 100 and IsCompleted is never set
            // by the per-file update.
            if (!File.Exists(filePath)) continue;
            
            try
            {
                processedFileCount++;
                var fileName = Path.GetFileName(filePath);
                
                _logger.LogInformation("Processing file {FileIndex}/{TotalFiles}: {FileName}",
                    processedFileCount, sortedFilePaths.Count, fileName);

                // Set up progress reporting for individual file processing
                // This will update the overall progress as each file is processed
                _streamingProcessor.ReportProgressAsync = async (progressPercent, totalSamples, packetsProcessed) =>
                {
                    // Calculate overall progress: (files completed + current file progress) / total files
                    var currentFileContribution = (double)progressPercent / 100.0;
                    // Overall progress counts finished files plus the fraction of the current one.
                    // Example: file 2 of 4 at 50% gives (2 - 1 + 0.5) / 4 * 100 = 37.5%. The
                    // processedFileCount read here is the value at callback time, so it must be
                    // incremented before ProcessFileAsync starts.
                    var overallProgress = ((processedFileCount - 1 + currentFileContribution) / sortedFilePaths.Count) * 100.0;
                    
                    _logger.LogInformation("Multi-file progress: File {FileIndex}/{TotalFiles} ({FileName}) - {FileProgress:F1}% → Overall: {OverallProgress:F1}%",
                        processedFileCount, sortedFilePaths.Count, fileName, progressPercent, overallProgress);
                    
                    // Fire progress event with overall progress across all files
                    var progress = new FileProcessingProgress
                    {
                        FileName = fileName,
                        ProgressPercent = overallProgress,
                        TotalSamples = totalSamplesProcessed + totalSamples,
                        PacketsProcessed = totalPacketsProcessed + packetsProcessed,
                        IsCompleted = false
                    };
                    FileProcessingProgress?.Invoke(this, progress);
                };

                // Process the file using streaming approach (APPENDS to continuous timeline)
                var result = await _streamingProcessor.ProcessFileAsync(filePath, _binaryStorage).ConfigureAwait(false);
                
                // Track overall processing ranges (concatenated data from all files)
                if (overallStartTime == null || result.StartTime < overallStartTime)
                    overallStartTime = result.StartTime;
                if (overallEndTime == null || result.EndTime > overallEndTime)
                    overallEndTime = result.EndTime;
                
                totalSamplesProcessed += result.TotalSamples;
                totalPacketsProcessed += result.PacketsProcessed;

                // Send final completion update for this file
                var progress = new FileProcessingProgress
                {
                    FileName = fileName,
                    ProgressPercent = ((double)processedFileCount / sortedFilePaths.Count) * 100.0,
                    TotalSamples = totalSamplesProcessed,
                    PacketsProcessed = totalPacketsProcessed,
                    IsCompleted = (processedFileCount == sortedFilePaths.Count)
                };
                FileProcessingProgress?.Invoke(this, progress);

                // Store metadata for this specific file
                _currentProject.ProcessedMetadata[filePath] = new ProcessedFileMetadata
                {
                    Header = result.Header,
                    TotalSamples = result.TotalSamples,
                    Duration = result.Duration,
                    StartTime = result.StartTime,
                    EndTime = result.EndTime,
                    ProcessingTimeSeconds = result.ProcessingTimeSeconds,
                    SensorCount = result.SensorCount
                };

                // Update the file object with processing results
                var fileObj = addedFiles.FirstOrDefault(f => f.FilePath == filePath);
                if (fileObj != null)
                {
                    fileObj.IsLoaded = true;
                    fileObj.Header = result.Header;
                    fileObj.Data = new ProcessedSensorData
                    {
                        TotalDataPoints = result.TotalSamples,
                        Duration = result.Duration,
                        StartTime = result.StartTime,
                        EndTime = result.EndTime,
                        TotalGaps = 0
                    };
                }

                _logger.LogInformation("Successfully processed file {FileIndex}/{TotalFiles}: {FileName} - {TotalSamples} samples, {Duration} duration",
                    processedFileCount, sortedFilePaths.Count, fileName, result.TotalSamples, result.Duration);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process file {FileIndex}/{TotalFiles}: {FilePath}",
                    processedFileCount, sortedFilePaths.Count, filePath);
                errors.Add($"Failed to process {Path.GetFileName(filePath)}: {ex.Message}");
                
                // Mark the file object as failed
                var errorFile = addedFiles.FirstOrDefault(f => f.FilePath == filePath);
                if (errorFile != null)
                {
                    errorFile.HasErrors = true;
                    errorFile.Errors.Add(ex.Message);
                }
            }
        }

        // Final concatenation summary
        if (addedFiles.Count > 0 && overallStartTime.HasValue && overallEndTime.HasValue)
        {
            var overallDuration = overallEndTime.Value - overallStartTime.Value;
            
            _logger.LogInformation("=== CONCATENATION COMPLETE ===");
            _logger.LogInformation("Total files processed: {ProcessedFiles}/{TotalFiles}", processedFileCount, sortedFilePaths.Count);
            _logger.LogInformation("Total samples: {TotalSamples:N0}", totalSamplesProcessed);
            _logger.LogInformation("Total packets: {TotalPackets:N0}", totalPacketsProcessed);
            _logger.LogInformation("Time range: {StartTime} to {EndTime}", overallStartTime.Value, overallEndTime.Value);
            _logger.LogInformation("Total duration: {Duration}", overallDuration);

            // The import ends by writing data/metadata.json (kept as it is when it exists), which trim reads
            await _streamingProcessor.CreateProjectMetadataAsync(_binaryStorage, addedFiles.First(f => f.IsLoaded).Header,
                _currentProject.Name, overallStartTime.Value, overallEndTime.Value).ConfigureAwait(false);

            // Save updated project metadata
            _currentProject.LastModified = DateTime.Now;

            // CRITICAL FIX: Compute fresh legacy project with updated file metadata for persistence
            // The _cachedLegacyProject was stale (created before processing updates)
            // We sync the updated Data from _currentProject.ProcessedMetadata to _cachedLegacyProject
            _cachedLegacyProject = _currentProject.ToLegacyProject();

            if (_cachedLegacyProject.Files.Count > 0)
            {
                // Update individual file data from processing results
                foreach (var file in _cachedLegacyProject.Files)
                {
                    // Files without an entry in ProcessedMetadata, such as failed ones, keep the
                    // data produced by ToLegacyProject.
                    if (_currentProject.ProcessedMetadata.ContainsKey(file.FilePath))
                    {
                        var metadata = _currentProject.ProcessedMetadata[file.FilePath];
                        file.Data.TotalDataPoints = metadata.TotalSamples;
                        file.Data.Duration = metadata.Duration;
                        file.Data.StartTime = metadata.StartTime;
                        file.Data.EndTime = metadata.EndTime;
                    }
                }
            }

            await SaveProjectAsync(_cachedLegacyProject).ConfigureAwait(false);

            // Final completion event with overall project summary
            var finalProgress = new FileProcessingProgress
            {
                FileName = "All Files",
                ProgressPercent = 100,
                TotalSamples = totalSamplesProcessed,
                PacketsProcessed = totalPacketsProcessed,
                IsCompleted = true
            };
            FileProcessingProgress?.Invoke(this, finalProgress);

            ProjectDataChanged?.Invoke(this, _cachedLegacyProject);
        }

        // Errors are thrown only after every file has been attempted and successful files have
        // been saved, so a caller catching this exception may still have a partly updated project.
        if (errors.Count > 0)
        {
            var errorMessage = string.Join("\n", errors);
            // Each error message is on its own line, after a header line.
            throw new InvalidOperationException($"Failed to add files:\n{errorMessage}");
        }

        return addedFiles;
    }

    /// <summary>
    /// Get overview data for all sensors - direct from binary storage
    /// Ensures unit configurations are available for UI units labels
    /// </summary>
    public async Task<Dictionary<SensorType, OverviewData>> GetOverviewDataAsync()
    {
        if (_binaryStorage == null)
            throw new InvalidOperationException("No project loaded");

        // Load metadata to get sensor list
        var metadata = await _binaryStorage.LoadMetadataAsync().ConfigureAwait(false);

        // CRITICAL FIX: If metadata is null OR metadata is incomplete, regenerate it from available binary files
        // This handles cases where project was saved after initial processing but before metadata was complete
        if (metadata == null)
        {
            // Metadata.json doesn't exist - try to regenerate it from project and binary files
            metadata = await RegenerateMetadataAsync().ConfigureAwait(false);

            if (metadata == null)
            {
                throw new InvalidOperationException("No project metadata found and could not regenerate");
            }
        }
        else
        {
            // Metadata exists, but check if it's missing digital gauge (common scenario)
            // If DigitalSmartGauge binary file exists but isn't in metadata, regenerate
            var digitalBinaryPath = Path.Combine(_currentProject!.DataDirectory, "digital_smart_gauge.bin");
            bool hasDigitalBinary = File.Exists(digitalBinaryPath);
            bool metadataHasDigital = metadata.Sensors.Contains(SensorType.DigitalSmartGauge);

            // ADDITIONAL FIX: Check for missing processed output sensors (accel_*_filtered, tilt_angle, clock_position, accel_*_highpass, speed)
            // These are generated during processing but may not be in metadata.json
            var processedOutputFiles = new[]
            {
                ("accel_x_filtered.bin", SensorType.AccelerometerXFiltered),
                ("accel_y_filtered.bin", SensorType.AccelerometerYFiltered),
                ("accel_z_filtered.bin", SensorType.AccelerometerZFiltered),
                ("tilt_angle.bin", SensorType.TiltAngle),
                ("clock_position.bin", SensorType.ClockPosition),
                ("gyro_x_filtered.bin", SensorType.GyroscopeXFiltered),
                ("gyro_y_filtered.bin", SensorType.GyroscopeYFiltered),
                ("gyro_z_filtered.bin", SensorType.GyroscopeZFiltered),
                ("accel_x_highpass.bin", SensorType.AccelerometerXHighPass),
                ("accel_y_highpass.bin", SensorType.AccelerometerYHighPass),
                ("accel_z_highpass.bin", SensorType.AccelerometerZHighPass),
                ("speed.bin", SensorType.PigSpeed),
                ("speed_smoothed.bin", SensorType.PigSpeedSmoothed)
            };

            // Regeneration is triggered when a processed output file exists on disk but its sensor
            // is absent from metadata; this list leaves out the digital gauge, which is checked
            // separately above.
            bool hasMissingProcessedOutput = processedOutputFiles.Any(file =>
                File.Exists(Path.Combine(_currentProject.DataDirectory, file.Item1)) &&
                !metadata.Sensors.Contains(file.Item2));

            if ((!metadataHasDigital && hasDigitalBinary) || hasMissingProcessedOutput)
            {
                _logger.LogInformation("Metadata is incomplete (missing sensors with existing binary files: digital={MissingDigital}, processedOutputs={MissingProcessed}). Regenerating...",
                    (!metadataHasDigital && hasDigitalBinary), hasMissingProcessedOutput);

                // Regenerate metadata with complete sensor list
                var regeneratedMetadata = await RegenerateMetadataAsync().ConfigureAwait(false);
                if (regeneratedMetadata != null)
                {
                    metadata = regeneratedMetadata;
                    _logger.LogInformation("Successfully regenerated metadata with complete sensor list");

                    // ADDITIONAL FIX: Unit configuration sync
                    // Ensure processed output sensor files have corresponding unit configurations
                    bool unitConfigSaveNeeded = false;

                    // Unit settings are only filled in for sensors that have no entry; existing
                    // entries are never overwritten.
                    foreach (var (fileName, sensorType) in processedOutputFiles)
                    {
                        var binaryPath = Path.Combine(_currentProject.DataDirectory, fileName);
                        if (File.Exists(binaryPath))
                        {
                            // Check if unit configuration is missing for this sensor
                            if (_currentProject.UnitConfigurations?.ContainsKey(sensorType) != true)
                            {
                                try
                                {
                                    var defaultUnit = SensorCalibrations.GetDefaultUnit(sensorType);
                                    if (!string.IsNullOrEmpty(defaultUnit))
                                    {
                                        _currentProject.UnitConfigurations ??= new Dictionary<SensorType, UnitConfiguration>();
                                        _currentProject.UnitConfigurations[sensorType] =
                                            UnitConfiguration.FromCalibration(sensorType, defaultUnit);
                                        unitConfigSaveNeeded = true;
                                        _logger.LogInformation("Added unit configuration for newly detected sensor: {SensorType}", sensorType);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Could not create unit configuration for {SensorType}", sensorType);
                                }
                            }
                        }
                    }

                    // Save project if unit configurations were updated
                    if (unitConfigSaveNeeded)
                    {
                        try
                        {
                            // Failing to save the filled-in units is logged, not thrown; the
                            // settings stay in memory and are saved on the next successful save.
                            await SaveProjectAsync(_currentProject.ToLegacyProject()).ConfigureAwait(false);
                            _logger.LogInformation("Saved project with updated unit configurations");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to save project with updated unit configurations");
                        }
                    }
                }
                else
                {
                    // If regeneration fails, the existing incomplete metadata is still used, so
                    // sensors missing from it get no overview.
                    _logger.LogWarning("Failed to regenerate metadata - continuing with existing metadata");
                }
            }
        }

        // ADDITIONAL FIX: Always ensure unit configurations exist for ALL binary sensor files
        // This handles cases where metadata is complete but unit configurations are missing for processed outputs
        var allSensorFilesComprehensive = new[]
        {
            ("accel_x_filtered.bin", SensorType.AccelerometerXFiltered),
            ("accel_y_filtered.bin", SensorType.AccelerometerYFiltered),
            ("accel_z_filtered.bin", SensorType.AccelerometerZFiltered),
            ("tilt_angle.bin", SensorType.TiltAngle),
            ("clock_position.bin", SensorType.ClockPosition),
            ("gyro_x_filtered.bin", SensorType.GyroscopeXFiltered),
            ("gyro_y_filtered.bin", SensorType.GyroscopeYFiltered),
            ("gyro_z_filtered.bin", SensorType.GyroscopeZFiltered),
            ("accel_x_highpass.bin", SensorType.AccelerometerXHighPass),
            ("accel_y_highpass.bin", SensorType.AccelerometerYHighPass),
            ("accel_z_highpass.bin", SensorType.AccelerometerZHighPass),
            ("digital_smart_gauge.bin", SensorType.DigitalSmartGauge),
            ("speed.bin", SensorType.PigSpeed)
        };

        bool comprehensiveUnitConfigSaveNeeded = false;

        foreach (var (fileName, sensorType) in allSensorFilesComprehensive)
        {
            var binaryPath = Path.Combine(_currentProject.DataDirectory, fileName);
            if (File.Exists(binaryPath))
            {
                // Check if unit configuration is missing for this sensor
                if (_currentProject.UnitConfigurations?.ContainsKey(sensorType) != true)
                {
                    try
                    {
                        var defaultUnit = SensorCalibrations.GetDefaultUnit(sensorType);
                        if (!string.IsNullOrEmpty(defaultUnit))
                        {
                            _currentProject.UnitConfigurations ??= new Dictionary<SensorType, UnitConfiguration>();
                            _currentProject.UnitConfigurations[sensorType] =
                                UnitConfiguration.FromCalibration(sensorType, defaultUnit);
                            comprehensiveUnitConfigSaveNeeded = true;
                            _logger.LogInformation("Added missing unit configuration for sensor: {SensorType}", sensorType);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not create unit configuration for {SensorType}", sensorType);
                    }
                }
            }
        }

        // Save project if comprehensive unit configurations were updated
        if (comprehensiveUnitConfigSaveNeeded)
        {
            try
            {
                await SaveProjectAsync(_currentProject.ToLegacyProject()).ConfigureAwait(false);
                _logger.LogInformation("Saved project with updated unit configurations for processed outputs");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save project with updated unit configurations");
            }
        }

        var result = new Dictionary<SensorType, OverviewData>();

        _logger.LogInformation("Loading overview data for {SensorCount} sensors: {SensorList}",
            metadata.Sensors.Count, string.Join(", ", metadata.Sensors));

        // Load overview data for each sensor (4000 points)
        foreach (var sensorType in metadata.Sensors)
        {
            try
            {
                // Each sensor is reduced to at most 4000 overview points; a sensor that returns
                // none or throws is left out of the result instead of failing the whole call.
                var overview = await _binaryStorage.GetOverviewDataAsync(sensorType, 4000).ConfigureAwait(false);
                if (overview.Count > 0)
                {
                    result[sensorType] = overview;

                    _logger.LogInformation("Loaded overview for {SensorType}: {PointCount} points", sensorType, overview.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load overview for {SensorType}", sensorType);
            }
        }

        return result;
    }

    /// <summary>
    /// Helper method to regenerate metadata.json from project file and available binary files
    /// This handles cases where metadata.json is missing or incomplete
    /// </summary>
    private async Task<ProjectMetadata?> RegenerateMetadataAsync()
    {
        if (_binaryStorage == null || _currentProject == null)
            return null;

        try
        {
            _logger.LogInformation("Attempting to regenerate metadata.json from project file and binary files");
            
            // First, try to get sensor types from the project's unit configurations
            var sensorTypes = new List<SensorType>();
            // Sensor types from the project's unit settings are trusted without checking that
            // their binary files exist.
            if (_currentProject.UnitConfigurations != null && _currentProject.UnitConfigurations.Count > 0)
            {
                sensorTypes.AddRange(_currentProject.UnitConfigurations.Keys);
                _logger.LogInformation("Using sensor types from project unit configurations: {SensorTypes}", 
                    string.Join(", ", sensorTypes));
            }
            
            // Then, scan binary directory for any additional .bin files that might not be in project config
            var binaryDir = _currentProject.DataDirectory;
            var additionalSensorFiles = new HashSet<string>();
            var additionalSensors = new List<SensorType>();
            
            // Check all possible sensor files
            foreach (SensorType sensorType in Enum.GetValues(typeof(SensorType)))
            {
                try
                {
                    // Skip if already in project config (avoid duplicates)
                    if (sensorTypes.Contains(sensorType))
                        continue;

                    var fileName = GetSensorFileName(sensorType);

                    // Check if file exists and hasn't been added yet (avoid duplicates)
                    if (File.Exists(Path.Combine(binaryDir, fileName)) && !additionalSensorFiles.Contains(fileName))
                    {
                        // Skip if this is a generic pressure sensor and we have specific range types for the same file
                        if (IsGenericPressureSensor(sensorType) && HasSpecificPressureSensor(sensorTypes, fileName))
                        {
                            _logger.LogInformation("Skipping generic pressure sensor {SensorType} - specific range type already exists", sensorType);
                            continue;
                        }

                        additionalSensors.Add(sensorType);
                        additionalSensorFiles.Add(fileName); // Mark as added to prevent duplicates
                        _logger.LogInformation("Found additional binary file for {SensorType}: {FileName}", sensorType, fileName);
                    }
                }
                catch (ArgumentException)
                {
                    // Skip sensor types that cannot be mapped
                }
            }
            
            if (additionalSensors.Count > 0)
            {
                _logger.LogInformation("Found {AdditionalCount} additional sensors: {AdditionalSensors}", 
                    additionalSensors.Count, string.Join(", ", additionalSensors));
                
                // Add additional sensors to the sensor types list
                sensorTypes.AddRange(additionalSensors);
                _logger.LogInformation("Added {Count} additional sensors from binary files: {AdditionalSensors}", 
                    additionalSensors.Count, string.Join(", ", additionalSensors));
            }
            
            // Remove duplicates and resolve pressure type conflicts
            sensorTypes = DeduplicatePressureSensors(sensorTypes);
            
            if (sensorTypes.Count == 0)
            {
                _logger.LogWarning("No binary files found for metadata regeneration");
                return null;
            }
            
            // Extract sample rates from first available file metadata (or use defaults)
            double highRate = 1000.0;
            double mediumRate = 100.0;
            // Sample rates come from the first entry of ProcessedMetadata, the times and sample
            // count from all files together. With no processed files, the rates fall back to
            // 1000 Hz and 100 Hz, and the times fall back to DateTime.MinValue.
            var firstFile = _currentProject.ProcessedMetadata?.FirstOrDefault().Value;
            var allFiles = _currentProject.ProcessedMetadata?.Values.ToList() ?? new List<ProcessedFileMetadata>();
            if (firstFile?.Header != null)
            {
                var header = firstFile.Header;
                highRate = header.HighRate / 1000.0;
                mediumRate = header.MediumRate / 1000.0;
                _logger.LogInformation("Using sample rates from header: High={HighRate}Hz, Medium={MediumRate}Hz", highRate, mediumRate);
            }

            // Create new metadata
            var metadata = new ProjectMetadata
            {
                ProjectName = _currentProject.Name,
                StartTime = allFiles.Count > 0 ? allFiles.Min(f => f.StartTime) : DateTime.MinValue,
                EndTime = allFiles.Count > 0 ? allFiles.Max(f => f.EndTime) : DateTime.MinValue,
                Sensors = sensorTypes,
                HighSampleRate = highRate,
                MediumSampleRate = mediumRate,
                TotalSamples = allFiles.Sum(f => f.TotalSamples),
                Version = 1,
                SensorUnits = _currentProject.UnitConfigurations ?? new Dictionary<SensorType, UnitConfiguration>()
            };
            
            // Save the regenerated metadata
            await _binaryStorage.InitializeProjectAsync(metadata).ConfigureAwait(false);
            
            _logger.LogInformation("Successfully regenerated metadata.json with {SensorCount} sensors and sample rates H={HighRate}Hz M={MediumRate}Hz", 
                sensorTypes.Count, highRate, mediumRate);
            return metadata;
        }
        catch (Exception ex)
        {
            // Any failure gives null, and callers decide whether that is fatal.
            _logger.LogError(ex, "Failed to regenerate metadata.json");
            return null;
        }
    }
    
    /// <summary>
    /// Check if sensor type is a generic pressure sensor that should be superseded by specific range types
    /// </summary>
    private bool IsGenericPressureSensor(SensorType sensorType)
    {
        return sensorType == SensorType.Pressure || sensorType == SensorType.PressureChannel2;
    }
    
    /// <summary>
    /// Check if we have specific pressure sensor types for the same file
    /// </summary>
    private bool HasSpecificPressureSensor(List<SensorType> existingSensors, string sensorFileName)
    {
        // Only pressure.bin and pressure2.bin hold range-specific types; any other file name never
        // has a specific pressure type.
        if (sensorFileName == "pressure.bin")
        {
            return existingSensors.Contains(SensorType.PressureHighRange) || 
                   existingSensors.Contains(SensorType.PressureLowRange);
        }
        else if (sensorFileName == "pressure2.bin")
        {
            return existingSensors.Contains(SensorType.PressureChannel2HighRange) || 
                   existingSensors.Contains(SensorType.PressureChannel2LowRange);
        }
        return false;
    }
    
    /// <summary>
    /// Remove duplicate/conflicting pressure sensor types based on unit configurations
    /// </summary>
    private List<SensorType> DeduplicatePressureSensors(List<SensorType> sensorTypes)
    {
        var result = new List<SensorType>(sensorTypes);
        
        // Check for pressure high/low range conflicts
        var hasPressureHigh = sensorTypes.Contains(SensorType.PressureHighRange);
        var hasPressureLow = sensorTypes.Contains(SensorType.PressureLowRange);
        var hasPressureGeneric = sensorTypes.Contains(SensorType.Pressure);
        
        // When both ranges are present, a unit entry for exactly one range decides which stays. If
        // both or neither have entries, both are dropped and the generic type is used.
        if (hasPressureHigh && hasPressureLow)
        {
            // Conflict: both high and low range detected - determine from unit configurations
            _logger.LogWarning("Conflicting pressure range types detected (both high and low). Determining correct type from unit configurations.");
            
            var hasHighUnit = _currentProject?.UnitConfigurations?.ContainsKey(SensorType.PressureHighRange) ?? false;
            var hasLowUnit = _currentProject?.UnitConfigurations?.ContainsKey(SensorType.PressureLowRange) ?? false;
            
            // Both range types may be in the unit settings, since they were the source list, so
            // this branch applies only when just one of them is.
            if (hasHighUnit && !hasLowUnit)
            {
                // Keep high range, remove low range
                result.Remove(SensorType.PressureLowRange);
                _logger.LogInformation("Keeping PressureHighRange based on unit configuration");
            }
            else if (hasLowUnit && !hasHighUnit)
            {
                // Keep low range, remove high range  
                result.Remove(SensorType.PressureHighRange);
                _logger.LogInformation("Keeping PressureLowRange based on unit configuration");
            }
            else
            {
                // Unclear from units - fall back to generic pressure type
                result.Remove(SensorType.PressureHighRange);
                result.Remove(SensorType.PressureLowRange);
                if (!hasPressureGeneric)
                {
                    result.Add(SensorType.Pressure);
                }
                _logger.LogInformation("Unit configurations unclear, falling back to generic Pressure");
            }
        }
        else if ((hasPressureHigh || hasPressureLow) && hasPressureGeneric)
        {
            // Remove generic pressure if we have specific range types
            result.Remove(SensorType.Pressure);
            _logger.LogInformation("Removed generic Pressure sensor - specific range type exists");
        }
        
        // Check for pressure channel 2 high/low range conflicts
        var hasPressure2High = sensorTypes.Contains(SensorType.PressureChannel2HighRange);
        var hasPressure2Low = sensorTypes.Contains(SensorType.PressureChannel2LowRange);
        var hasPressure2Generic = sensorTypes.Contains(SensorType.PressureChannel2);
        
        // Pressure channel 2 follows the same rules as the first pressure channel, kept
        // independently.
        if (hasPressure2High && hasPressure2Low)
        {
            // Conflict: both high and low range detected - determine from unit configurations
            _logger.LogWarning("Conflicting pressure channel 2 range types detected (both high and low). Determining correct type from unit configurations.");
            
            var hasHighUnit = _currentProject?.UnitConfigurations?.ContainsKey(SensorType.PressureChannel2HighRange) ?? false;
            var hasLowUnit = _currentProject?.UnitConfigurations?.ContainsKey(SensorType.PressureChannel2LowRange) ?? false;
            
            if (hasHighUnit && !hasLowUnit)
            {
                // Keep high range, remove low range
                result.Remove(SensorType.PressureChannel2LowRange);
                _logger.LogInformation("Keeping PressureChannel2HighRange based on unit configuration");
            }
            else if (hasLowUnit && !hasHighUnit)
            {
                // Keep low range, remove high range  
                result.Remove(SensorType.PressureChannel2HighRange);
                _logger.LogInformation("Keeping PressureChannel2LowRange based on unit configuration");
            }
            else
            {
                // Unclear from units - fall back to generic pressure channel 2 type
                result.Remove(SensorType.PressureChannel2HighRange);
                result.Remove(SensorType.PressureChannel2LowRange);
                if (!hasPressure2Generic)
                {
                    result.Add(SensorType.PressureChannel2);
                }
                _logger.LogInformation("Unit configurations unclear, falling back to generic PressureChannel2");
            }
        }
        else if ((hasPressure2High || hasPressure2Low) && hasPressure2Generic)
        {
            // Remove generic pressure channel 2 if we have specific range types
            result.Remove(SensorType.PressureChannel2);
            _logger.LogInformation("Removed generic PressureChannel2 sensor - specific range type exists");
        }
        
        return result;
    }

    /// <summary>
    /// Helper method to get the appropriate filename for a sensor type
    /// </summary>
    /// <param name="sensorType">The sensor type</param>
    /// <returns>The corresponding binary filename</returns>
    public string GetSensorFileName(SensorType sensorType)
    {
        // High, low and generic pressure types map to the same file, so the file alone cannot tell
        // which range was recorded.
        switch (sensorType)
        {
            case SensorType.AccelerometerX: return "accel_x.bin";
            case SensorType.AccelerometerY: return "accel_y.bin";
            case SensorType.AccelerometerZ: return "accel_z.bin";
            case SensorType.GyroscopeX: return "gyro_x.bin";
            case SensorType.GyroscopeY: return "gyro_y.bin";
            case SensorType.GyroscopeZ: return "gyro_z.bin";
            case SensorType.Pressure: return "pressure.bin";
            case SensorType.PressureChannel2: return "pressure2.bin";
            case SensorType.PressureHighRange: return "pressure.bin";
            case SensorType.PressureLowRange: return "pressure.bin";
            case SensorType.PressureChannel2HighRange: return "pressure2.bin";
            case SensorType.PressureChannel2LowRange: return "pressure2.bin";
            case SensorType.Temperature: return "temperature.bin";
            case SensorType.BatteryVoltage: return "battery.bin";
            case SensorType.BatteryVoltageHighRate: return "battery_hr.bin";
            case SensorType.GeometrySensor: return "geometry.bin";
            case SensorType.DigitalSmartGauge: return "digital_smart_gauge.bin";
            case SensorType.AccelerometerXFiltered: return "accel_x_filtered.bin";
            case SensorType.AccelerometerYFiltered: return "accel_y_filtered.bin";
            case SensorType.AccelerometerZFiltered: return "accel_z_filtered.bin";
            case SensorType.TiltAngle: return "tilt_angle.bin";
            case SensorType.ClockPosition: return "clock_position.bin";
            case SensorType.GyroscopeXFiltered: return "gyro_x_filtered.bin";
            case SensorType.GyroscopeYFiltered: return "gyro_y_filtered.bin";
            case SensorType.GyroscopeZFiltered: return "gyro_z_filtered.bin";
            case SensorType.AccelerometerXHighPass: return "accel_x_highpass.bin";
            case SensorType.AccelerometerYHighPass: return "accel_y_highpass.bin";
            case SensorType.AccelerometerZHighPass: return "accel_z_highpass.bin";
            case SensorType.PigSpeed: return "speed.bin";
            case SensorType.PigSpeedSmoothed: return "speed_smoothed.bin";
            // Unlisted types fall back to the lower-cased enum name. Renaming an enum member
            // changes its file name and strands existing data.
            default: return $"{sensorType.ToString().ToLower()}.bin";
        }
    }

    /// <summary>
    /// Save the current project (Legacy - will save binary state)
    /// </summary>
    public async Task SaveProjectAsync()
    {
        // This throws if no project is open, since CurrentProject is then null.
        await SaveProjectAsync(CurrentProject!);
    }

    public async Task SaveProjectAsync(PigDataProject project)
    {
        // Serialize legacy compatibility (for interface compliance)
        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        var legacyJson = JsonSerializer.Serialize(project, jsonOptions);
        // The legacy file is written first. If writing the metadata file then fails, the two files
        // on disk can disagree, and a later load uses the metadata file.
        await File.WriteAllTextAsync(project.FilePath, legacyJson).ConfigureAwait(false);

        _logger.LogInformation("Saved project: {ProjectName}", project.Name);

        // ALSO save the binary project metadata to the project directory
        if (_currentProject != null)
        {
            var binaryMetadataPath = Path.Combine(Path.GetDirectoryName(project.FilePath)!, "project_metadata.json");
            // The binary metadata always comes from _currentProject, whatever project was passed
            // in, and is written next to that project's file.
            var binaryJson = JsonSerializer.Serialize(_currentProject, jsonOptions);
            await File.WriteAllTextAsync(binaryMetadataPath, binaryJson).ConfigureAwait(false);
            
            _logger.LogInformation("Saved binary project metadata: {MetadataPath}", binaryMetadataPath);
        }
    }

    /// <summary>
    /// Update time correction offset for current project and apply to storage engine
    /// </summary>
    public void UpdateTimeCorrection(long offsetTicks)
    {
        if (_currentProject != null)
        {
            // Store in project model (will be saved to project file)
            _currentProject.TimeCorrectionOffsetTicks = offsetTicks;
            _logger.LogInformation("Updated time correction to: {Offset} ticks ({TimeSpan})",
                offsetTicks, TimeSpan.FromTicks(offsetTicks));
        }

        // Apply to storage engine immediately for current session operations
        if (_binaryStorage != null)
        {
            _binaryStorage.TimeCorrectionOffsetTicks = offsetTicks;
        }
    }

    /// <summary>
    /// Close the current project
    /// </summary>
    public void CloseProject()
    {
        if (_currentProject != null)
        {
            _logger.LogInformation("Closing project: {ProjectName}", _currentProject.Name);

            // References are dropped without disposing the storage or processor.
            _currentProject = null;
            _cachedLegacyProject = null; // Clear cached legacy project
            _binaryStorage = null;
            _streamingProcessor = null;

            // OPTIMIZATION: Fire PropertyChanged on background thread to prevent UI blocking
            _ = Task.Run(() =>
            {
                OnPropertyChanged(nameof(CurrentProject));
                ProjectUnloaded?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// Remove files from the current project
    /// </summary>
    public async Task RemoveFilesFromProjectAsync(IEnumerable<PigDataFile> filesToRemove)
    {
        if (_currentProject == null)
        {
            throw new InvalidOperationException("No project is currently loaded.");
        }

        var filesToRemoveList = filesToRemove.ToList();
        // Removal works on a fresh legacy copy, so Files.Remove depends on how PigDataFile defines
        // equality; the SourceFiles removal goes by path.
        var currentProjectLegacy = _currentProject.ToLegacyProject();

        // Remove from project's file list
        foreach (var file in filesToRemoveList)
        {
            currentProjectLegacy.Files.Remove(file);
            // Data already written to storage and entries in ProcessedMetadata are kept; only the
            // file lists change.
            _currentProject.SourceFiles.Remove(file.FilePath);
        }

        // Save the updated project
        await SaveProjectAsync(currentProjectLegacy).ConfigureAwait(false);

        // Update cache to refresh UI
        _cachedLegacyProject = currentProjectLegacy;

        // Fire events on background thread to prevent UI blocking
        _ = Task.Run(() =>
        {
            FilesRemoved?.Invoke(this, filesToRemoveList);
            ProjectDataChanged?.Invoke(this, currentProjectLegacy);
        });

        _logger.LogInformation("Removed {Count} files from project {ProjectName}", 
            filesToRemoveList.Count, _currentProject.Name);
    }

    /// <summary>
    /// Get processed data for a specific file
    /// </summary>
    public async Task<PigDataFile?> GetFileDataAsync(string fileId)
    {
        if (_currentProject == null)
            return null;

        // Each call builds a full legacy project, which is costly; fileId is matched against the
        // file path.
        var legacyProject = _currentProject.ToLegacyProject();
        return legacyProject.Files.FirstOrDefault(f => f.FilePath == fileId);
    }

    /// <summary>
    /// Reload a file to update its processed data
    /// </summary>
    public async Task<PigDataFile?> ReloadFileAsync(PigDataFile file)
    {
        if (_currentProject == null || _streamingProcessor == null)
            return null;

        // Processing appends to the stored timeline, so a file that was already processed would
        // be stored twice; its stored data is returned instead.
        if (_currentProject.ProcessedMetadata.ContainsKey(file.FilePath))
            return await GetFileDataAsync(file.FilePath).ConfigureAwait(false);

        try
        {
            // Process the file to get its data
            var result = await _streamingProcessor.ProcessFileAsync(file.FilePath, _binaryStorage).ConfigureAwait(false);

            // Update the file info
            var fileInfo = new System.IO.FileInfo(file.FilePath);
            file.LastModified = fileInfo.LastWriteTime;
            file.FileSize = fileInfo.Length;
            file.IsLoaded = true;
            file.HasErrors = false;
            file.Errors.Clear();

            // Update the Data and Header properties with the result
            file.Header = result.Header;
            file.Data = new ProcessedSensorData
            {
                TotalDataPoints = result.TotalSamples,
                Duration = result.Duration,
                StartTime = result.StartTime,
                EndTime = result.EndTime,
                TotalGaps = 0
            };

            _logger.LogInformation("Reloaded file {FilePath} with {TotalSamples} samples", file.FilePath, result.TotalSamples);

            // Notify UI with updated project data
            var project = _currentProject.ToLegacyProject();
            ProjectDataChanged?.Invoke(this, project);

            return file;
        }
        catch (Exception ex)
        {
            // Failures are reported on the returned file instead of being thrown.
            file.HasErrors = true;
            file.Errors.Add(ex.Message);
            _logger.LogError(ex, "Failed to reload file {FilePath}", file.FilePath);
            return file;
        }
    }

    /// <summary>
    /// Get project statistics for display
    /// </summary>
    public ProjectStatistics GetProjectStatistics()
    {
        if (_currentProject == null)
        {
            return new ProjectStatistics { ProjectName = "No Project Loaded" };
        }

        // Use cached legacy project to avoid expensive recreation
        var project = _cachedLegacyProject ?? _currentProject.ToLegacyProject();

        var stats = new ProjectStatistics
        {
            ProjectName = project.Name,
            TotalFiles = project.Files.Count,
            TotalFileSize = project.Files.Sum(f => f.FileSize),
            TotalDataPoints = project.TotalDataPoints,
            TotalGaps = project.TotalGaps,
            EarliestDataTime = project.EarliestDataTime,
            LatestDataTime = project.LatestDataTime,
            TotalDuration = project.TotalDuration ?? TimeSpan.Zero
        };

        // Estimate individual sensor stats from each file's data points
        foreach (var file in project.Files)
        {
            if (file.Data.TotalDataPoints > 0)
            {
                // This is an estimate: points are split evenly over 8 channels with integer
                // division, and temperature and pressure get a quarter of that. Example: 8000
                // points give 1000 for each motion axis and 250 for each of temperature and
                // pressure.
                var perSensorPoints = file.Data.TotalDataPoints / 8;
                stats.AccelXDataPoints += perSensorPoints;
                stats.AccelYDataPoints += perSensorPoints;
                stats.AccelZDataPoints += perSensorPoints;
                stats.GyroXDataPoints += perSensorPoints;
                stats.GyroYDataPoints += perSensorPoints;
                stats.GyroZDataPoints += perSensorPoints;
                stats.TemperatureDataPoints += perSensorPoints / 4;
                stats.PressureDataPoints += perSensorPoints / 4;
            }
        }

        _logger.LogInformation("Project statistics: {Files} files, {DataPoints} total data points, {Duration} duration",
            stats.TotalFiles, stats.TotalDataPoints, stats.FormattedDuration);

        return stats;
    }

    #region Legacy Compatibility Methods - Raise PropertyChanged for UI Bindings
    /// <summary>
    /// Raises PropertyChanged event for UI binding refresh
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
