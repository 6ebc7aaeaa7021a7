/*
 * Plain data holder for application-wide options: an API key, whether AI summaries start enabled,
 * and save metadata.
 */
using System;

namespace PigViewAnalytics.Core.Settings;

public class AppSettings
{
    public string? OpenAIApiKey { get; set; }
    public bool EnableAISummariesByDefault { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public string Version { get; set; } = "1.0";
}
