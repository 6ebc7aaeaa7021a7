/*
 * Holds the operator's wizard answers for one project and stores them as analysis_wizard.json in
 * the project directory, with enums written as their names. Among these answers are the medium,
 * the mounting, and the expected joint length, speed and diameter. The instance methods turn the
 * answers into a preset key and fixed text describing medium and mounting for AI prompts. The
 * static pair loads and saves the file, logging errors instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Settings;

public enum PipelineMedium
{
    Gas = 0,
    Liquid = 1
}

/// <summary>
/// Unknown has no preset of its own: GetPresetFor substitutes SecurelyMounted defaults and notes
/// this in the preset description.
/// </summary>
public enum DeviceMountingType
{
    SecurelyMounted = 0,
    Loose = 1,
    Unknown = 2
}

public class AnalysisWizardSettings
{
    private const string FileName = "analysis_wizard.json";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PipelineMedium Medium { get; set; } = PipelineMedium.Gas;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceMountingType Mounting { get; set; } = DeviceMountingType.SecurelyMounted;
    public double? ExpectedJointLengthFeet { get; set; }
    public double? PipelineLengthMiles { get; set; }
    /// <summary>
    /// Nullable so an unanswered field stays distinct from zero; GetPresetFor treats null speed,
    /// diameter and joint length as absent and keeps its reference values.
    /// </summary>
    public double? ExpectedSpeedMph { get; set; }
    public double? PipelineDiameterInches { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Analysis.GaugePlateStatus GaugePlateStatus { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Joins the enum names, e.g. Liquid and Loose give "Liquid_Loose".
    /// </summary>
    public string GetPresetKey()
    {
        return $"{Medium}_{Mounting}";
    }

    /// <summary>
    /// Returns an empty string for any value outside the three named members, such as an
    /// out-of-range number read from the file.
    /// </summary>
    public string GetMountingContextForAI()
    {
        return Mounting switch
        {
            DeviceMountingType.SecurelyMounted =>
                "The inspection device was securely mounted to the pig using the supplied bracket and plate. Vibration and shock data should accurately reflect pipeline conditions.",

            DeviceMountingType.Loose =>
                "IMPORTANT CONTEXT: The inspection device was reported as loosely mounted (packed with rags/informal materials). Elevated vibration baselines and frequent shock events may be caused by the device shifting inside the pig, NOT by pipeline condition issues. Account for this when interpreting vibration and shock data.",

            DeviceMountingType.Unknown =>
                "NOTE: The mounting method of the inspection device is unknown. Some vibration and shock events may be caused by device movement rather than pipeline features. Exercise caution when attributing vibration or shock patterns to pipeline condition.",

            _ => string.Empty
        };
    }

    public string GetMediumContextForAI()
    {
        return Medium switch
        {
            PipelineMedium.Gas =>
                "The pipeline carries gas, which typically results in higher baseline vibration and forces on the pig.",

            PipelineMedium.Liquid =>
                "The pipeline carries liquid, which typically dampens vibration and results in cleaner signal characteristics.",

            _ => string.Empty
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Returns null when the file is missing, cannot be read or parsed, or holds the JSON literal
    /// null, so callers must supply their own defaults.
    /// </summary>
    public static AnalysisWizardSettings? LoadForProject(string projectDirectory)
    {
        try
        {
            var path = System.IO.Path.Combine(projectDirectory, FileName);
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            var json = System.IO.File.ReadAllText(path);
            return JsonSerializer.Deserialize<AnalysisWizardSettings>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WIZARD] Error loading wizard settings: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Stamps LastModified on the caller's object first; failures are only logged, so the caller
    /// cannot tell whether the file was written.
    /// </summary>
    public static void SaveForProject(AnalysisWizardSettings settings, string projectDirectory)
    {
        try
        {
            settings.LastModified = DateTime.UtcNow;
            var path = System.IO.Path.Combine(projectDirectory, FileName);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            System.IO.File.WriteAllText(path, json);
            Console.WriteLine($"[WIZARD] Saved wizard settings to {path}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WIZARD] Error saving wizard settings: {ex.Message}");
        }
    }
}
