using System;
using System.Collections.Generic;
using System.Linq;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Binary project file - stores metadata, not raw data
    /// Much smaller file size, faster save/load times
    /// </summary>
    public class BinaryProject
    {
        // === Project Metadata ===
        public string Name { get; set; } = "";
        public string ProjectDirectory { get; set; } = "";
        public string DataDirectory { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public DateTime LastModified { get; set; }
        public string Description { get; set; } = "";
        public string Version { get; set; } = "3.0"; // Updated to indicate binary format

        // === Source Files (paths only) ===
        public List<string> SourceFiles { get; set; } = new List<string>();

        // === Processed Metadata (not raw data) ===
        /// <summary>
        /// Stores metadata about processed files, but NOT the actual data
        /// Data is regenerated from source files on-demand
        /// </summary>
        public Dictionary<string, ProcessedFileMetadata> ProcessedMetadata { get; set; } = new Dictionary<string, ProcessedFileMetadata>();

        // === UI Settings ===
        public Dictionary<SensorType, UnitConfiguration> UnitConfigurations { get; set; } = new Dictionary<SensorType, UnitConfiguration>();

        // === Time Correction Settings ===
        /// <summary>
        /// Time offset to apply to all sensor data and event markers in the project.
        /// Positive value shifts forward, negative value shifts backward.
        /// </summary>
        public long TimeCorrectionOffsetTicks { get; set; } = 0;

        /// <summary>
        /// Time offset as TimeSpan (not serialized, calculated from ticks)
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public TimeSpan TimeCorrectionOffset
        {
            // Ticks are the stored form, so the TimeSpan view round-trips exactly; one tick is 100
            // ns, so an offset of -2 s is stored as -20,000,000.
            get => TimeSpan.FromTicks(TimeCorrectionOffsetTicks);
            set => TimeCorrectionOffsetTicks = value.Ticks;
        }

        /// <summary>
        /// Whether time correction has been applied
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasTimeCorrection => TimeCorrectionOffsetTicks != 0;

        /// <summary>
        /// Convert from new lightweight format to old heavy format
        /// </summary>
        public PigViewAnalytics.Core.Models.PigDataProject ToLegacyProject()
        {
            // Builds the legacy project from paths and stored metadata only; no sensor samples are
            // read, so each file's data holds summary figures, not raw points.
            var project = new PigViewAnalytics.Core.Models.PigDataProject
            {
                Name = Name,
                ProjectDirectory = ProjectDirectory,
                FilePath = FilePath,
                CreatedDate = CreatedDate,
                LastModified = LastModified,
                Description = Description,
                Version = Version,
                Files = SourceFiles.Select(path =>
                {
                    // A source that no longer exists on disk still yields an entry, with size 0
                    // and both timestamps at DateTime.MinValue, rather than being dropped.
                    var pigFile = new PigViewAnalytics.Core.Models.PigDataFile
                    {
                        FilePath = path,
                        FileName = System.IO.Path.GetFileName(path),
                        FileSize = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0,
                        CreatedDate = System.IO.File.Exists(path) ? System.IO.File.GetCreationTime(path) : DateTime.MinValue,
                        LastModified = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTime(path) : DateTime.MinValue,
                        IsCached = true, // This is the legacy format
                        IsLoaded = false // Not actually loaded
                    };

                    // Populate metadata from ProcessedMetadata if available
                    if (ProcessedMetadata.TryGetValue(path, out var metadata))
                    {
                        // Paths without stored metadata keep whatever header and data the
                        // PigDataFile constructor gives them.
                        pigFile.Header = metadata.Header;
                        // TotalGaps is not kept in ProcessedFileMetadata, so it is always 0 here
                        // and the project total of gaps comes out as 0 too.
                        pigFile.Data = new PigViewAnalytics.Core.Models.ProcessedSensorData
                        {
                            TotalDataPoints = metadata.TotalSamples,
                            Duration = metadata.Duration,
                            StartTime = metadata.StartTime,
                            EndTime = metadata.EndTime,
                            TotalGaps = 0
                        };
                    }

                    return pigFile;
                }).ToList()
            };

            // Update aggregated data
            UpdateProjectAggregatedData(project);

            // The project totals below are computed from the summaries just copied in, so they
            // only count files that had metadata.
            return project;
        }

        /// <summary>
        /// Create from old heavy format (for migration)
        /// </summary>
        public static BinaryProject FromLegacyProject(PigViewAnalytics.Core.Models.PigDataProject legacy)
        {
            // Every legacy file path is kept as a source, even when no metadata is extracted for
            // it below.
            var project = new BinaryProject
            {
                Name = legacy.Name,
                ProjectDirectory = legacy.ProjectDirectory,
                FilePath = legacy.FilePath,
                CreatedDate = legacy.CreatedDate,
                LastModified = legacy.LastModified,
                Description = legacy.Description,
                Version = legacy.Version,
                SourceFiles = legacy.Files.Select(f => f.FilePath).ToList()
            };

            // Extract metadata from legacy files
            foreach (var file in legacy.Files)
            {
                // Files with no data points get no metadata entry, so ToLegacyProject later gives
                // them default header and data.
                if (file.Data.TotalDataPoints > 0)
                {
                    // Keyed by full path, so a path listed twice keeps only the last entry; the
                    // cast narrows the count, and TotalSamples is long, so values above
                    // int.MaxValue wrap.
                    project.ProcessedMetadata[file.FilePath] = new ProcessedFileMetadata
                    {
                        Header = file.Header,
                        TotalSamples = (int)file.Data.TotalDataPoints,
                        Duration = file.Data.Duration,
                        StartTime = file.Data.StartTime,
                        EndTime = file.Data.EndTime,
                        ProcessingTimeSeconds = 0, // Unknown in legacy
                        SensorCount = CountSensorsInHeader(file.Header)
                    };
                }
            }

            return project;
        }

        /// <summary>
        /// Totals skip files with no data points, and time bounds skip files whose start or end is
        /// still DateTime.MinValue.
        /// </summary>
        private static void UpdateProjectAggregatedData(PigViewAnalytics.Core.Models.PigDataProject project)
        {
            // An empty project gets null times and zero totals rather than spans built from unset
            // dates.
            if (project.Files.Count == 0)
            {
                project.EarliestDataTime = null;
                project.LatestDataTime = null;
                project.TotalDuration = null;
                project.TotalDataPoints = 0;
                project.TotalGaps = 0;
                return;
            }

            long totalDataPoints = 0;
            long totalGaps = 0;
            var allStartTimes = new List<DateTime>();
            var allEndTimes = new List<DateTime>();

            foreach (var file in project.Files.Where(f => f.Data.TotalDataPoints > 0))
            {
                totalDataPoints += file.Data.TotalDataPoints;
                totalGaps += file.Data.TotalGaps;

                if (file.Data.StartTime != DateTime.MinValue && file.Data.EndTime != DateTime.MinValue)
                {
                    allStartTimes.Add(file.Data.StartTime);
                    allEndTimes.Add(file.Data.EndTime);
                }
            }

            project.TotalDataPoints = totalDataPoints;
            project.TotalGaps = totalGaps;

            // Earliest start and latest end come from separate files, so the duration can include
            // the gaps between recordings; e.g. files 08:00–09:00 and 10:00–11:00 give 3 hours.
            if (allStartTimes.Any() && allEndTimes.Any())
            {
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

        private static int CountSensorsInHeader(PigDataFileHeader header)
        {
            int count = 0;
            // Each triaxial sensor counts as three channels; with both high-rate bits 0x01 and
            // 0x02 and medium bit 0x01 set, the count is 3 + 3 + 1 = 7.
            if ((header.AnalogHighRateBitmap & 0x01) != 0) count += 3; // 3D low-g
            if ((header.AnalogHighRateBitmap & 0x02) != 0) count += 3; // 3D high-g
            if ((header.AnalogMediumRateBitmap & 0x01) != 0) count += 1; // Medium 1
            if ((header.AnalogMediumRateBitmap & 0x02) != 0) count += 1; // Medium 2
            if ((header.AnalogHighRateBitmap & 0x04) != 0) count += 1; // Geometry
            return count;
        }
    }

    /// <summary>
    /// Metadata about a processed file, without storing the actual data.
    /// Used for quick project loading and reference information.
    /// </summary>
    public class ProcessedFileMetadata
    {
        public PigDataFileHeader Header { get; set; } = new PigDataFileHeader();
        public long TotalSamples { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double ProcessingTimeSeconds { get; set; }
        public int SensorCount { get; set; }
    }
}
