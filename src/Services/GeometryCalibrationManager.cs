/*
 * Loads, saves, lists, looks up and checks geometry calibrations stored as JSON files, all through
 * static methods. Each successful load or save records the calibration in a process-wide
 * dictionary keyed by file path and guarded by one lock. The listing reads that dictionary to pick
 * display names, and ClearCache empties it. Device lookup lists the global folder, loads each file
 * and tries an exact device type match, then a substring match, then the default linear file. That
 * fallback finds a file only once it exists in the folder, for example after
 * CreateDefaultCalibrations has run.
 */
using PigViewAnalytics.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Holds no instance state, so its cache and lock are shared by every caller in the process.
    /// </summary>
    public class GeometryCalibrationManager
    {
        /// <summary>
        /// Per-user folder under the application-data directory; the listing creates it if absent,
        /// and the lookup fallback file is read from here.
        /// </summary>
        private static readonly string GlobalCalibrationsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PigViewAnalytics",
            "GeometryCalibrations");

        /// <summary>
        /// Maps a file path to the last calibration loaded from or saved to it. Only the listing
        /// reads it, for display names; loads always re-read the disk and then overwrite the entry.
        /// A path spelled differently, such as relative instead of full, is a separate key that the
        /// listing will not find.
        /// </summary>
        private static readonly Dictionary<string, GeometryCalibration> _loadedCalibrations = new();
        /// <summary>
        /// Guards every read and write of the dictionary, because Dictionary is not thread-safe and
        /// async callers may resume on different threads.
        /// </summary>
        private static readonly object _lockObject = new();

        /// <summary>
        /// Detect if a geometry sensor is present based on analog high rate bitmap
        /// </summary>
        public static bool DetectGeometrySensor(uint analogHighRateBitmap)
        {
            // Check bit 0x0100 for geometry sensor H1
            bool hasGeometrySensor = (analogHighRateBitmap & 0x0100) != 0;

            // Check bit 0x0040 for integrated device type
            bool hasIntegratedDevice = (analogHighRateBitmap & 0x0040) != 0;

            // Geometry sensor only if 0x0100 is set but 0x0040 is NOT
            return hasGeometrySensor && !hasIntegratedDevice;
        }

        /// <summary>
        /// Load geometry calibration from JSON file
        /// </summary>
        public static async Task<GeometryCalibration?> LoadCalibrationFromFileAsync(string filePath)
        {
            // Any failure, including an unreadable file or malformed JSON, yields null instead of
            // an exception, so a null result covers missing, unreadable and malformed files alike.
            try
            {
                if (!File.Exists(filePath))
                    return null;

                string jsonContent = await File.ReadAllTextAsync(filePath);

                // Lenient reading: property names match regardless of case, and trailing commas
                // and comments are accepted, so hand-edited files still parse.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };

                // Deserialize returns null for a file containing the JSON literal null; that
                // result is returned but not cached.
                var calibration = JsonSerializer.Deserialize<GeometryCalibration>(jsonContent, options);

                if (calibration != null)
                {
                    lock (_lockObject)
                    {
                        // Overwrites any earlier entry for the same path, so the cache holds the
                        // newest load.
                        _loadedCalibrations[filePath] = calibration;
                    }
                }

                return calibration;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Save geometry calibration to JSON file
        /// </summary>
        public static async Task<bool> SaveCalibrationToFileAsync(GeometryCalibration calibration, string filePath)
        {
            try
            {
                // For a bare file name such as "cal.json" this is empty, so no folder is created
                // and the file is written relative to the current directory.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // Writes indented output with snake_case names, e.g. a property DeviceType is
                // written as device_type.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                };

                string jsonContent = JsonSerializer.Serialize(calibration, options);
                await File.WriteAllTextAsync(filePath, jsonContent);

                // Reached only after the write succeeds; a failed write returns false and leaves
                // any previous cache entry in place.
                lock (_lockObject)
                {
                    _loadedCalibrations[filePath] = calibration;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get available global calibrations
        /// </summary>
        public static Dictionary<string, string> GetAvailableGlobalCalibrations()
        {
            // Maps display name to full file path; stays empty if the folder cannot be created or
            // read.
            var calibrations = new Dictionary<string, string>();

            try
            {
                // Creating the folder first means GetFiles below does not throw on a first call.
                if (!Directory.Exists(GlobalCalibrationsPath))
                    Directory.CreateDirectory(GlobalCalibrationsPath);

                // Only top-level *.json files are listed; subfolders are not searched.
                var jsonFiles = Directory.GetFiles(GlobalCalibrationsPath, "*.json");
                foreach (var file in jsonFiles)
                {
                    try
                    {
                        // First check if we have it loaded already
                        GeometryCalibration? cal = null;
                        lock (_lockObject)
                        {
                            _loadedCalibrations.TryGetValue(file, out cal);
                        }

                        // If loaded, prefer its description as display name
                        if (cal != null)
                        {
                            // A cached calibration with a blank description falls back to the file
                            // name without extension, e.g. default_linear.json shows as
                            // default_linear.
                            string displayName = string.IsNullOrEmpty(cal.Description)
                                ? Path.GetFileNameWithoutExtension(file)
                                : cal.Description;
                            // Display names are keys, so if two files share a description the one
                            // listed later replaces the earlier; GetFiles does not guarantee an
                            // order.
                            calibrations[displayName] = file;
                        }
                        else
                        {
                            // Not loaded: use the file name as display name
                            string fileName = Path.GetFileNameWithoutExtension(file);
                            // A file not yet loaded in this process shows its file name, so its
                            // display name can change once it has been loaded.
                            calibrations[fileName] = file;
                        }
                    }
                    catch
                    {
                        // Skip files that can't be processed
                    }
                }
            }
            catch (Exception)
            {
            }

            return calibrations;
        }

        /// <summary>
        /// Create default calibration files
        /// </summary>
        public static void CreateDefaultCalibrations()
        {
            // Every failure is swallowed, so callers get no sign of whether the files were
            // written.
            try
            {
                // Has no effect when the folder already exists.
                Directory.CreateDirectory(GlobalCalibrationsPath);

                // Default linear calibration
                var defaultLinear = new GeometryCalibration
                {
                    DeviceType = "Generic",
                    Description = "Default Linear Calibration",
                    Version = "1.0",
                    Units = "inches",
                    Calibration = new CalibrationConfig
                    {
                        Type = "linear",
                        Coefficients = [0.0, 0.01],
                        Degree = 1,
                        ValidRange = new CalibrationRange
                        {
                            MinInput = 0,
                            MaxInput = 4095,
                            MinOutput = 0,
                            MaxOutput = 40.95
                        }
                    },
                    Metadata = new CalibrationMetadata
                    {
                        CreatedBy = "PigView Analytics",
                        Date = DateTime.Now.ToString("yyyy-MM-dd"),
                        Notes = "Default linear calibration for basic geometry measurements"
                    }
                };

                string defaultPath = Path.Combine(GlobalCalibrationsPath, "default_linear.json");
                // An existing file is never overwritten, so edits to the defaults survive repeated
                // calls.
                if (!File.Exists(defaultPath))
                {
                    // Each file gets its own try so a failure writing one still lets the other be
                    // attempted.
                    try
                    {
                        var options = new JsonSerializerOptions
                        {
                            WriteIndented = true,
                            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                        };
                        string json = JsonSerializer.Serialize(defaultLinear, options);
                        // Written synchronously and not added to the cache, so the listing shows
                        // these by file name until they are loaded.
                        File.WriteAllText(defaultPath, json);
                    }
                    catch { }
                }

                // Example polynomial calibration
                var examplePolynomial = new GeometryCalibration
                {
                    DeviceType = "Advanced",
                    Description = "Example Polynomial Calibration",
                    Version = "1.0",
                    Units = "inches",
                    Calibration = new CalibrationConfig
                    {
                        Type = "polynomial",
                        Coefficients = [2.0, 0.008, -0.000002, 0.0000000005],
                        Degree = 3,
                        ValidRange = new CalibrationRange
                        {
                            MinInput = 0,
                            MaxInput = 4095,
                            MinOutput = 2.0,
                            MaxOutput = 48.0
                        }
                    },
                    Metadata = new CalibrationMetadata
                    {
                        CreatedBy = "PigView Analytics",
                        Date = DateTime.Now.ToString("yyyy-MM-dd"),
                        Notes = "Example cubic polynomial calibration for high-precision measurements"
                    }
                };

                string examplePath = Path.Combine(GlobalCalibrationsPath, "example_polynomial.json");
                if (!File.Exists(examplePath))
                {
                    try
                    {
                        var options = new JsonSerializerOptions
                        {
                            WriteIndented = true,
                            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                        };
                        string json = JsonSerializer.Serialize(examplePolynomial, options);
                        File.WriteAllText(examplePath, json);
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get calibration by device type
        /// </summary>
        public static async Task<GeometryCalibration?> GetCalibrationByDeviceTypeAsync(string deviceType)
        {
            // First try global calibrations
            var globalCalibrations = GetAvailableGlobalCalibrations();
            // The display-name keys are unused here; each path is re-read from disk, and a file
            // whose load fails gives null and is skipped.
            foreach (var (description, filePath) in globalCalibrations)
            {
                var cal = await LoadCalibrationFromFileAsync(filePath);
                // "== true" turns a null from the ?. chain into false; the comparison ignores
                // case, so a request for "generic" matches "Generic".
                if (cal?.DeviceType.Equals(deviceType, StringComparison.OrdinalIgnoreCase) == true)
                    return cal;
            }

            // Try partial matching
            foreach (var (description, filePath) in globalCalibrations)
            {
                // Runs only when no exact match was found, reading every file a second time.
                var cal = await LoadCalibrationFromFileAsync(filePath);
                // Substring test: a stored type "Advanced-X" matches a request for "advanced". The
                // first match in listing order wins, and an empty deviceType matches the first
                // file that loads.
                if (cal?.DeviceType.Contains(deviceType, StringComparison.OrdinalIgnoreCase) == true)
                    return cal;
            }

            // Return default
            return await LoadCalibrationFromFileAsync(Path.Combine(GlobalCalibrationsPath, "default_linear.json"));
        }

        /// <summary>
        /// Validate calibration file
        /// </summary>
        public static async Task<(bool IsValid, string? ErrorMessage)> ValidateCalibrationFileAsync(string filePath)
        {
            try
            {
                // Going through the shared loader also caches the calibration, so a file that was
                // only validated then shows its description in the listing.
                var calibration = await LoadCalibrationFromFileAsync(filePath);
                if (calibration == null)
                    return (false, "Failed to load calibration file");

                // Checks run in this order and return the first problem found.
                if (calibration.Calibration.Coefficients.Length == 0)
                    return (false, "No calibration coefficients defined");

                // Equal bounds count as invalid, so a range from 0 to 0 is rejected.
                if (calibration.Calibration.ValidRange.MaxInput <= calibration.Calibration.ValidRange.MinInput)
                    return (false, "Invalid input range");

                if (calibration.Calibration.ValidRange.MaxOutput <= calibration.Calibration.ValidRange.MinOutput)
                    return (false, "Invalid output range");

                // Test calibration
                double[] testInputs = [
                    calibration.Calibration.ValidRange.MinInput,
                    (calibration.Calibration.ValidRange.MinInput + calibration.Calibration.ValidRange.MaxInput) / 2,
                    calibration.Calibration.ValidRange.MaxInput
                ];

                // Probes the range minimum, midpoint and maximum; only infinite or NaN outputs
                // fail, and outputs outside MinOutput to MaxOutput are not checked.
                foreach (var input in testInputs)
                {
                    double output = calibration.ApplyCalibration(input);
                    if (double.IsInfinity(output) || double.IsNaN(output))
                        return (false, $"Calibration produces invalid result for input {input}");
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                // Any exception thrown during the checks, such as from ApplyCalibration, is
                // reported as a message instead of propagating.
                return (false, "Validation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Get global calibrations path for UI
        /// </summary>
        public static string GetGlobalCalibrationsPath()
        {
            return GlobalCalibrationsPath;
        }

        /// <summary>
        /// Clear calibration cache
        /// </summary>
        public static void ClearCache()
        {
            lock (_lockObject)
            {
                // Only the listing's display names are affected; calibration objects already
                // returned to callers remain usable.
                _loadedCalibrations.Clear();
            }
        }

        /// <summary>
        /// Convert calibration from one unit system to another
        /// </summary>
        public static GeometryCalibration ConvertCalibrationUnits(GeometryCalibration sourceCalibration,
                                                                 GeometryUnits targetUnits)
        {
            // Matching units return the source object itself, not a copy, so editing the result
            // also edits the source.
            if (sourceCalibration.UnitsEnum == targetUnits)
                return sourceCalibration;

            // The coefficient array set here is filled at the end of the method from the source
            // coefficients, scaled to the target units.
            var convertedCal = new GeometryCalibration
            {
                DeviceType = sourceCalibration.DeviceType,
                Description = sourceCalibration.Description +
                             $" (converted to {GeometryCalibration.GetUnitDisplayName(targetUnits)})",
                Version = sourceCalibration.Version,
                UnitsEnum = targetUnits,
                Calibration = new CalibrationConfig
                {
                    Type = sourceCalibration.Calibration.Type,
                    Degree = sourceCalibration.Calibration.Degree,
                    Coefficients = new double[sourceCalibration.Calibration.Coefficients.Length],
                    ValidRange = new CalibrationRange
                    {
                        MinInput = sourceCalibration.Calibration.ValidRange.MinInput,
                        MaxInput = sourceCalibration.Calibration.ValidRange.MaxInput,
                        MinOutput = GeometryCalibration.ConvertUnits(sourceCalibration.Calibration.ValidRange.MinOutput,
                                                                    sourceCalibration.UnitsEnum, targetUnits),
                        MaxOutput = GeometryCalibration.ConvertUnits(sourceCalibration.Calibration.ValidRange.MaxOutput,
                                                                    sourceCalibration.UnitsEnum, targetUnits)
                    }
                },
                Metadata = new CalibrationMetadata
                {
                    CreatedBy = sourceCalibration.Metadata.CreatedBy,
                    Date = DateTime.Now.ToString("yyyy-MM-dd"),
                    Notes = $"Converted from {GeometryCalibration.GetUnitDisplayName(sourceCalibration.UnitsEnum)} " +
                           $"to {GeometryCalibration.GetUnitDisplayName(targetUnits)}",
                    DeviceSerial = sourceCalibration.Metadata.DeviceSerial,
                    PipelineType = sourceCalibration.Metadata.PipelineType
                }
            };

            // Unit conversion scales output linearly, so each coefficient scales by the same factor
            for (int i = 0; i < convertedCal.Calibration.Coefficients.Length; i++)
                convertedCal.Calibration.Coefficients[i] = GeometryCalibration.ConvertUnits(
                    sourceCalibration.Calibration.Coefficients[i], sourceCalibration.UnitsEnum, targetUnits);

            // The new calibration is neither saved nor cached; it persists only if a caller saves
            // it.
            return convertedCal;
        }
    }
}
