namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// A pipeline segment with its own diameter and characteristics (see WeldDetectionConfig.Segments).
/// </summary>
public class PipelineSegment
{
}
