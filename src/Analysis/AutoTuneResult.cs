/*
 * Collects the outcome of an auto-tune run: iteration counts, the initial, final and per-iteration
 * scores, a quality tier, dataset-difficulty notes, the adjustments made in each iteration,
 * per-iteration snapshots, the final configuration and a summary.
 */
using System.Text.Json.Serialization;
using PigViewAnalytics.Core.Settings;

namespace PigViewAnalytics.Core.Analysis;

public class AutoTuneResult
{
    public int IterationsRun { get; set; }
    public int MaxIterations { get; set; }
    public double InitialScore { get; set; }
    public double FinalScore { get; set; }
    public List<double> ScoreHistory { get; set; } = new();
    public bool Converged { get; set; }
    public AnalysisQualityTier QualityTier { get; set; } = AnalysisQualityTier.Unreliable;
    public bool IsChallengingDataset { get; set; }
    public string DataDifficultyReason { get; set; } = "";
    public List<List<AutoTuneAdjustment>> AdjustmentsPerIteration { get; set; } = new();
    /// <summary>
    /// Builds a new flat list on every read, in iteration order followed by the order within each
    /// iteration.
    /// </summary>
    public List<AutoTuneAdjustment> AllAdjustments => AdjustmentsPerIteration.SelectMany(a => a).ToList();
    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public AnalysisConfigSettings FinalConfig { get; set; } = null!;
    public List<AutoTuneIterationSnapshot> IterationSnapshots { get; set; } = new();
    public string Summary { get; set; } = "";
}
