using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Parsers;

namespace PigViewAnalytics.Core.Services;

/// <summary>
/// Project manager implementation for handling .pigproj files and project operations
/// </summary>
public class ProjectManager : IProjectManager, INotifyPropertyChanged
{
    /// <summary>
    /// The parser and logger come from the constructor; the class holds no other state than the
    /// current project.
    /// </summary>
    private readonly BioFormatParser _parser;
    private readonly ILogger<ProjectManager> _logger;
    private PigDataProject? _currentProject;

    public ProjectManager(BioFormatParser parser, ILogger<ProjectManager> logger)
    {
        _parser = parser;
        _logger = logger;
    }

    /// <summary>
    /// Gets the currently loaded project
    /// </summary>
    public PigDataProject? CurrentProject 
    { 
        get => _currentProject; 
        private set
        {
            // The setter compares references, so assigning a freshly loaded project always raises
            // PropertyChanged, even if its contents match the old one. Assigning the same instance
            // again raises nothing.
            if (!ReferenceEquals(_currentProject, value))
            {
                _currentProject = value;
                OnPropertyChanged(nameof(CurrentProject));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event EventHandler<PigDataProject>? ProjectLoaded;
    public event EventHandler? ProjectUnloaded;
    public event EventHandler<List<PigDataFile>>? FilesAdded;
    public event EventHandler<List<PigDataFile>>? FilesRemoved;
    public event EventHandler<PigDataProject>? ProjectDataChanged;

    /// <summary>
    /// Creates a new project with the specified name and location
    /// </summary>
    public async Task<PigDataProject> CreateNewProjectAsync(string projectName, string projectDirectory)
    {
        if (string.IsNullOrWhiteSpace(projectName))
        {
            throw new ArgumentException("Project name cannot be empty", nameof(projectName));
        }

        if (string.IsNullOrWhiteSpace(projectDirectory))
        {
            throw new ArgumentException("Project directory cannot be empty", nameof(projectDirectory));
        }

        // Create project directory
        Directory.CreateDirectory(projectDirectory);

        // Create new project
        var project = new PigDataProject
        {
            Name = projectName,
            ProjectDirectory = projectDirectory,
            FilePath = Path.Combine(projectDirectory, $"{projectName}.pigproj"),
            CreatedDate = DateTime.Now,
            LastModified = DateTime.Now,
            Description = $"PigView Analytics project created on {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            Version = "2.0" // Match file format version
        };

        // Save the project file
        await SaveProjectAsync(project);

        // Set as current project
        CurrentProject = project;
        // ProjectLoaded fires only after the save has succeeded and CurrentProject is set, so
        // handlers see the new project. If the save throws, the current project stays as it was,
        // but the directory has already been created.
        ProjectLoaded?.Invoke(this, project);

        _logger.LogInformation("Created new project: {ProjectName} at {ProjectDirectory}", projectName, projectDirectory);
        return project;
    }

    /// <summary>
    /// Loads an existing project from a .pigproj file
    /// </summary>
    public async Task<PigDataProject> LoadProjectAsync(string projectFilePath)
    {
        if (!File.Exists(projectFilePath))
        {
            throw new FileNotFoundException($"Project file not found: {projectFilePath}");
        }

        try
        {
            // Read the project file
            var jsonContent = await File.ReadAllTextAsync(projectFilePath);
            // These options must use the same naming policy as SaveProjectAsync. Default
            // deserialization is case-sensitive, so a mismatch would leave properties unset
            // instead of failing.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            var project = JsonSerializer.Deserialize<PigDataProject>(jsonContent, options);
            // Deserialize returns null when the file holds the JSON literal null; that case is
            // turned into an exception here.
            if (project == null)
            {
                throw new InvalidOperationException("Failed to deserialize project file");
            }

            // Update project path and directory information
            project.FilePath = projectFilePath;
            // The stored path is replaced by the path actually opened, so a moved project file
            // points at its real location. A root path has no directory name, which gives an empty
            // string.
            project.ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "";

            // Validate and update file metadata
            await ValidateProjectFilesAsync(project);

            // Update aggregated data
            UpdateProjectAggregatedData(project);

            // Set as current project
            CurrentProject = project;
            ProjectLoaded?.Invoke(this, project);

            _logger.LogInformation("Loaded project: {ProjectName} from {ProjectFilePath}", project.Name, projectFilePath);
            return project;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load project from {ProjectFilePath}", projectFilePath);
            // The exception is rethrown after logging. No event is raised and CurrentProject is
            // left unchanged on any failure.
            throw;
        }
    }

    /// <summary>
    /// Saves the current project to its project file
    /// </summary>
    public async Task SaveProjectAsync()
    {
        if (_currentProject == null)
        {
            throw new InvalidOperationException("No project is currently loaded");
        }

        await SaveProjectAsync(_currentProject);
    }

    /// <summary>
    /// Saves a specific project to its project file
    /// </summary>
    public async Task SaveProjectAsync(PigDataProject project)
    {
        try
        {
            // Update the last modified time
            project.LastModified = DateTime.Now;

            // Update aggregated data before saving
            UpdateProjectAggregatedData(project);

            // Serialize to JSON
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // The output is indented camelCase JSON, which LoadProjectAsync reads back with the
            // matching policy.
            var jsonContent = JsonSerializer.Serialize(project, options);

            // Write to file
            await File.WriteAllTextAsync(project.FilePath, jsonContent);

            _logger.LogInformation("Saved project: {ProjectName} to {ProjectFilePath}", project.Name, project.FilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save project: {ProjectName}", project.Name);
            throw;
        }
    }

    /// <summary>
    /// Closes the current project
    /// </summary>
    public void CloseProject()
    {
        if (_currentProject != null)
        {
            _logger.LogInformation("Closing project: {ProjectName}", _currentProject.Name);
            // Clearing CurrentProject raises PropertyChanged before ProjectUnloaded. Closing when
            // no project is open does nothing.
            CurrentProject = null;
            ProjectUnloaded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Adds PigData files to the current project
    /// </summary>
    public async Task<List<PigDataFile>> AddFilesToProjectAsync(IEnumerable<string> filePaths)
    {
        if (_currentProject == null)
        {
            throw new InvalidOperationException("No project is currently loaded");
        }

        var addedFiles = new List<PigDataFile>();
        var errors = new List<string>();

        // A bad entry never stops the loop. Each problem is collected and reported together after
        // all paths are tried.
        foreach (var filePath in filePaths)
        {
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("File not found: {FilePath}", filePath);
                errors.Add($"File not found: {Path.GetFileName(filePath)}");
                continue;
            }

            if (!filePath.EndsWith(".pigdat", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("File is not a .pigdat file: {FilePath}", filePath);
                errors.Add($"File is not a .pigdat file: {Path.GetFileName(filePath)}");
                continue;
            }

            // Check if file already exists in project
            if (_currentProject.Files.Any(f => string.Equals(f.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
            {
                // The duplicate check compares path strings without regard to case. Paths already
                // added earlier in this same call are caught too, because each file enters the
                // project list right away. Different spellings of one file, such as relative and
                // absolute, are not detected.
                _logger.LogInformation("File already exists in project: {FilePath}", filePath);
                continue;
            }

            try
            {
                _logger.LogInformation("Processing PigData file: {FilePath}", filePath);
                
                // First, parse the file to get actual data
                var fileMetadata = new FileInfo(filePath);
                _logger.LogInformation("File size: {FileSize} bytes", fileMetadata.Length);
                
                // Parse the complete file data - no arbitrary size limits since streaming pipeline handles large files
                _logger.LogInformation("Parsing file: {FilePath}", filePath);
                PigDataFile parsedFile;
                try
                {
                    parsedFile = await _parser.ParseFileAsync(filePath);
                    _logger.LogInformation("File parsing completed for: {FilePath}", filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to parse file: {FilePath}", filePath);
                    errors.Add($"Failed to parse {Path.GetFileName(filePath)}: {ex.Message}");
                    // A parse failure skips only this file; the remaining paths are still
                    // processed.
                    continue; // Skip this file and continue with others
                }
                if (parsedFile.HasErrors)
                {
                    errors.Add($"Failed to parse {Path.GetFileName(filePath)}: {string.Join("; ", parsedFile.Errors)}");
                    continue;
                }
                
                // Clear the data from memory to keep file size minimal in project
                ClearFileDataFromMemory(parsedFile);
                
                // The file is stripped to its totals before it joins the project, so saved
                // projects carry counts and times rather than sample arrays.
                _currentProject.Files.Add(parsedFile);
                addedFiles.Add(parsedFile);
                
                _logger.LogInformation("Added file to project: {FileName}", Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process PigData file: {FilePath}", filePath);
                errors.Add($"Failed to process {Path.GetFileName(filePath)}: {ex.Message}");
            }
        }

        // Update project aggregated data
        if (addedFiles.Count > 0)
        {
            // Totals, the save and the events all run only when at least one file was added.
            // Successful additions are therefore persisted even when some other path failed.
            UpdateProjectAggregatedData(_currentProject);
            await SaveProjectAsync(_currentProject);
            
            // Raise events
            FilesAdded?.Invoke(this, addedFiles);
            ProjectDataChanged?.Invoke(this, _currentProject);
        }

        // Report errors if any
        if (errors.Any())
        {
            var errorMessage = string.Join("\n", errors);
            // The exception is thrown after the save, so when there are any errors the caller gets
            // no list, even though some files may now be in the project.
            throw new InvalidOperationException($"Failed to add files:\n{errorMessage}");
        }

        return addedFiles;
    }

    /// <summary>
    /// Creates PigDataFile metadata from an actual .pigdat file
    /// </summary>
    private async Task<PigDataFile> CreateFileMetadataAsync(string filePath)
    {
        // Create file object with basic metadata only - no parsing until explicitly requested
        var file = new PigDataFile
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            FileSize = new FileInfo(filePath).Length,
            CreatedDate = File.GetCreationTime(filePath),
            LastModified = File.GetLastWriteTime(filePath),
            IsLoaded = false
        };

        // Refresh size and timestamps from the file system
        var fileInfo = new FileInfo(filePath);
        file.FileSize = fileInfo.Length;
        file.CreatedDate = fileInfo.CreationTime;
        file.LastModified = fileInfo.LastWriteTime;

        // Check if header needs to be re-parsed (legacy files might have zero sample rates)
        if (file.Header.HighRate == 0 && file.Header.MediumRate == 0 && file.Header.LowRate == 0)
        {
            try
            {
                _logger.LogWarning("File header has zero sample rates, attempting to re-parse header from: {FilePath}", filePath);
                var headerOnlyFile = await _parser.ParseHeaderOnlyAsync(filePath);
                if (headerOnlyFile != null)
                {
                    file.Header = headerOnlyFile.Header;
                    _logger.LogInformation("Successfully re-parsed header for {FileName}: High={HighRate}, Medium={MediumRate}, Low={LowRate}", 
                        file.FileName, file.Header.HighRate, file.Header.MediumRate, file.Header.LowRate);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-parse header for {FilePath}", filePath);
                // Continue with the zero values - better than crashing
            }
        }

        return file;
    }

    /// <summary>
    /// Clears file data arrays from memory to keep project files lightweight.
    /// Data will be re-loaded from the original .pigdat file when needed.
    /// </summary>
    private void ClearFileDataFromMemory(PigDataFile file)
    {
        // Store essential metadata before clearing (preserve important info)
        var totalDataPoints = file.Data.TotalDataPoints;
        // The totals and times are captured before the arrays are cleared and written back
        // afterwards. UpdateProjectAggregatedData reads these values for any file that is not
        // loaded.
        var totalGaps = file.Data.TotalGaps;
        var startTime = file.Data.StartTime;
        var endTime = file.Data.EndTime;
        var duration = file.Data.Duration;
        
        // Store header information (preserve all header data)
        var originalHeader = file.Header;
        
        // Clear all the sensor data arrays to save memory and file size
        file.Data.AccelX.Clear();
        file.Data.AccelY.Clear();
        file.Data.AccelZ.Clear();
        file.Data.GyroX.Clear();
        file.Data.GyroY.Clear();
        file.Data.GyroZ.Clear();
        file.Data.Temperature.Clear();
        file.Data.Pressure.Clear();
        file.Data.PressureChannel2.Clear();  //Cleanup second pressure.
        file.Data.BatteryVoltage.Clear();
        file.Data.BatteryVoltageHighRate.Clear();
        file.Data.GeometrySensor.Clear();
        file.Data.Gaps.Clear();
        
        // Restore essential metadata that was calculated during parsing
        file.Data.TotalDataPoints = totalDataPoints;
        file.Data.TotalGaps = totalGaps;
        file.Data.StartTime = startTime;
        file.Data.EndTime = endTime;
        file.Data.Duration = duration;
        
        // Restore header information (should be unchanged, but ensure it's preserved)
        file.Header = originalHeader;
        
        // Mark as not loaded so we know to reload data when needed
        file.IsLoaded = false;
        
        // Force garbage collection to actually free the memory
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect(); // Second collection to ensure finalized objects are freed
    }

    /// <summary>
    /// Removes PigData files from the current project
    /// </summary>
    public async Task RemoveFilesFromProjectAsync(IEnumerable<PigDataFile> filesToRemove)
    {
        if (_currentProject == null)
        {
            throw new InvalidOperationException("No project is currently loaded");
        }

        var removedFiles = new List<PigDataFile>();

        foreach (var file in filesToRemove)
        {
            // Entries that are not in the project are ignored. Nothing is saved and no event is
            // raised if none were removed.
            if (_currentProject.Files.Remove(file))
            {
                removedFiles.Add(file);
                _logger.LogInformation("Removed file from project: {FileName}", file.FileName);
            }
        }

        // Update project aggregated data
        if (removedFiles.Count > 0)
        {
            UpdateProjectAggregatedData(_currentProject);
            await SaveProjectAsync(_currentProject);
            
            // Raise events
            FilesRemoved?.Invoke(this, removedFiles);
            ProjectDataChanged?.Invoke(this, _currentProject);
        }
    }

    /// <summary>
    /// Gets a specific file by ID from the current project - supports lazy loading
    /// </summary>
    public async Task<PigDataFile?> GetFileDataAsync(string fileId)
    {
        if (_currentProject == null)
        {
            return null;
        }

        // The match compares exact strings, case-sensitive, against either the full path or the
        // bare file name. If two files share a name, the first one in the list wins.
        var file = _currentProject.Files.FirstOrDefault(f => f.FilePath == fileId || f.FileName == fileId);
        
        if (file == null)
        {
            return null;
        }

        // If file is not loaded, load it on demand
        if (!file.IsLoaded)
        {
            // A lazy load returns the newly parsed instance, which replaces the old entry in the
            // project. It returns null if the reload fails.
            return await ReloadFileAsync(file);
        }

        return file;
    }

    /// <summary>
    /// Reloads a specific file from disk to refresh its data
    /// </summary>
    public async Task<PigDataFile?> ReloadFileAsync(PigDataFile file)
    {
        if (_currentProject == null)
        {
            throw new InvalidOperationException("No project is currently loaded");
        }

        try
        {
            // Re-parse the file
            var updatedFile = await _parser.ParseFileAsync(file.FilePath);
            
            // Replace the file in the project
            var index = _currentProject.Files.FindIndex(f => f.FilePath == file.FilePath);
            if (index >= 0)
            {
                _currentProject.Files[index] = updatedFile;
                UpdateProjectAggregatedData(_currentProject);
                await SaveProjectAsync(_currentProject);
                
                ProjectDataChanged?.Invoke(this, _currentProject);
                
                _logger.LogInformation("Reloaded file: {FileName}", updatedFile.FileName);
                return updatedFile;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so callers only see a null result.
            _logger.LogError(ex, "Failed to reload file: {FilePath}", file.FilePath);
        }

        return null;
    }

    /// <summary>
    /// Gets project statistics
    /// </summary>
    public ProjectStatistics GetProjectStatistics()
    {
        if (_currentProject == null)
        {
            // With no project open, all fields are zero or empty.
            return new ProjectStatistics();
        }

        var stats = new ProjectStatistics
        {
            ProjectName = _currentProject.Name,
            TotalFiles = _currentProject.Files.Count,
            TotalFileSize = _currentProject.Files.Sum(f => f.FileSize),
            TotalDataPoints = _currentProject.TotalDataPoints,
            TotalGaps = _currentProject.TotalGaps,
            EarliestDataTime = _currentProject.EarliestDataTime,
            LatestDataTime = _currentProject.LatestDataTime,
            TotalDuration = _currentProject.TotalDuration ?? TimeSpan.Zero
        };

        // Calculate additional statistics from loaded files only
        foreach (var file in _currentProject.Files.Where(f => f.IsLoaded))
        {
            // Per-sensor counts cover loaded files only. Unloaded files add nothing here, while
            // TotalDataPoints above still includes their stored totals.
            stats.AccelXDataPoints += file.Data.AccelX.Count;
            stats.AccelYDataPoints += file.Data.AccelY.Count;
            stats.AccelZDataPoints += file.Data.AccelZ.Count;
            stats.GyroXDataPoints += file.Data.GyroX.Count;
            stats.GyroYDataPoints += file.Data.GyroY.Count;
            stats.GyroZDataPoints += file.Data.GyroZ.Count;
            stats.TemperatureDataPoints += file.Data.Temperature.Count;
            stats.PressureDataPoints += file.Data.Pressure.Count;
            stats.BatteryVoltageDataPoints += file.Data.BatteryVoltage.Count;
        }

        return stats;
    }

    /// <summary>
    /// Validates that project files still exist and updates metadata
    /// </summary>
    private async Task ValidateProjectFilesAsync(PigDataProject project)
    {
        var missingFiles = new List<PigDataFile>();

        foreach (var file in project.Files)
        {
            // Missing files are removed from the in-memory project only; the change reaches disk
            // with the next save.
            if (!File.Exists(file.FilePath))
            {
                _logger.LogWarning("Project file no longer exists: {FilePath}", file.FilePath);
                missingFiles.Add(file);
                continue;
            }

            // Update file size and last modified time
            var fileInfo = new FileInfo(file.FilePath);
            file.FileSize = fileInfo.Length;
            file.LastModified = fileInfo.LastWriteTime;
        }

        // Remove missing files from project
        foreach (var missingFile in missingFiles)
        {
            // Removal happens after the loop because removing from project.Files while enumerating
            // it would throw.
            project.Files.Remove(missingFile);
        }

        if (missingFiles.Count > 0)
        {
            _logger.LogInformation("Removed {Count} missing files from project", missingFiles.Count);
        }
    }

    /// <summary>
    /// Updates project aggregated data from all loaded files and metadata from unloaded files
    /// </summary>
    private void UpdateProjectAggregatedData(PigDataProject project)
    {
        // An empty project resets every total and time to null or zero.
        if (project.Files.Count == 0)
        {
            project.EarliestDataTime = null;
            project.LatestDataTime = null;
            project.TotalDuration = null;
            project.TotalDataPoints = 0;
            project.TotalGaps = 0;
            return;
        }

        // Calculate aggregated data from loaded files
        var loadedFiles = project.Files.Where(f => f.IsLoaded).ToList();
        
        long totalDataPoints = 0;
        long totalGaps = 0;
        var allStartTimes = new List<DateTime>();
        var allEndTimes = new List<DateTime>();
        
        // Include data from loaded files
        foreach (var file in loadedFiles)
        {
            // The loaded total sums nine channels. Example: 1000 samples on each of six motion
            // axes, plus 100 temperature, 100 pressure and 50 battery samples, gives 6250. Other
            // channels are not counted.
            totalDataPoints += file.Data.AccelX.Count + file.Data.AccelY.Count + file.Data.AccelZ.Count +
                              file.Data.GyroX.Count + file.Data.GyroY.Count + file.Data.GyroZ.Count +
                              file.Data.Temperature.Count + file.Data.Pressure.Count + file.Data.BatteryVoltage.Count;
            totalGaps += file.Data.Gaps.Count;
            allStartTimes.Add(file.Data.StartTime);
            allEndTimes.Add(file.Data.EndTime);
        }
        
        // Include metadata from unloaded files
        var unloadedFiles = project.Files.Where(f => !f.IsLoaded && f.Data.TotalDataPoints > 0);
        // Unloaded files whose stored total is zero are left out entirely, including their times.
        foreach (var file in unloadedFiles)
        {
            totalDataPoints += file.Data.TotalDataPoints;
            totalGaps += file.Data.TotalGaps;
            // Use metadata times if available
            if (file.Data.StartTime != default && file.Data.EndTime != default)
            {
                // Stored times are used only when both the start and the end are set.
                allStartTimes.Add(file.Data.StartTime);
                allEndTimes.Add(file.Data.EndTime);
            }
        }

        project.TotalDataPoints = totalDataPoints;
        project.TotalGaps = totalGaps;

        // Calculate project time span
        if (allStartTimes.Any() && allEndTimes.Any())
        {
            // The span runs from the earliest start to the latest end and includes the gaps
            // between recordings. Example: recordings from 08:00 to 09:00 and from 10:00 to 10:30
            // give 2:30.
            project.EarliestDataTime = allStartTimes.Min();
            project.LatestDataTime = allEndTimes.Max();
            project.TotalDuration = project.LatestDataTime - project.EarliestDataTime;
        }
        else
        {
            project.EarliestDataTime = null;
            project.LatestDataTime = null;
            project.TotalDuration = null;
        }
    }
}

/// <summary>
/// Project statistics summary
/// </summary>
public class ProjectStatistics
{
    public string ProjectName { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public long TotalFileSize { get; set; }
    public long TotalDataPoints { get; set; }
    public long TotalGaps { get; set; }
    public DateTime? EarliestDataTime { get; set; }
    public DateTime? LatestDataTime { get; set; }
    public TimeSpan TotalDuration { get; set; }
    
    // Per-sensor data point counts
    public long AccelXDataPoints { get; set; }
    public long AccelYDataPoints { get; set; }
    public long AccelZDataPoints { get; set; }
    public long GyroXDataPoints { get; set; }
    public long GyroYDataPoints { get; set; }
    public long GyroZDataPoints { get; set; }
    public long TemperatureDataPoints { get; set; }
    public long PressureDataPoints { get; set; }
    public long BatteryVoltageDataPoints { get; set; }

    public string FormattedFileSize => FormatFileSize(TotalFileSize);
    /// <summary>
    /// Hours are not wrapped into days. Example: 26 h 5 min 3 s shows as "26:05:03".
    /// </summary>
    public string FormattedDuration => $"{(int)TotalDuration.TotalHours}:{TotalDuration.Minutes:00}:{TotalDuration.Seconds:00}";

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        // The value is divided by 1024 until it falls below 1024 or reaches TB. Example: 1536
        // bytes gives "1.50 KB"; the separators in N2 follow the current culture.
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:N2} {sizes[order]}";
    }
}
