/*
 * Reads and writes analysis settings as camel-cased JSON in three places: a per-project file in
 * the project directory, and a global last-used file and a presets folder, both under the local
 * application data folder. LoadForProject prefers the project file and falls back to Load, which
 * falls back to new defaults, so callers always get a settings object plus a label saying where it
 * came from. SaveForProject writes the project copy and then the global copy. The preset list puts
 * the four built-ins from AnalysisWizardPresets first, then user files from the presets folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PigViewAnalytics.Core.Settings;

/// <summary>
/// Persistence helper for analysis configuration settings.
/// </summary>
public static class AnalysisConfigPersistence
{
    private const string SettingsFileName = "AnalysisConfig.json";
    private const string ProjectSettingsFileName = "analysis_config.json";
    private const string PresetsFolderName = "ConfigPresets";
    private const string AppFolderName = "PigViewAnalytics";

    /// <summary>
    /// Shared by every read and write here: names are written camelCase but matched
    /// case-insensitively on read, so files with PascalCase property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The project file wins only if the directory is non-empty and the file exists, parses and is
    /// not the JSON literal null. A read or parse error is logged and treated like a missing file,
    /// so the global settings are used.
    /// </summary>
    public static (AnalysisConfigSettings Settings, string Source) LoadForProject(string? projectDirectory)
    {
        if (!string.IsNullOrEmpty(projectDirectory))
        {
            var projectSettingsPath = GetProjectSettingsPath(projectDirectory);
            if (File.Exists(projectSettingsPath))
            {
                try
                {
                    var json = File.ReadAllText(projectSettingsPath);
                    var settings = JsonSerializer.Deserialize<AnalysisConfigSettings>(json, JsonOptions);
                    if (settings != null)
                    {
                        Console.WriteLine($"[CONFIG] Loaded project config from {projectSettingsPath}");
                        return (settings, "Project settings");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CONFIG] Error loading project config: {ex.Message}");
                }
            }
        }

        return (Load(), "Last used settings");
    }

    /// <summary>
    /// Does not throw to the caller: a missing file, a null result or any exception each yield a
    /// fresh default instance. Resolving the path also creates the application folder.
    /// </summary>
    public static AnalysisConfigSettings Load()
    {
        try
        {
            var filePath = GetGlobalSettingsFilePath();
            if (!File.Exists(filePath))
            {
                Console.WriteLine("[CONFIG] No saved settings found, using defaults");
                return new AnalysisConfigSettings();
            }

            var json = File.ReadAllText(filePath);
            var settings = JsonSerializer.Deserialize<AnalysisConfigSettings>(json, JsonOptions);

            if (settings == null)
            {
                Console.WriteLine("[CONFIG] Failed to deserialize settings, using defaults");
                return new AnalysisConfigSettings();
            }

            Console.WriteLine($"[CONFIG] Loaded settings from {filePath} (last modified: {settings.LastModified:yyyy-MM-dd HH:mm:ss})");
            return settings;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] Error loading settings: {ex.Message}, using defaults");
            return new AnalysisConfigSettings();
        }
    }

    /// <summary>
    /// Writes the project file when a directory is given, then always writes the global file as
    /// well. A failed project write is logged but does not stop the global write; the result is
    /// true only if every attempted write succeeded.
    /// </summary>
    public static bool SaveForProject(AnalysisConfigSettings settings, string? projectDirectory)
    {
        settings.LastModified = DateTime.UtcNow;
        var success = true;

        if (!string.IsNullOrEmpty(projectDirectory))
        {
            try
            {
                var projectSettingsPath = GetProjectSettingsPath(projectDirectory);
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(projectSettingsPath, json);
                Console.WriteLine($"[CONFIG] Saved project config to {projectSettingsPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CONFIG] Error saving project config: {ex.Message}");
                success = false;
            }
        }

        if (!Save(settings))
        {
            success = false;
        }

        return success;
    }

    /// <summary>
    /// Stamps LastModified on the caller's object before writing, so the instance in memory matches
    /// the file; on any error it logs and returns false.
    /// </summary>
    public static bool Save(AnalysisConfigSettings settings)
    {
        try
        {
            settings.LastModified = DateTime.UtcNow;
            var filePath = GetGlobalSettingsFilePath();
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(filePath, json);
            Console.WriteLine($"[CONFIG] Saved settings to {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] Error saving settings: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sets PresetName and LastModified on the passed object itself before serializing. The file
    /// name comes from SanitizeFileName, so a name that sanitizes to an existing file overwrites
    /// it, e.g. "a/b" and "a_b" both become a_b.json.
    /// </summary>
    public static bool SavePreset(AnalysisConfigSettings settings, string presetName)
    {
        try
        {
            settings.PresetName = presetName;
            settings.LastModified = DateTime.UtcNow;

            var presetsDir = GetPresetsDirectory();
            var fileName = SanitizeFileName(presetName);
            var filePath = Path.Combine(presetsDir, $"{fileName}.json");

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(filePath, json);
            Console.WriteLine($"[CONFIG] Saved preset '{presetName}' to {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] Error saving preset: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or unparseable, and also when the JSON is
    /// the literal null.
    /// </summary>
    public static AnalysisConfigSettings? LoadPreset(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var json = File.ReadAllText(filePath);
            var settings = JsonSerializer.Deserialize<AnalysisConfigSettings>(json, JsonOptions);
            Console.WriteLine($"[CONFIG] Loaded preset from {filePath}");
            return settings;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] Error loading preset: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true only when an existing file was deleted; a missing file returns false without
    /// logging.
    /// </summary>
    public static bool DeletePreset(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                Console.WriteLine($"[CONFIG] Deleted preset: {filePath}");
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] Error deleting preset: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// User presets are read from each .json file in path-sorted order. Built-ins carry no FilePath
    /// and are fetched by name through LoadBuiltInPreset, while user presets carry the path that
    /// LoadPreset and DeletePreset take. A file that fails to read or parse is logged and skipped
    /// rather than failing the whole list.
    /// </summary>
    public static List<PresetInfo> GetAvailablePresets()
    {
        var presets = new List<PresetInfo>();
        var builtInPresets = GetBuiltInPresets();
        foreach (var preset in builtInPresets)
        {
            presets.Add(new PresetInfo
            {
                Name = preset.PresetName ?? "Unknown",
                Description = preset.Description,
                IsBuiltIn = true,
                LastModified = preset.LastModified
            });
        }

        var presetsDir = GetPresetsDirectory();
        if (Directory.Exists(presetsDir))
        {
            var files = Directory.GetFiles(presetsDir, "*.json").OrderBy(f => f);
            foreach (var file in files)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var settings = JsonSerializer.Deserialize<AnalysisConfigSettings>(json, JsonOptions);
                    if (settings != null)
                    {
                        presets.Add(new PresetInfo
                        {
                            Name = settings.PresetName ?? Path.GetFileNameWithoutExtension(file),
                            Description = settings.Description,
                            FilePath = file,
                            IsBuiltIn = false,
                            LastModified = settings.LastModified
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CONFIG] Error reading preset {file}: {ex.Message}");
                }
            }
        }

        return presets;
    }

    /// <summary>
    /// Matches PresetName by exact, case-sensitive equality and returns null when no built-in
    /// matches; each call yields a new instance.
    /// </summary>
    public static AnalysisConfigSettings? LoadBuiltInPreset(string name)
    {
        return GetBuiltInPresets().FirstOrDefault(p => p.PresetName == name);
    }

    /// <summary>
    /// Passes no speed, diameter or joint length, so GetPresetFor skips its speed adjustments and
    /// returns base values; LastModified is the time of this call.
    /// </summary>
    public static List<AnalysisConfigSettings> GetBuiltInPresets()
    {
        return new List<AnalysisConfigSettings>
        {
            AnalysisWizardPresets.GetPresetFor(PipelineMedium.Gas, DeviceMountingType.SecurelyMounted),
            AnalysisWizardPresets.GetPresetFor(PipelineMedium.Gas, DeviceMountingType.Loose),
            AnalysisWizardPresets.GetPresetFor(PipelineMedium.Liquid, DeviceMountingType.SecurelyMounted),
            AnalysisWizardPresets.GetPresetFor(PipelineMedium.Liquid, DeviceMountingType.Loose),
        };
    }

    public static string GetSettingsFilePath()
    {
        return GetGlobalSettingsFilePath();
    }

    private static string GetGlobalSettingsFilePath()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appFolder = Path.Combine(appDataPath, AppFolderName);

        if (!Directory.Exists(appFolder))
        {
            Directory.CreateDirectory(appFolder);
        }

        return Path.Combine(appFolder, SettingsFileName);
    }
    private static string GetProjectSettingsPath(string projectDirectory)
    {
        return Path.Combine(projectDirectory, ProjectSettingsFileName);
    }

    private static string GetPresetsDirectory()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var presetsDir = Path.Combine(appDataPath, AppFolderName, PresetsFolderName);

        if (!Directory.Exists(presetsDir))
        {
            Directory.CreateDirectory(presetsDir);
        }

        return presetsDir;
    }

    /// <summary>
    /// Splitting on every invalid character and joining with underscores replaces each one with a
    /// single underscore, so "x//y" becomes "x__y".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", name.Split(invalid));
    }
}

/// <summary>
/// Information about a saved preset.
/// </summary>
public class PresetInfo
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Null for built-in presets, which exist only in memory; the full file path for user presets.
    /// </summary>
    public string? FilePath { get; set; }
    public bool IsBuiltIn { get; set; }
    public DateTime LastModified { get; set; }
}
