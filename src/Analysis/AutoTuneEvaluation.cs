/*
 * Holds the scores and flags from one evaluation of an analysis run: overall, weld, bend and
 * speed-profile scores, acceptability flags, regional under- and over-detection fractions, the
 * mid-run stoppage count, and a list of issue messages.
 */
namespace PigViewAnalytics.Core.Analysis;

public class AutoTuneEvaluation
{
    public double OverallScore { get; set; }
    public double WeldScore { get; set; }
    public double BendScore { get; set; }
    public double SpeedProfileScore { get; set; }
    public bool IsAcceptable { get; set; }
    public bool WeldIsAcceptable { get; set; }
    public bool BendIsAcceptable { get; set; }
    public bool WeldAnalysisEnabled { get; set; }
    public bool BendAnalysisEnabled { get; set; }
    public double RegionalUnderDetectionFraction { get; set; }
    public double RegionalOverDetectionFraction { get; set; }
    public bool HasRegionalConflict { get; set; }
    public int MidRunStoppageCount { get; set; }
    public bool HasExcessiveStoppages { get; set; }
    public List<string> Issues { get; set; } = new();
}
