/*
 * Opens or creates the project in a folder, imports any raw logger files given, analyses the whole
 * recording span and writes the report. It returns 0 when the report is written, 1 on a failure
 * and 2 when no arguments are given. RunAsync builds the logging container and the project
 * manager, then passes both to AnalyseAsync. AnalyseAsync builds one options object with
 * BuildOptions and either runs a single analysis or gives its local analysis function to TuneAsync
 * for repeated rounds. Every round patches its settings into that same options object before the
 * report generator runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Services;
using PigViewAnalytics.Core.Settings;
using PigViewAnalytics.Stubs;

namespace PigViewAnalytics.App;

/// <summary>
/// The start: creates or loads the project in a folder, imports raw logger files, analyses the
/// whole recording and writes the HTML report.
/// Usage: PigViewAnalytics &lt;project folder&gt; [&lt;raw logger file&gt;...]
/// </summary>
public static class PigViewStart
{
    /// <summary>
    /// Only loading, creating and importing sit inside the try block, so an exception thrown during
    /// analysis or export leaves this method instead of becoming exit code 1. Reported analysis
    /// errors are printed, but they do not change the exit code.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        if (args.Length == 0)
        {
            output.WriteLine("usage: PigViewAnalytics <project folder> [<raw logger file>...]");
            // Exit code 2 is kept for a missing project folder argument; every other failure
            // returns 1.
            return 2;
        }

        // Relative arguments are resolved against the current working directory here, so later
        // messages and the project paths are absolute.
        var folder = Path.GetFullPath(args[0]);
        var files = args.Skip(1).Select(Path.GetFullPath).ToList();
        // Console logging shows only Warning and above. The provider is disposed when RunAsync
        // returns, so the services passed to AnalyseAsync are valid only during this call.
        using var services = new ServiceCollection()
            .AddLogging(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Warning))
            .BuildServiceProvider();
        var manager = new BinaryProjectManager(services.GetRequiredService<ILogger<BinaryProjectManager>>(), services);

        try
        {
            // A folder that does not exist gives null here. With files given, a new project is
            // then created there, named after the folder's last path segment. When the folder
            // holds several .pigproj files, the first one GetFiles returns is loaded, and that
            // order is not guaranteed.
            var projectFile = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pigproj").FirstOrDefault() : null;
            if (projectFile != null)
                await manager.LoadProjectAsync(projectFile);
            else if (files.Count > 0)
                await manager.CreateNewProjectAsync(Path.GetFileName(folder), folder);
            else
            {
                output.WriteLine($"No project in {folder}; give raw logger files to create one.");
                return 1;
            }
            // The null-forgiving access relies on the load or create call above having set the
            // current project.
            output.WriteLine($"Project {manager.CurrentBinaryProject!.Name} in {folder}");

            if (files.Count > 0)
            {
                // The handler is subscribed before the import starts, so each progress event
                // prints one line with the file, its percentage and its packet count.
                manager.FileProcessingProgress += (_, p) => output.WriteLine($"  {p.FileName}: {p.ProgressPercent:F0}% ({p.PacketsProcessed} packets)");
                var added = await manager.AddFilesToProjectAsync(files);
                // The sample total covers only the files added in this call, not data already in
                // the project.
                output.WriteLine($"Imported {added.Count} file(s), {added.Sum(f => f.Data.TotalDataPoints):N0} samples");
            }
            // This checks the whole project, so a project loaded with earlier imports still goes
            // on to analysis when no new files are given. It also guarantees that the Min and Max
            // calls further down never see an empty sequence.
            if (manager.CurrentBinaryProject.ProcessedMetadata.Count == 0)
            {
                output.WriteLine("The project holds no imported data.");
                return 1;
            }
        }
        catch (Exception ex)
        {
            // Message lines are joined with single spaces and empty lines are dropped, so a
            // multi-line message prints on one line. For example, "a\n\nb" becomes "a b".
            output.WriteLine($"Error: {string.Join(" ", ex.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries))}");
            return 1;
        }

        var overview = await manager.GetOverviewDataAsync();
        var project = manager.CurrentBinaryProject;
        var metadata = project.ProcessedMetadata.Values;
        // The span runs from the earliest start to the latest end over all processed files. Unlike
        // the analysis window, it is printed without the storage's time correction offset.
        output.WriteLine($"Recording: {metadata.Min(m => m.StartTime):yyyy-MM-dd HH:mm:ss} to {metadata.Max(m => m.EndTime):yyyy-MM-dd HH:mm:ss} UTC, {project.SourceFiles.Count} source file(s)");
        output.WriteLine($"Channels: {string.Join(", ", overview.Select(o => $"{o.Key} ({o.Value.Count} points)"))}");

        // A failed export is the only post-analysis outcome that turns into exit code 1.
        var (report, export) = await AnalyseAsync(manager, services, output);
        foreach (var error in report.Errors)
            output.WriteLine($"Analysis error: {error}");
        if (!export.Success)
        {
            output.WriteLine($"Error: the report was not written: {export.ErrorMessage}");
            return 1;
        }
        output.WriteLine($"Report: {export.ReportPath} ({export.PlotCount} plots, {export.AiSummariesGenerated} AI summaries)");
        return 0;
    }

    /// <summary>
    /// Steps 2 to 4 of the start: options from the project's saved settings, the analysis of the
    /// whole recording, the speed channel, the quality warnings and the report.
    /// </summary>
    public static async Task<(ReportData Report, ReportExportResult Export)> AnalyseAsync(
        BinaryProjectManager manager, IServiceProvider services, TextWriter output)
    {
        // Precondition: a project is open and has binary storage; both are dereferenced without
        // checks.
        var project = manager.CurrentBinaryProject!;
        var storage = manager.GetBinaryDataStorage()!;
        var (settings, source) = AnalysisConfigPersistence.LoadForProject(project.ProjectDirectory);
        // When no wizard settings are saved, defaults are used.
        var wizard = AnalysisWizardSettings.LoadForProject(project.ProjectDirectory) ?? new AnalysisWizardSettings();
        output.WriteLine($"Analysis settings: {source}");
        // The wizard's joint length reaches the weld detector through the settings.
        settings.ExpectedJointLengthFeet ??= wizard.ExpectedJointLengthFeet;
        // This options object is built once and shared by every analysis round, the speed writer
        // and the export.
        var options = BuildOptions(project, settings, wizard);
        // The app-wide setting switches AI summaries on for this run and supplies the client that
        // produces them.
        if (AppSettingsPersistence.Load().EnableAISummariesByDefault)
        {
            options.IncludeAISummaries = true;
            options.LlmClient = new LlmServiceStandIn();
        }

        // The correction offset shifts both ends of the window. For example, an offset of
        // 36,000,000,000 ticks (one hour) moves a recording from 10:00 to 12:00 to a window from
        // 11:00 to 12:00:01 past the hour, that is 11:00 to 13:00:01.
        var offset = TimeSpan.FromTicks(storage.TimeCorrectionOffsetTicks);
        var start = project.ProcessedMetadata.Values.Min(m => m.StartTime) + offset;
        // The extra second keeps samples in the final second inside the window. For example, a
        // latest end of 12:00:00 becomes 12:00:01 before the offset is added.
        var end = project.ProcessedMetadata.Values.Max(m => m.EndTime).AddSeconds(1) + offset;
        // Each call patches the shared options from the given config and builds a fresh generator
        // whose stoppage thresholds come from that config. It then generates a Standard tier
        // report over the fixed window, so rounds differ only in their settings.
        async Task<ReportData> Analyse(AnalysisConfigSettings config)
        {
            // A changed weld high-pass cutoff needs the high-pass channel built anew.
            if (AnalysisAutoTuner.PatchExportOptions(options, config))
                new AccelHighPassProcessor(services.GetRequiredService<ILogger<AccelHighPassProcessor>>()).DeleteHighPassAccelFiles(project.DataDirectory);
            var generator = new ReportGenerator(
                services.GetRequiredService<ILogger<ReportGenerator>>(), services.GetRequiredService<ILogger<StoppageDetector>>(),
                services.GetRequiredService<ILogger<GyroFilterProcessor>>(), services.GetRequiredService<ILogger<AccelHighPassProcessor>>(),
                services.GetRequiredService<ILogger<BendDetector>>(), services.GetRequiredService<ILogger<WeldDetector>>(),
                new StoppageDetectionConfig { SpikeThreshold = config.SpikeThreshold, MinimumDurationSeconds = config.MinimumDurationSeconds });
            return await generator.GenerateReportAsync(storage, project.Name, start, end, ReportTier.Standard, options);
        }

        ReportData report;
        // On the tuning path, settings is replaced by the winning config, so the quality
        // assessment below uses the tuned limits.
        if (settings.EnableAutoTuning)
        {
            (report, settings, var tuning) = await TuneAsync(Analyse, settings, wizard, AnalysisAutoTuner.DefaultMaxIterations);
            output.WriteLine($"Auto-tuning: {tuning.Summary}");
            output.WriteLine($"Score trail: {string.Join(" -> ", tuning.ScoreHistory.Select(s => s.ToString("F2")))}; final {tuning.FinalScore:F2} ({tuning.QualityTier})");
        }
        else
            report = await Analyse(settings);
        // The run id is set after either path, from the project file and the analysis window, so
        // re-running over the same window gives the same inputs.
        report.RunId = RunIdGenerator.Generate(project.FilePath, start, end);

        // The speed file is written only when the analysis produced a speed profile. It is passed
        // the same tick offset that shifted the window.
        if (report.SpeedProfile != null)
            await new SpeedProfileWriter(services.GetRequiredService<ILogger<SpeedProfileWriter>>())
                .WriteSpeedBinAsync(project.DataDirectory, report.SpeedProfile, report.WeldDetectionResult.Welds, null, report.Stoppages, storage.TimeCorrectionOffsetTicks);

        // Only ShockEvent and HighShock count as shocks here; ElevatedVibration zones are left
        // out.
        var shocks = report.VibrationEvents.Where(v => v.EventType is VibrationEventType.ShockEvent or VibrationEventType.HighShock).ToList();
        // The mean peak prefers the raw peak when it is positive and falls back to PeakMagnitude
        // otherwise. It is null when there are no shocks, so Average never sees an empty list. For
        // example, raw peaks 0 and 4 with peaks 2 and 3 give the average of 2 and 4, which is 3.
        var quality = ResultsQualityAssessor.Assess(report.BendCount, report.WeldCount, shocks.Count,
            shocks.Count(v => v.EventType == VibrationEventType.HighShock), (end - start).TotalHours,
            shocks.Count > 0 ? shocks.Average(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude) : null,
            report.WeldDetectionResult?.Quality?.IntervalCV, settings.MaxShockEvents, settings.MaxVibrationZones, settings,
            wizard.ExpectedSpeedMph, report.SpeedProfile?.AverageSpeedMph);
        foreach (var warning in quality.Warnings)
            output.WriteLine($"Quality {warning.Severity}: {warning.Title}. {warning.Message}");

        // The counts are grouped by classification, for example "1 Launcher, 3 Stoppage, 1
        // Receiver".
        var stoppages = report.Stoppages.GroupBy(s => s.Classification).Select(g => $"{g.Count()} {g.Key}");
        output.WriteLine($"Stoppages: {report.StoppageCount} ({string.Join(", ", stoppages)}); bends: {report.BendCount}; welds: {report.WeldCount}; " +
            $"vibration events: {report.VibrationEventCount}; sections: {report.PipelineSectionCount}; notable features: {report.NotableFeatureCount}");

        // Plots are drawn straight from the project's binary storage with the same options that
        // the analysis used.
        var export = await new ReportExportService(new StoragePlotRenderer(storage)).ExportReportAsync(report, options);
        return (report, export);
    }

    /// <summary>
    /// Auto-tuning: analyses, evaluates and records each round, stops when the evaluation is
    /// acceptable, when no parameter is left to change or when the rounds run out, and otherwise
    /// adjusts the settings for the next round. The best weld and bend rounds are then merged and
    /// analysed; the report comes from the merged settings or from the best round, whichever scores
    /// higher.
    /// </summary>
    public static async Task<(ReportData Report, AnalysisConfigSettings Settings, AutoTuneResult Result)> TuneAsync(
        Func<AnalysisConfigSettings, Task<ReportData>> analyse, AnalysisConfigSettings settings, AnalysisWizardSettings wizard, int maxIterations)
    {
        // The difficulty verdict, from the medium and the mounting, feeds every evaluation and the
        // final quality tier.
        var (challenging, reason) = AnalysisAutoTuner.AssessDataDifficulty(wizard.Medium, wizard.Mounting);
        // The wizard's joint length takes precedence over the one in the analysis settings.
        var jointLength = wizard.ExpectedJointLengthFeet ?? settings.ExpectedJointLengthFeet;
        AutoTuneEvaluation Evaluate(ReportData report, AnalysisConfigSettings config) =>
            AnalysisAutoTuner.Evaluate(report, config, wizard.ExpectedSpeedMph, wizard.PipelineLengthMiles, jointLength, challenging);
        var result = new AutoTuneResult { MaxIterations = maxIterations, IsChallengingDataset = challenging, DataDifficultyReason = reason };
        // The bracket receives each round's bend count, data duration and bend thresholds, and it
        // is handed to ComputeAdjustments when the next round is planned.
        var bracket = new BendAdjustmentBracket();
        // Precondition: maxIterations is at least 1, because the first score is read after the
        // loop. The three best records start at score -1, so a round replaces them only by scoring
        // above -1. The later null-forgiving Round accesses rely on such a round. Configs are kept
        // by reference, which is how the merge step tells whether the best weld round and the best
        // bend round used the same settings.
        var config = settings;
        (AnalysisConfigSettings Config, double Score, AutoTuneIterationSnapshot? Round) bestWeld = (config, -1, null), bestBend = (config, -1, null);
        (AnalysisConfigSettings Config, double Score, AutoTuneIterationSnapshot? Round, ReportData? Report) best = (config, -1, null, null);

        for (var iteration = 1; iteration <= maxIterations; iteration++)
        {
            var report = await analyse(config);
            var evaluation = Evaluate(report, config);
            // The bracket is updated before the acceptance check, so it also holds the round that
            // ends the loop.
            bracket.Update(report.BendCount, report.DataDuration, config.AngularVelocityThreshold, config.MinimumBendDuration);
            var round = new AutoTuneIterationSnapshot
            {
                Iteration = iteration, Score = evaluation.OverallScore, WeldScore = evaluation.WeldScore, BendScore = evaluation.BendScore,
                WeldCount = report.WeldCount, BendCount = report.BendCount, MidRunStoppageCount = evaluation.MidRunStoppageCount,
                RegionalUnderDetection = evaluation.RegionalUnderDetectionFraction, RegionalOverDetection = evaluation.RegionalOverDetectionFraction,
                WeldMinPeakThreshold = config.WeldMinimumPeakThreshold, WeldThresholdMultiplier = config.WeldAdaptiveThresholdMultiplier,
                WeldHighPassHz = config.WeldHighPassCutoffHz, WeldMinInterval = config.WeldMinimumIntervalSeconds,
                AngularVelocityThreshold = config.AngularVelocityThreshold, MinBendDuration = config.MinimumBendDuration,
                DetectionBias = AutoTuneIterationSnapshot.ClassifyBias(evaluation.RegionalUnderDetectionFraction, evaluation.RegionalOverDetectionFraction),
                BendBias = AutoTuneIterationSnapshot.ClassifyBendBias(report, evaluation.BendAnalysisEnabled)
            };
            result.IterationSnapshots.Add(round);
            result.ScoreHistory.Add(evaluation.OverallScore);
            result.IterationsRun = iteration;
            // The comparisons are strict, so on equal scores the earliest round stays best. Weld,
            // bend and overall bests are tracked separately and can come from different rounds.
            if (evaluation.WeldScore > bestWeld.Score) bestWeld = (config, evaluation.WeldScore, round);
            if (evaluation.BendScore > bestBend.Score) bestBend = (config, evaluation.BendScore, round);
            if (evaluation.OverallScore > best.Score) best = (config, evaluation.OverallScore, round, report);

            // An acceptable evaluation is the only way Converged becomes true.
            if (evaluation.IsAcceptable)
            {
                result.Converged = true;
                break;
            }
            // No adjustments are computed after the last allowed round.
            if (iteration == maxIterations)
                break;
            var (next, adjustments) = AnalysisAutoTuner.ComputeAdjustments(report, config, evaluation, iteration,
                wizard.ExpectedSpeedMph, wizard.PipelineLengthMiles, jointLength, wizard.Medium, bracket);
            // When no parameter is left to change, the loop stops with Converged still false.
            if (adjustments.Count == 0)
                break;
            result.AdjustmentsPerIteration.Add(adjustments);
            config = next;
        }

        bestWeld.Round!.IsBestWeldIteration = true;
        bestBend.Round!.IsBestBendIteration = true;
        best.Round!.IsBestIteration = true;
        // The merge runs only when the best weld and best bend configs are different objects. It
        // costs one extra analysis, which is not added to the snapshots, the score history or
        // IterationsRun. With >=, a tie goes to the merged settings, while the marked best round
        // stays the best loop round.
        if (!ReferenceEquals(bestWeld.Config, bestBend.Config))
        {
            var merged = AnalysisAutoTuner.MergeBestConfigs(bestWeld.Config, bestBend.Config, settings);
            var report = await analyse(merged);
            var score = Evaluate(report, merged).OverallScore;
            if (score >= best.Score)
                best = (merged, score, best.Round, report);
        }
        // The initial score is the first round's score, taken before any adjustment.
        result.InitialScore = result.ScoreHistory[0];
        result.FinalScore = best.Score;
        result.FinalConfig = best.Config;
        // The improvement flag compares the final score with the first one. For example, 0.55 at
        // both ends counts as not improved.
        result.QualityTier = AnalysisAutoTuner.ClassifyOutcome(result.FinalScore, challenging, result.FinalScore > result.InitialScore);
        result.Summary = AnalysisAutoTuner.BuildSummary(result);
        // The returned report belongs to the returned config: either the best loop round's report
        // or the merged run's.
        return (best.Report!, best.Config, result);
    }

    /// <summary>
    /// Report options from the project's analysis and wizard settings, with the detector
    /// configurations patched from the analysis settings.
    /// </summary>
    public static ReportExportOptions BuildOptions(BinaryProject project, AnalysisConfigSettings settings, AnalysisWizardSettings wizard)
    {
        // The speed is converted from mph to m/s by 0.44704. For example, 3 mph becomes 1.34112
        // m/s. Both detector configs start at their defaults and are then overwritten from the
        // settings.
        var options = new ReportExportOptions
        {
            OutputDirectory = Path.Combine(project.ProjectDirectory, "Reports"),
            ProjectName = project.Name,
            IncludeBendAnalysis = settings.IncludeBendAnalysis,
            IncludeWeldAnalysis = settings.IncludeWeldAnalysis,
            EnableAutoTuning = settings.EnableAutoTuning,
            BendDetectionConfig = new BendDetectionConfig(),
            WeldDetectionConfig = new WeldDetectionConfig(),
            GaugePlateStatus = wizard.GaugePlateStatus,
            PipelineDiameterInches = wizard.PipelineDiameterInches,
            PipelineLengthMiles = wizard.PipelineLengthMiles,
            EstimatedPigSpeedMps = wizard.ExpectedSpeedMph * 0.44704
        };
        // The return value is ignored here. Only a later round in AnalyseAsync uses it, to rebuild
        // the high-pass channel.
        AnalysisAutoTuner.PatchExportOptions(options, settings);
        return options;
    }
}
