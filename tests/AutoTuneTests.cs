/*
 * Tests the auto-tuner in two ways: its separate steps (evaluate, compute adjustments, patch
 * export options, merge configs, classify the outcome, summarise, bracket bend settings), and
 * PigViewStart's tuning loop. The loop is tested both on the shared analysed run and on a delegate
 * that returns an empty run, so the number of rounds and the settings tried can be counted. Tests
 * that change the project's settings files restore the fixture's tuning-off config, and delete the
 * wizard file, in finally blocks.
 */
using PigViewAnalytics.App;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Settings;

namespace PigViewAnalytics.Tests;

/// <summary>The auto-tune building blocks, and the start's auto-tuning loop.</summary>
[Collection("user settings")]
public class AutoTuneTests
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
        // A fresh config leaves auto-tuning at its default, which turns tuning back on, and sets a
        // weld threshold of 12.0 to give the tuner something to improve.
        AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { WeldMinimumPeakThreshold = 12.0 }, folder);
        // The wizard file supplies the expected speed and joint length that the tuner scores
        // against: 9 mph and 40 ft joints.
        AnalysisWizardSettings.SaveForProject(new AnalysisWizardSettings { ExpectedSpeedMph = 9, ExpectedJointLengthFeet = 40 }, folder);
        try
        {
            var output = new StringWriter();
            var (report, export) = await PigViewStart.AnalyseAsync(run.Manager, run.Services, output);

            var trail = output.ToString().Split('\n').Single(l => l.StartsWith("Score trail: "));
            // This takes the text between the prefix and the first ';' and splits it on " -> ":
            // for example, "Score trail: 0.31 -> 0.52; …" gives [0.31, 0.52].
            var scores = trail["Score trail: ".Length..trail.IndexOf(';')].Split(" -> ").Select(double.Parse).ToList();
            Assert.True(scores.Count > 1);
            // The last score must beat the first by more than 0.1; the failure message prints the
            // whole trail.
            Assert.True(scores[^1] > scores[0] + 0.1, trail);
            Assert.Contains("Auto-tuning: Auto-tuned over", output.ToString());
            // The generated run has a weld every 40 ft, about 410 in all.
            Assert.InRange(report.WeldCount, 300, 450);
            Assert.True(export.Success);
        }
        finally
        {
            // This restores the tuning-off config that the fixture relies on and removes the
            // wizard file, so later tests analyse as the fixture did.
            AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { EnableAutoTuning = false }, folder);
            File.Delete(Path.Combine(folder, "analysis_wizard.json"));
        }
    }

    [Fact]
    public void BuildingBlocksLoosenTheWeldDetectionOfAnUnderDetectedRun()
    {
        // The generated run was analysed with the default settings, which miss about half of its welds.
        var settings = new AnalysisConfigSettings();
        // This evaluates the fixture's report, which was analysed with defaults, against the
        // expected values; the run counts as under-detecting welds in at least half of its
        // regions.
        var evaluation = AnalysisAutoTuner.Evaluate(run.Report, settings, 9, 3.2, 40, false);
        Assert.False(evaluation.IsAcceptable);
        Assert.True(evaluation.RegionalUnderDetectionFraction >= 0.5);
        Assert.Contains(evaluation.Issues, i => i.Contains("under-detecting welds"));

        // This is the first round, with an empty bend bracket; the tuned copy lowers both weld
        // thresholds.
        var (tuned, adjustments) = AnalysisAutoTuner.ComputeAdjustments(run.Report, settings, evaluation, 1, 9, 3.2, 40, PipelineMedium.Gas, new BendAdjustmentBracket());
        Assert.True(tuned.WeldAdaptiveThresholdMultiplier < settings.WeldAdaptiveThresholdMultiplier);
        Assert.True(tuned.WeldMinimumPeakThreshold < settings.WeldMinimumPeakThreshold);
        // The input settings object is not changed: its multiplier is still the default of 4.0.
        Assert.Equal(4.0, settings.WeldAdaptiveThresholdMultiplier);
        Assert.Contains(adjustments, a => a.ParameterName == "Weld High Pass Cutoff" && a.NewValue == "39.0 Hz");

        var options = PigViewStart.BuildOptions(run.Manager.CurrentBinaryProject!, settings, new AnalysisWizardSettings());
        // The first patch changes the options and returns true; patching again with the same
        // config returns false because nothing is left to change.
        Assert.True(AnalysisAutoTuner.PatchExportOptions(options, tuned));
        Assert.Equal(tuned.WeldMinimumPeakThreshold, options.WeldDetectionConfig.MinimumThreshold);
        Assert.False(AnalysisAutoTuner.PatchExportOptions(options, tuned));

        // The merge takes the weld threshold from the tuned config and the angular-velocity
        // threshold from the untuned one.
        var merged = AnalysisAutoTuner.MergeBestConfigs(tuned, settings, settings);
        Assert.Equal(tuned.WeldMinimumPeakThreshold, merged.WeldMinimumPeakThreshold);
        Assert.Equal(settings.AngularVelocityThreshold, merged.AngularVelocityThreshold);
    }

    [Fact]
    public void OutcomeTiersFollowTheScoreTheDatasetAndTheImprovement()
    {
        // A score of 0.70 is Good on its own; 0.50 becomes BestEffort only when the third flag is
        // set; 0.56 reaches Good when the second flag is set; 0.35 stays Unreliable even with the
        // third flag.
        Assert.Equal(AnalysisQualityTier.Good, AnalysisAutoTuner.ClassifyOutcome(0.70, false, false));
        Assert.Equal(AnalysisQualityTier.BestEffort, AnalysisAutoTuner.ClassifyOutcome(0.50, false, true));
        Assert.Equal(AnalysisQualityTier.Unreliable, AnalysisAutoTuner.ClassifyOutcome(0.50, false, false));
        Assert.Equal(AnalysisQualityTier.Good, AnalysisAutoTuner.ClassifyOutcome(0.56, true, false));
        Assert.Equal(AnalysisQualityTier.Unreliable, AnalysisAutoTuner.ClassifyOutcome(0.35, false, true));

        // A loosely mounted device in a liquid line counts as challenging, and the reason names
        // the liquid; gas with an unknown mounting does not count as challenging.
        var (looseIsChallenging, reason) = AnalysisAutoTuner.AssessDataDifficulty(PipelineMedium.Liquid, DeviceMountingType.Loose);
        Assert.True(looseIsChallenging);
        Assert.Contains("liquid", reason);
        Assert.False(AnalysisAutoTuner.AssessDataDifficulty(PipelineMedium.Gas, DeviceMountingType.Unknown).isChallenging);

        // The summary joins the iteration count, the adjusted parameters, the score change
        // formatted to two decimals, the difficulty reason and the tier's advice, in that order.
        var summary = AnalysisAutoTuner.BuildSummary(new AutoTuneResult
        {
            IterationsRun = 3, InitialScore = 0.4, FinalScore = 0.6, IsChallengingDataset = true, DataDifficultyReason = reason,
            QualityTier = AnalysisQualityTier.BestEffort,
            AdjustmentsPerIteration = { new() { new AutoTuneAdjustment { ParameterName = "Weld Min Interval" } } }
        });
        Assert.Equal($"Auto-tuned over 3 iterations. Adjusted 1 parameter: Weld Min Interval. Quality improved from 0.40 to 0.60. {reason} " +
            "Results are usable but should be reviewed — data quality limits detection accuracy.", summary);
    }

    [Fact]
    public void BendBracketNarrowsBetweenTooManyAndNoBends()
    {
        var bracket = new BendAdjustmentBracket();
        var hour = TimeSpan.FromHours(1);
        // A run with no bends at 20 and 3.0, and a run with five bends at 12 and 1.0, do not yet
        // bracket anything.
        bracket.Update(0, hour, 20, 3.0);
        bracket.Update(5, hour, 12, 1.0);
        Assert.False(bracket.HasAngVelBracket);
        // Fifty bends an hour at 4 and 0.5 gives a too-many side, and no bends at 16 and 2.0
        // tightens the none side, so the bisection gives (4+16)/2 = 10 and (0.5+2.0)/2 = 1.25.
        bracket.Update(50, hour, 4, 0.5);
        bracket.Update(0, hour, 16, 2.0);

        Assert.True(bracket.HasAngVelBracket);
        Assert.Equal(10, bracket.GetBisectedAngVel());
        Assert.Equal(1.25, bracket.GetBisectedDuration());

        // Values of 0.08 and 0.06 classify as Mixed, while 0.05 and 0.0 classify as Balanced.
        Assert.Equal("Mixed", AutoTuneIterationSnapshot.ClassifyBias(0.08, 0.06));
        Assert.Equal("Balanced", AutoTuneIterationSnapshot.ClassifyBias(0.05, 0.0));
        // Four bends in 23 minutes is over ten an hour.
        Assert.Equal("Over-detecting", AutoTuneIterationSnapshot.ClassifyBendBias(run.Report, true));
        Assert.Equal("N/A", AutoTuneIterationSnapshot.ClassifyBendBias(run.Report, false));
    }

    /// <summary>
    /// One hour of data with no events, which every fake analysis below returns whatever settings
    /// it is given.
    /// </summary>
    private static ReportData EmptyRun() => new() { DataStartTime = new DateTime(2024, 5, 1, 8, 0, 0), DataEndTime = new DateTime(2024, 5, 1, 9, 0, 0) };

    [Fact]
    public async Task AnAcceptableFirstRoundStopsTheTuning()
    {
        var calls = 0;
        var settings = new AnalysisConfigSettings { IncludeWeldAnalysis = false, IncludeBendAnalysis = false };

        // With weld and bend analysis both off, an empty run passes the first round, so the loop
        // runs the analysis only once out of the five rounds allowed.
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

        // Each round records the weld multiplier it was given, and the loop is limited to three
        // rounds.
        var (_, final, result) = await PigViewStart.TuneAsync(config => { tried.Add(config.WeldAdaptiveThresholdMultiplier); return Task.FromResult(EmptyRun()); },
            settings, new AnalysisWizardSettings(), 3);

        Assert.False(result.Converged);
        Assert.Equal(3, result.IterationsRun);
        Assert.Equal(new[] { 0.0, 0.0, 0.0 }, result.ScoreHistory);
        // Zero welds loosen the weld parameters each round.
        Assert.True(tried[1] < tried[0] && tried[2] <= tried[1]);
        // Three rounds produce two sets of adjustments, one between each pair of rounds.
        Assert.Equal(2, result.AdjustmentsPerIteration.Count);
        Assert.Equal(3, tried.Count);
        // No round beat the first, so the report and the settings are the first round's.
        Assert.Same(settings, final);
        Assert.True(result.IterationSnapshots[0].IsBestIteration);
        Assert.Equal(AnalysisQualityTier.Unreliable, result.QualityTier);
    }
}
