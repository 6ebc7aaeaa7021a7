/*
 * Holds switches for which processed outputs to generate, plus filter settings for orientation
 * calculations; by default only orientation outputs are enabled.
 */
namespace PigViewAnalytics.Core.Models;

public class ProcessedOutputsConfiguration
{
    public bool GenerateOrientationOutputs { get; set; } = true;
    public bool GenerateWeldCounts { get; set; } = false;
    public bool GenerateAdditionalOutputs { get; set; } = false;
    
    // Filter settings for orientation calculations
    public FilterConfiguration OrientationFilter { get; set; } = new();
    
    /// <summary>
    /// False only when all three generate flags are off; the defaults make it true.
    /// </summary>
    public bool HasEnabledOutputs => GenerateOrientationOutputs || GenerateWeldCounts || GenerateAdditionalOutputs;
}

public class FilterConfiguration
{
    public double SampleRate { get; set; } = 476.0; // Hz
    public double CutoffFrequency { get; set; } = 2.0; // Hz
    public int FilterOrder { get; set; } = 2;
    public string FilterType { get; set; } = "Butterworth"; // Butterworth, Chebyshev, etc.
}
