namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Kind of a notable change along the pipeline.
/// </summary>
public enum NotableFeatureType
{
    DiameterChange,
    SpacingChange,
    AmplitudeChange
}
