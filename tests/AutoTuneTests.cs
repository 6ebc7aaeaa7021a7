using PigViewAnalytics.App;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Settings;

namespace PigViewAnalytics.Tests;

/// <summary>The start's auto-tuning loop.</summary>
[Collection("user settings")]
public class AutoTuneTests : IClassFixture<AnalysedRun>
{
    private readonly AnalysedRun run;

    public AutoTuneTests(AnalysedRun run)
    {
        this.run = run;
    }

    [Fact]
    public async Task TuningFromAFarTooHighWeldThresholdEndsWithABetterScore()
    {
        var folder = run.Manager.CurrentBinaryProject!.ProjectDirectory;
        AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { WeldMinimumPeakThreshold = 12.0 }, folder);
        AnalysisWizardSettings.SaveForProject(new AnalysisWizardSettings { ExpectedSpeedMph = 9, ExpectedJointLengthFeet = 40 }, folder);
        try
        {
            var output = new StringWriter();
            var (report, export) = await PigViewStart.AnalyseAsync(run.Manager, run.Services, output);

            var trail = output.ToString().Split('\n').Single(l => l.StartsWith("Score trail: "));
            var scores = trail["Score trail: ".Length..trail.IndexOf(';')].Split(" -> ").Select(double.Parse).ToList();
            Assert.True(scores.Count > 1);
            Assert.True(scores[^1] > scores[0] + 0.1, trail);
            Assert.Contains("Auto-tuning: Auto-tuned over", output.ToString());
            // The generated run has a weld every 40 ft, about 410 in all.
            Assert.InRange(report.WeldCount, 300, 450);
            Assert.True(export.Success);
        }
        finally
        {
            AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { EnableAutoTuning = false }, folder);
            File.Delete(Path.Combine(folder, "analysis_wizard.json"));
        }
    }

    private static ReportData EmptyRun() => new() { DataStartTime = new DateTime(2024, 5, 1, 8, 0, 0), DataEndTime = new DateTime(2024, 5, 1, 9, 0, 0) };

    [Fact]
    public async Task AnAcceptableFirstRoundStopsTheTuning()
    {
        var calls = 0;
        var settings = new AnalysisConfigSettings { IncludeWeldAnalysis = false, IncludeBendAnalysis = false };

        var (_, final, result) = await PigViewStart.TuneAsync(_ => { calls++; return Task.FromResult(EmptyRun()); }, settings, new AnalysisWizardSettings(), 5);

        Assert.Equal(1, calls);
        Assert.True(result.Converged);
        Assert.Equal(1, result.IterationsRun);
        Assert.Equal(AnalysisQualityTier.Good, result.QualityTier);
        Assert.Equal("Initial analysis passed quality checks. Results are high confidence.", result.Summary);
        Assert.True(result.IterationSnapshots.Single().IsBestIteration);
        Assert.Equal(settings.WeldMinimumPeakThreshold, final.WeldMinimumPeakThreshold);
    }

    [Fact]
    public async Task TuningThatNeverSucceedsStopsAtTheLastRoundAndReportsFromTheBestOne()
    {
        var tried = new List<double>();
        var settings = new AnalysisConfigSettings { IncludeBendAnalysis = false };

        var (_, final, result) = await PigViewStart.TuneAsync(config => { tried.Add(config.WeldAdaptiveThresholdMultiplier); return Task.FromResult(EmptyRun()); },
            settings, new AnalysisWizardSettings(), 3);

        Assert.False(result.Converged);
        Assert.Equal(3, result.IterationsRun);
        Assert.Equal(new[] { 0.0, 0.0, 0.0 }, result.ScoreHistory);
        // Zero welds loosen the weld parameters each round.
        Assert.True(tried[1] < tried[0] && tried[2] <= tried[1]);
        Assert.Equal(2, result.AdjustmentsPerIteration.Count);
        Assert.Equal(3, tried.Count);
        // No round beat the first, so the report and the settings are the first round's.
        Assert.Same(settings, final);
        Assert.True(result.IterationSnapshots[0].IsBestIteration);
        Assert.Equal(AnalysisQualityTier.Unreliable, result.QualityTier);
    }
}
