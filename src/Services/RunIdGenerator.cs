using System.Security.Cryptography;
using System.Text;

namespace PigViewAnalytics.Core.Services;

/// <summary>
/// Utility class for generating unique, collision-resistant Run IDs.
/// 
/// A Run ID is SHA256 over a delimited input (e.g. projectPath|dataStartTime|dataEndTime),
/// written as 64 lowercase hex characters. The delimiter keeps inputs unambiguous,
/// so "a" + "bcd" does not hash the same as "ab" + "cd".
/// </summary>
public static class RunIdGenerator
{
    /// <summary>
    /// Generates a Run ID from project path and data timestamps
    /// </summary>
    /// <param name="projectPath">Normalized project file path</param>
    /// <param name="dataStartTime">Project earliest data timestamp</param>
    /// <param name="dataEndTime">Project latest data timestamp</param>
    /// <returns>64-character hex Run ID</returns>
    public static string Generate(string projectPath, DateTime dataStartTime, DateTime dataEndTime)
    {
        // Normalize project path (handle case-insensitive file systems)
        var normalizedPath = NormalizePath(projectPath);
        
        // Create unambiguous hash input: path|start|end
        var hashInput = $"{normalizedPath}|{dataStartTime:O}|{dataEndTime:O}";
        
        // The "O" format keeps DateTime.Kind, so the same clock reading as Utc and as Local gives
        // different IDs.
        return ComputeHash(hashInput);
    }
    
    /// <summary>
    /// Generates a Run ID from project metadata for cases without precise timestamps.
    /// Uses project name + start time as a fallback.
    /// </summary>
    /// <param name="projectPath">Normalized project file path</param>
    /// <param name="projectName">Project name</param>
    /// <param name="dataStartTime">Project start time (or creation time as fallback)</param>
    /// <returns>64-character hex Run ID</returns>
    public static string Generate(string projectPath, string projectName, DateTime dataStartTime)
    {
        var normalizedPath = NormalizePath(projectPath);
        // This overload puts the name in the middle field. Its inputs still differ from the
        // timestamp overload's, so the two kinds of IDs stay apart.
        var hashInput = $"{normalizedPath}|{projectName}|{dataStartTime:O}";
        return ComputeHash(hashInput);
    }
    
    /// <summary>
    /// Generates a short Run ID for display (first 16 chars of full ID)
    /// </summary>
    public static string GenerateShort(string projectPath, DateTime dataStartTime, DateTime dataEndTime)
    {
        // The short form is the first 16 hex characters, that is 64 bits of the hash.
        return Generate(projectPath, dataStartTime, dataEndTime).Substring(0, 16);
    }

    /// <summary>
    /// Validates that a string looks like a valid Run ID (64 hex characters)
    /// </summary>
    public static bool IsValidRunId(string? runId)
    {
        if (string.IsNullOrEmpty(runId)) return false;
        if (runId.Length != 64) return false;
        
        foreach (char c in runId)
        {
            // Only lowercase hex passes, which matches the output of ComputeHash; uppercase IDs
            // are rejected.
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                return false;
        }
        return true;
    }
    
    /// <summary>
    /// Formats a Run ID for human-readable display.
    /// Shows first 8 chars + "..." + last 8 chars
    /// </summary>
    public static string FormatForDisplay(string runId)
    {
        // A null, empty or shorter-than-16 value is returned unchanged.
        if (string.IsNullOrEmpty(runId) || runId.Length < 16) return runId;
        return $"{runId[..8]}...{runId[^8..]}";
    }

    private static string ComputeHash(string input)
    {
        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
        // Hex output is lowercased so that generated IDs pass IsValidRunId.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
    
    private static string NormalizePath(string path)
    {
        // A null path hashes the same as an empty one.
        if (string.IsNullOrEmpty(path)) return "";
        
        // Normalize separators and case for consistent hashing
        return path.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
    }
}
