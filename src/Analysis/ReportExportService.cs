/*
 * Builds a report folder on disk. The folder holds plot images from the injected IPlotRenderer,
 * optional AI text summaries, an HTML page with its stylesheet and images, and optionally the
 * ReportData as JSON. ExportReportAsync runs every stage in a fixed order. It writes each plot
 * into assets/plots as soon as it is rendered and keeps one shared step counter for progress
 * reports. The private Build*Context methods turn ReportData into markdown-style tables for the AI
 * summary service. Every summary is stored in options.AISummaries before the HTML builder receives
 * that same options object. Exceptions are caught and returned as a failed ReportExportResult; AI
 * failures become warnings instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PigViewAnalytics.Core.Analysis;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Service for exporting comprehensive JPG report from ReportData.
    /// </summary>
    public class ReportExportService
    {
        /// <summary>
        /// Supplies every plot as image bytes keyed by a plot name, and the bytes are saved with a
        /// .jpg extension. Everything else the export needs arrives per call through ReportData and
        /// ReportExportOptions.
        /// </summary>
        private readonly IPlotRenderer _plotRenderer;

        /// <summary>
        /// Stored without a null check. A null renderer surfaces as an exception at the first
        /// render call, which ExportReportAsync catches and turns into a failed result with that
        /// message.
        /// </summary>
        public ReportExportService(IPlotRenderer plotRenderer)
        {
            _plotRenderer = plotRenderer;
        }

        /// <summary>
        /// Exports the complete JPG report.
        /// </summary>
        public async Task<ReportExportResult> ExportReportAsync(
            ReportData reportData,
            ReportExportOptions options,
            IProgress<ReportExportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Wall-clock start. result.Duration is the gap from this to DateTime.Now after the
            // last file is written, so it covers rendering, AI calls and all file I/O.
            var exportStartTime = DateTime.Now;
            var result = new ReportExportResult();
            // Collects one "Section: reason" line for each AI summary that failed, threw or came
            // back blank. AI failures never end the export; the list is handed back as
            // result.AiWarnings.
            var aiWarnings = new List<string>(); // Track AI generation failures

            // Track AI summary counts
            int aiSummariesRequested = 0;
            // aiSummariesRequested is bumped before each AI attempt and aiSummariesGenerated only
            // when a non-blank summary arrives. Every attempt either adds a summary or adds a
            // warning, so in a completed export the difference between the counters equals the
            // number of warnings.
            int aiSummariesGenerated = 0;

            // Everything below runs inside this try. OperationCanceledException becomes an "Export
            // was cancelled" result, and any other exception becomes a failed result carrying its
            // message. Files already written stay on disk in both cases.
            try
            {
                // Step 1: Create report directory
                var baseDir = CreateReportDirectory(options.OutputDirectory, reportData.ProjectName);
                // Layout inside the timestamped folder: plots go in assets/plots and JSON in data.
                // The stylesheet, logos and photos go directly into assets, which exists because
                // plotsDir is nested inside it.
                var plotsDir = Path.Combine(baseDir, "assets", "plots");
                var dataDir = Path.Combine(baseDir, "data");

                Directory.CreateDirectory(plotsDir);
                Directory.CreateDirectory(dataDir);

                // Becomes result.PlotCount. It rises once per plot file written, including the
                // speed and pressure-detail plots that have no slot in the progress total.
                var plotCount = 0;
                // The counts worked out here only size the progress total. The loops below rebuild
                // their lists with the same dismissal filters and caps, so the number of counted
                // steps matches the number of iterations.
                var stoppagesToProcess = GetStoppagesToProcess(reportData.Stoppages, options);
                // Counts non-dismissed bends, capped only when MaxBendPlots is positive; zero or a
                // negative value means no cap. Example: 14 visible bends with MaxBendPlots 10 give
                // 10 steps. With bend plots off the count is 0.
                var bendCount = options.IncludeBendPlots ? reportData.Bends.Count(b => !b.IsDismissed) : 0;
                if (options.MaxBendPlots > 0 && bendCount > options.MaxBendPlots)
                    bendCount = options.MaxBendPlots;

                // A null NotableFeatures list counts as zero features, as does IncludeFeaturePlots
                // being off.
                var featureCount = options.IncludeFeaturePlots && reportData.NotableFeatures != null
                    ? reportData.NotableFeatures.Count(f => !f.IsDismissed) : 0;
                if (options.MaxFeaturePlots > 0 && featureCount > options.MaxFeaturePlots)
                    featureCount = options.MaxFeaturePlots;

                // Dismissed events are dropped, and a null VibrationEvents list behaves like an
                // empty one. Shocks cover both ShockEvent and HighShock.
                var vibrationEvents = reportData.VibrationEvents?.Where(e => !e.IsDismissed).ToList()
                                      ?? new List<VibrationEvent>();
                var shockPlotCount = options.IncludeVibrationPlots
                    ? vibrationEvents.Count(e => e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock)
                    : 0;
                var elevatedPlotCount = options.IncludeVibrationPlots
                    ? vibrationEvents.Count(e => e.EventType == VibrationEventType.ElevatedVibration)
                    : 0;

                // The cap applies to shocks and to elevated zones separately, so up to twice
                // MaxVibrationPlots vibration steps are possible. Example: a cap of 5 with 8
                // shocks and 3 zones gives 5 + 3 = 8 steps.
                if (options.MaxVibrationPlots > 0)
                {
                    shockPlotCount = Math.Min(shockPlotCount, options.MaxVibrationPlots);
                    elevatedPlotCount = Math.Min(elevatedPlotCount, options.MaxVibrationPlots);
                }
                var vibrationPlotCount = shockPlotCount + elevatedPlotCount;

                // Fixed once here. Every progress report divides its CurrentItem by this value,
                // and the final report forces CurrentItem to equal it.
                var totalSteps = CalculateTotalSteps(options, stoppagesToProcess.Count, bendCount, featureCount, vibrationPlotCount);
                var currentStep = 0;

                // Track extracted sensor plot data for AI summaries
                byte[]? overviewAccelData = null;
                // The overview image bytes stay in memory for the AI stages of Step 7. The Pig
                // Performance stage in Step 9 reads its images back from disk instead.
                byte[]? overviewPressureData = null;
                byte[]? overviewGyroData = null;
                byte[]? overviewTempData = null;
                // Rendered in Step 2b but written to disk only in Step 7c. It stays null unless
                // both overview plots and pressure plots are enabled.
                byte[]? operationalPressureData = null;

                // Step 2: Generate overview plots
                if (options.IncludeOverviewPlots)
                {
                    // The ++currentStep inside the initializer advances the shared counter. The
                    // AI, speed and pressure-detail stages report currentStep without advancing
                    // it, so their percentage stays where the last counted step left it. Example:
                    // step 3 of 13 reports 300 / 13 ≈ 23.08%.
                    progress?.Report(new ReportExportProgress
                    {
                        CurrentStep = "Rendering overview plots...",
                        CurrentItem = ++currentStep,
                        TotalItems = totalSteps,
                        PercentComplete = currentStep * 100.0 / totalSteps
                    });

                    // The check comes after the report, so a listener sees the step name even when
                    // cancellation stops the export right here.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Render overview plots for all available sensors
                    var overviewPlots = await _plotRenderer.RenderOverviewPlotsAsync(
                        reportData.DataStartTime,
                        reportData.DataEndTime,
                        options.PlotWidth,
                        options.PlotHeight,
                        cancellationToken);

                    // Save overview plots and extract individual sensor data for AI
                    foreach (var plot in overviewPlots)
                    {
                        // Each overview plot is saved as overview_<key>.jpg. Step 9 reads
                        // overview_accel.jpg and overview_gyro.jpg back from disk by these exact
                        // names.
                        await File.WriteAllBytesAsync(
                            Path.Combine(plotsDir, $"overview_{plot.Key}.jpg"),
                            plot.Value,
                            cancellationToken);
                        plotCount++;

                        // Extract individual sensor data for AI summaries
                        switch (plot.Key)
                        {
                            // Only these four keys are kept for the AI stages. Plots under any
                            // other key are saved and counted but not handed on.
                            case "accel":
                                overviewAccelData = plot.Value;
                                break;
                            case "pressure":
                                overviewPressureData = plot.Value;
                                break;
                            case "gyro":
                                overviewGyroData = plot.Value;
                                break;
                            case "temperature":
                                overviewTempData = plot.Value;
                                break;
                        }
                    }

                    // Step 2b: Render the operational pressure plot for the Operational Conditions AI summary
                    // Operational pressure plot: from pressure stabilization to 1 minute after the receiver stoppage begins
                    if (options.IncludePressurePlots)
                    {
                        // FirstOrDefault takes the first launcher and the first receiver in list
                        // order, with no dismissal filter. With no launcher the start falls back
                        // to the data start; with no receiver the end falls back to the data end.
                        var launcher = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
                        var receiver = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);

                        var launcherEnd = launcher?.EndTime ?? reportData.DataStartTime;
                        var receiverStart = receiver?.StartTime ?? reportData.DataEndTime;

                        // Find pressure stabilization time (when pressure reaches 90% of max)
                        var pressureStartTime = FindPressureStabilizationTime(reportData, launcherEnd);
                        // The window runs from the pressure stabilization time to one minute after
                        // the receiver starts. When no pipeline section has pressure, the start is
                        // the launcher end. Example: a receiver start of 14:20:00 gives an end of
                        // 14:21:00.
                        var pressureEndTime = receiverStart.AddMinutes(1);

                        // Only the bytes are kept here. The file pressure_operational.jpg is
                        // written in Step 7c, and only if the bytes are non-empty and pressure
                        // plots are still enabled there.
                        operationalPressureData = await _plotRenderer.RenderPressurePlotAsync(
                            pressureStartTime, pressureEndTime,
                            options.PlotWidth, options.PlotHeight,
                            cancellationToken: cancellationToken);
                    }
                }

                // Step 3: Generate stoppage plots
                if (options.IncludeStoppagePlots)
                {
                    // stoppagesToProcess is already filtered and capped by GetStoppagesToProcess,
                    // so each iteration is exactly one counted progress step.
                    foreach (var stoppage in stoppagesToProcess)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The position in StatusMessage comes from IndexOf, a linear search that
                        // returns the index of the first equal element. It is the 1-based place in
                        // the capped list, not the StoppageNumber.
                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = $"Rendering stoppage {stoppage.StoppageNumber} plots...",
                            CurrentItem = ++currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps,
                            StatusMessage = $"Stoppage {stoppagesToProcess.IndexOf(stoppage) + 1} of {stoppagesToProcess.Count}"
                        });

                        // The four sensor flags are passed to the renderer. Whatever keys come
                        // back are written without further filtering.
                        var stoppagePlots = await _plotRenderer.RenderStoppagePlotsAsync(
                            stoppage,
                            options.PlotWidth,
                            options.PlotHeight,
                            options.IncludeAccelerometerPlots,
                            options.IncludePressurePlots,
                            options.IncludeGyroscopePlots,
                            options.IncludeTemperaturePlots,
                            cancellationToken);

                        foreach (var plot in stoppagePlots)
                        {
                            // File names pad StoppageNumber to three digits, so 7 becomes
                            // stoppage_007_<key>.jpg. Step 9 looks for the stoppage_NNN_accel.jpg
                            // form when it gathers event plots for the AI.
                            await File.WriteAllBytesAsync(
                                Path.Combine(plotsDir, $"stoppage_{stoppage.StoppageNumber:D3}_{plot.Key}.jpg"),
                                plot.Value,
                                cancellationToken);
                            plotCount++;
                        }
                    }
                }

                // Step 4: Generate bend plots
                if (options.IncludeBendPlots && reportData.Bends.Count > 0)
                {
                    // Same filter and cap as bendCount above. It takes the first MaxBendPlots
                    // visible bends in list order, not the most severe ones.
                    var bendsToPlot = reportData.Bends.Where(b => !b.IsDismissed).ToList();
                    if (options.MaxBendPlots > 0)
                        bendsToPlot = bendsToPlot.Take(options.MaxBendPlots).ToList();

                    foreach (var bend in bendsToPlot)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = $"Rendering bend {bend.BendNumber} plots...",
                            CurrentItem = ++currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps,
                            StatusMessage = $"Bend {bendsToPlot.IndexOf(bend) + 1} of {bendsToPlot.Count}"
                        });

                        // Bend plots take the same sensor flags as stoppage plots. Each returned
                        // key becomes one file.
                        var bendPlots = await _plotRenderer.RenderBendPlotsAsync(
                            bend,
                            options.PlotWidth,
                            options.PlotHeight,
                            options.IncludeAccelerometerPlots,
                            options.IncludePressurePlots,
                            options.IncludeGyroscopePlots,
                            options.IncludeTemperaturePlots,
                            cancellationToken);

                        foreach (var plot in bendPlots)
                        {
                            // Named bend_<BendNumber:D3>_<key>.jpg. A BendNumber above 999 simply
                            // prints with more digits.
                            await File.WriteAllBytesAsync(
                                Path.Combine(plotsDir, $"bend_{bend.BendNumber:D3}_{plot.Key}.jpg"),
                                plot.Value,
                                cancellationToken);
                            plotCount++;
                        }
                    }
                }

                // Step 5: Generate feature plots
                if (options.IncludeFeaturePlots && reportData.NotableFeatures?.Count > 0)
                {
                    // The block guard uses ?. so a null list skips the whole step. Inside the
                    // block NotableFeatures is known to be non-null.
                    var featuresToPlot = reportData.NotableFeatures.Where(f => !f.IsDismissed).ToList();
                    if (options.MaxFeaturePlots > 0)
                        featuresToPlot = featuresToPlot.Take(options.MaxFeaturePlots).ToList();

                    foreach (var feature in featuresToPlot)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = $"Rendering feature {feature.FeatureNumber} plots...",
                            CurrentItem = ++currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps,
                            StatusMessage = $"Feature {featuresToPlot.IndexOf(feature) + 1} of {featuresToPlot.Count}"
                        });

                        // Feature plots take no sensor flags, so the renderer alone decides which
                        // images a feature gets.
                        var featurePlots = await _plotRenderer.RenderFeaturePlotsAsync(
                            feature,
                            options.PlotWidth,
                            options.PlotHeight,
                            cancellationToken);

                        foreach (var plot in featurePlots)
                        {
                            await File.WriteAllBytesAsync(
                                Path.Combine(plotsDir, $"feature_{feature.FeatureNumber:D3}_{plot.Key}.jpg"),
                                plot.Value,
                                cancellationToken);
                            plotCount++;
                        }
                    }
                }

                // Rebuilt from the same source with the same dismissal filter as vibrationEvents
                // above. These lists are built even when vibration plots are off, because Step 9
                // searches shockEventsToPlot.
                var vibrationEventsToPlot = reportData.VibrationEvents?.Where(e => !e.IsDismissed).ToList()
                    ?? new List<VibrationEvent>();

                // Sorting by StartTime makes each shock's file number follow time order. After the
                // cap below, Step 9 searches this list with IndexOf to rebuild a shock file name.
                var shockEventsToPlot = vibrationEventsToPlot
                    .Where(e => e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock)
                    .OrderBy(e => e.StartTime)
                    .ToList();

                // Elevated zones are sorted by start time as well, and their own numbering starts
                // again at 1.
                var elevatedZonesToPlot = vibrationEventsToPlot
                    .Where(e => e.EventType == VibrationEventType.ElevatedVibration)
                    .OrderBy(e => e.StartTime)
                    .ToList();

                // Step 6: Generate vibration event plots (shock events)
                if (options.IncludeVibrationPlots)
                {
                    // Take keeps the earliest shocks by start time, not the strongest. The cap is
                    // applied only when vibration plots are enabled, and that is also the only
                    // case in which shock files exist for Step 9 to find.
                    if (options.MaxVibrationPlots > 0)
                        shockEventsToPlot = shockEventsToPlot.Take(options.MaxVibrationPlots).ToList();

                    for (var i = 0; i < shockEventsToPlot.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var shockEvent = shockEventsToPlot[i];
                        // eventNumber is the 1-based position in the sorted list, not the event's
                        // own EventNumber. The earliest plotted shock is therefore shock_001.
                        var eventNumber = i + 1;

                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = $"Rendering shock event {eventNumber} plots...",
                            CurrentItem = ++currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps,
                            StatusMessage = $"Shock event {eventNumber} of {shockEventsToPlot.Count}"
                        });

                        // Shocks and elevated zones go through the same renderer call; only the
                        // file prefix tells them apart.
                        var shockPlots = await _plotRenderer.RenderVibrationEventPlotsAsync(
                            shockEvent,
                            options.PlotWidth,
                            options.PlotHeight,
                            cancellationToken);

                        foreach (var plot in shockPlots)
                        {
                            // Written as shock_<position:D3>_<key>.jpg.
                            await File.WriteAllBytesAsync(
                                Path.Combine(plotsDir, $"shock_{eventNumber:D3}_{plot.Key}.jpg"),
                                plot.Value,
                                cancellationToken);
                            plotCount++;
                        }
                    }

                    // Generate elevated vibration zone plots
                    if (options.MaxVibrationPlots > 0)
                        elevatedZonesToPlot = elevatedZonesToPlot.Take(options.MaxVibrationPlots).ToList();

                    // Zones are numbered independently from shocks and written as
                    // vibration_<n:D3>_<key>.jpg, so shock_001 and vibration_001 can both exist.
                    for (var i = 0; i < elevatedZonesToPlot.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var elevatedZone = elevatedZonesToPlot[i];
                        var eventNumber = i + 1;

                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = $"Rendering vibration zone {eventNumber} plots...",
                            CurrentItem = ++currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps,
                            StatusMessage = $"Vibration zone {eventNumber} of {elevatedZonesToPlot.Count}"
                        });

                        var elevatedPlots = await _plotRenderer.RenderVibrationEventPlotsAsync(
                            elevatedZone,
                            options.PlotWidth,
                            options.PlotHeight,
                            cancellationToken);

                        foreach (var plot in elevatedPlots)
                        {
                            await File.WriteAllBytesAsync(
                                Path.Combine(plotsDir, $"vibration_{eventNumber:D3}_{plot.Key}.jpg"),
                                plot.Value,
                                cancellationToken);
                            plotCount++;
                        }
                    }
                }

                // Step 7: Generate AI summaries for operational conditions and vibration profile
                if (options.IncludeAISummaries && options.LlmClient != null)
                {
                    // A fresh AISummaryService is built from options.LlmClient and
                    // options.PipelineContext for each AI stage. The whole stage is skipped when
                    // no client is set or summaries are off.
                    var aiService = new PigViewAnalytics.Core.Services.AISummaryService(
                        options.LlmClient,
                        options.PipelineContext);

                    // Generate operational conditions summary (pressure + temperature)
                    if (overviewPressureData != null || overviewTempData != null)
                    {
                        // Counted as requested before the call, so both failure paths below still
                        // register as a summary that was requested but not generated.
                        aiSummariesRequested++;
                        try
                        {
                            progress?.Report(new ReportExportProgress
                            {
                                CurrentStep = "Generating AI summary for operational conditions...",
                                CurrentItem = currentStep,
                                TotalItems = totalSteps,
                                PercentComplete = currentStep * 100.0 / totalSteps
                            });

                            // Either overview image may be null here. operationalPressureData is
                            // also null when pressure plots were off in Step 2b.
                            var opResult = await aiService.GenerateOperationalConditionsSummaryAsync(
                                overviewPressureData,
                                overviewTempData,
                                operationalPressureData,
                                cancellationToken: cancellationToken);

                            // A success with a blank summary counts as a failure. The warning text
                            // falls back to "No response" when the service gave no ErrorMessage.
                            if (opResult.IsSuccess && !string.IsNullOrWhiteSpace(opResult.Summary))
                            {
                                options.AISummaries["OperationalConditions"] = opResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Operational Conditions: {opResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the AI call becomes a warning, and the export
                            // carries on. That includes a cancellation of the token. A later call
                            // that takes the token then observes the cancellation and ends the
                            // export.
                            aiWarnings.Add($"Operational Conditions: {ex.Message}");
                        }
                    }

                    // Generate vibration profile summary (accel + gyro + vibration metrics)
                    if (overviewAccelData != null || overviewGyroData != null)
                    {
                        aiSummariesRequested++;
                        try
                        {
                            progress?.Report(new ReportExportProgress
                            {
                                CurrentStep = "Generating AI summary for vibrational profile...",
                                CurrentItem = currentStep,
                                TotalItems = totalSteps,
                                PercentComplete = currentStep * 100.0 / totalSteps
                            });

                            // Build vibration data summary from pipeline sections and vibration events
                            var vibrationMetrics = BuildVibrationDataSummary(reportData);

                            // vibrationMetrics is plain text built from every non-dismissed event
                            // and all pipeline sections, whichever events were plotted.
                            var vibResult = await aiService.GenerateVibrationProfileSummaryAsync(
                                overviewAccelData,
                                overviewGyroData,
                                vibrationMetrics,
                                cancellationToken);

                            if (vibResult.IsSuccess && !string.IsNullOrWhiteSpace(vibResult.Summary))
                            {
                                options.AISummaries["VibrationProfile"] = vibResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Vibrational Profile: {vibResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            aiWarnings.Add($"Vibrational Profile: {ex.Message}");
                        }
                    }
                }
                // Step 7b: Generate speed profile plots
                if (reportData.SpeedProfile != null && reportData.SpeedProfile.SpeedSegments.Count > 0)
                {
                    // Speed plots are rendered whenever the profile has segments. No option flag
                    // controls them, and they add nothing to totalSteps.
                    progress?.Report(new ReportExportProgress
                    {
                        CurrentStep = "Rendering speed profile plots...",
                        CurrentItem = currentStep,
                        TotalItems = totalSteps,
                        PercentComplete = currentStep * 100.0 / totalSteps
                    });

                    // The full stoppage list is passed, with no dismissal filter.
                    var speedPlots = await _plotRenderer.RenderSpeedProfilePlotsAsync(
                        reportData.SpeedProfile,
                        reportData.DataStartTime,
                        reportData.DataEndTime,
                        options.PlotWidth,
                        options.PlotHeight,
                        reportData.Stoppages,
                        cancellationToken);

                    foreach (var plot in speedPlots)
                    {
                        // Saved with the overview_ prefix, so a "speed" key becomes
                        // overview_speed.jpg. That is the file Step 9 reads back.
                        await File.WriteAllBytesAsync(
                            Path.Combine(plotsDir, $"overview_{plot.Key}.jpg"),
                            plot.Value,
                            cancellationToken);
                        plotCount++;
                    }

                    // Generate dedicated speed AI summary using actual speed data (not pressure/accel)
                    if (options.IncludeAISummaries && options.LlmClient != null &&
                        speedPlots.TryGetValue("speed", out var speedData))
                    {
                        // Attempted only when the renderer returned a "speed" key. Those bytes go
                        // straight to the AI without a trip through disk.
                        aiSummariesRequested++;
                        progress?.Report(new ReportExportProgress
                        {
                            CurrentStep = "Generating AI summary for speed profile...",
                            CurrentItem = currentStep,
                            TotalItems = totalSteps,
                            PercentComplete = currentStep * 100.0 / totalSteps
                        });

                        try
                        {
                            var aiService = new PigViewAnalytics.Core.Services.AISummaryService(options.LlmClient, options.PipelineContext);
                            var speedResult = await aiService.GenerateSpeedProfileSummaryAsync(speedData, cancellationToken);
                            if (speedResult.IsSuccess && !string.IsNullOrWhiteSpace(speedResult.Summary))
                            {
                                options.AISummaries["SpeedProfile"] = speedResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Speed Profile: {speedResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            aiWarnings.Add($"Speed Profile: {ex.Message}");
                        }
                    }
                }

                // Step 7c: Generate pressure detail plots for Launch/Receive operations (AFTER AI report)
                // Launch pressure plot: 5-minute window centred on the end of the launcher stoppage
                // Receive pressure plot: 5-minute window centred on the start of the receiver stoppage
                if (options.IncludePressurePlots)
                {
                    // Same launcher and receiver selection as Step 2b. It is repeated here so the
                    // detail plots are produced even when overview plots are disabled.
                    var launcher = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
                    var receiver = reportData.Stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);

                    var launchCenterTime = launcher?.EndTime ?? reportData.DataStartTime;
                    var receiveCenterTime = receiver?.StartTime ?? reportData.DataEndTime;

                    progress?.Report(new ReportExportProgress
                    {
                        CurrentStep = "Rendering pressure detail plots...",
                        CurrentItem = currentStep,
                        TotalItems = totalSteps,
                        PercentComplete = currentStep * 100.0 / totalSteps
                    });

                    // Save the operational pressure plot rendered in Step 2b (if it was created)
                    if (operationalPressureData != null && operationalPressureData.Length > 0)
                    {
                        // This is the only place the operational plot reaches disk. Step 9 reads
                        // this file, not the in-memory bytes.
                        await File.WriteAllBytesAsync(Path.Combine(plotsDir, "pressure_operational.jpg"), operationalPressureData, cancellationToken);
                        plotCount++;
                    }

                    // Launch pressure plot: ±2.5 minutes around launcher stoppage to show detail
                    var launchCenter = launcher?.EndTime ?? launchCenterTime;
                    // A five-minute window centred on the launcher end. Example: a launcher end of
                    // 08:15:00 gives 08:12:30 to 08:17:30. With no launcher the window is centred
                    // on the data start, so half of it lies before the data.
                    var launchStart = launchCenter.AddMinutes(-2.5);
                    var launchEnd = launchCenter.AddMinutes(2.5);
                    var launchPressure = await _plotRenderer.RenderPressurePlotAsync(
                        launchStart, launchEnd,
                        options.PlotWidth, options.PlotHeight,
                        cancellationToken: cancellationToken);
                    // A null or empty render produces neither a file nor a plot count.
                    if (launchPressure != null && launchPressure.Length > 0)
                    {
                        await File.WriteAllBytesAsync(Path.Combine(plotsDir, "pressure_launch.jpg"), launchPressure, cancellationToken);
                        plotCount++;
                    }

                    // Receive pressure plot: ±2.5 minutes around receiver stoppage to show detail
                    var receiveCenter = receiver?.StartTime ?? receiveCenterTime;
                    // Example: a receiver start of 14:20:00 gives 14:17:30 to 14:22:30. With no
                    // receiver the window is centred on the data end.
                    var receiveStart = receiveCenter.AddMinutes(-2.5);
                    var receiveEnd = receiveCenter.AddMinutes(2.5);
                    var receivePressure = await _plotRenderer.RenderPressurePlotAsync(
                        receiveStart, receiveEnd,
                        options.PlotWidth, options.PlotHeight,
                        cancellationToken: cancellationToken);
                    if (receivePressure != null && receivePressure.Length > 0)
                    {
                        await File.WriteAllBytesAsync(Path.Combine(plotsDir, "pressure_receive.jpg"), receivePressure, cancellationToken);
                        plotCount++;
                    }
                }

                // Step 8: Generate AI summaries for overview charts (AFTER overview charts are rendered)
                if (options.IncludeAISummaries && options.LlmClient != null)
                {
                    var aiService = new PigViewAnalytics.Core.Services.AISummaryService(
                        options.LlmClient,
                        options.PipelineContext);

                    // Generate stoppage overview summary
                    var stoppagesList = stoppagesToProcess.Where(s => s.Classification == StoppageType.Stoppage).ToList();
                    // Only stoppages classified as Stoppage are taken, and they come from the
                    // already capped stoppagesToProcess. Launcher and receiver stops are left out
                    // of this summary, and so are stoppages beyond MaxStoppagePlots.
                    if (stoppagesList.Count > 0)
                    {
                        aiSummariesRequested++;
                        try
                        {
                            progress?.Report(new ReportExportProgress
                            {
                                CurrentStep = "Generating AI summary for stoppage overview...",
                                CurrentItem = currentStep,
                                TotalItems = totalSteps,
                                PercentComplete = currentStep * 100.0 / totalSteps
                            });

                            var stoppageContext = BuildStoppageOverviewContext(stoppagesList, reportData);
                            var stoppageResult = await aiService.GenerateStoppageOverviewSummaryAsync(
                                stoppageContext,
                                cancellationToken);

                            if (stoppageResult.IsSuccess && !string.IsNullOrWhiteSpace(stoppageResult.Summary))
                            {
                                options.AISummaries["StoppageOverview"] = stoppageResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Stoppage Overview: {stoppageResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            aiWarnings.Add($"Stoppage Overview: {ex.Message}");
                        }
                    }

                    // Generate bend overview summary
                    var visibleBends = reportData.Bends.Where(b => !b.IsDismissed).ToList();
                    // Uses all non-dismissed bends, not the MaxBendPlots-capped list that Step 4
                    // plotted.
                    if (visibleBends.Count > 0)
                    {
                        aiSummariesRequested++;
                        try
                        {
                            progress?.Report(new ReportExportProgress
                            {
                                CurrentStep = "Generating AI summary for bend overview...",
                                CurrentItem = currentStep,
                                TotalItems = totalSteps,
                                PercentComplete = currentStep * 100.0 / totalSteps
                            });

                            var bendContext = BuildBendOverviewContext(visibleBends, reportData);
                            var bendResult = await aiService.GenerateBendOverviewSummaryAsync(
                                bendContext,
                                cancellationToken);

                            if (bendResult.IsSuccess && !string.IsNullOrWhiteSpace(bendResult.Summary))
                            {
                                options.AISummaries["BendOverview"] = bendResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Bend Overview: {bendResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            aiWarnings.Add($"Bend Overview: {ex.Message}");
                        }
                    }

                    // Generate notable features overview summary
                    var featuresList = reportData.NotableFeatures?.Where(f => !f.IsDismissed).ToList() ?? new List<NotableFeature>();
                    // Only HighShock events count here. Plain ShockEvent entries and elevated
                    // zones neither trigger nor feed this summary.
                    var shockEvents = reportData.VibrationEvents?.Where(v => v.EventType == VibrationEventType.HighShock && !v.IsDismissed).ToList() ?? new List<VibrationEvent>();

                    // Runs if either list has entries, so the context may describe features alone
                    // or shocks alone.
                    if (featuresList.Count > 0 || shockEvents.Count > 0)
                    {
                        aiSummariesRequested++;
                        try
                        {
                            progress?.Report(new ReportExportProgress
                            {
                                CurrentStep = "Generating AI summary for notable features...",
                                CurrentItem = currentStep,
                                TotalItems = totalSteps,
                                PercentComplete = currentStep * 100.0 / totalSteps
                            });

                            var featuresContext = BuildNotableFeaturesOverviewContext(featuresList, shockEvents, reportData);
                            var featuresResult = await aiService.GenerateNotableFeaturesOverviewSummaryAsync(
                                featuresContext,
                                cancellationToken);

                            if (featuresResult.IsSuccess && !string.IsNullOrWhiteSpace(featuresResult.Summary))
                            {
                                options.AISummaries["NotableFeaturesOverview"] = featuresResult.Summary;
                                aiSummariesGenerated++;
                            }
                            else
                            {
                                aiWarnings.Add($"Notable Features: {featuresResult.ErrorMessage ?? "No response"}");
                            }
                        }
                        catch (Exception ex)
                        {
                            aiWarnings.Add($"Notable Features: {ex.Message}");
                        }
                    }
                }

                // Step 9: Generate comprehensive Pig Performance Summary (Combined AI review of all sensors)
                if (options.IncludeAISummaries && options.LlmClient != null)
                {
                    // Requested whenever an LLM client is configured, even if no plot files exist.
                    // Every image argument may then be null.
                    aiSummariesRequested++;
                    progress?.Report(new ReportExportProgress
                    {
                        CurrentStep = "Generating Pig Performance Summary (AI analysis)...",
                        CurrentItem = currentStep,
                        TotalItems = totalSteps,
                        PercentComplete = currentStep * 100.0 / totalSteps
                    });

                    try
                    {
                        // Load sensor plot images from disk
                        byte[]? speedData = null;
                        byte[]? accelData = null;
                        byte[]? pressureData = null;
                        byte[]? gyroData = null;

                        // Images are read back from disk, so this stage depends on Steps 2, 7b and
                        // 7c having written them first. A missing file just leaves its argument
                        // null.
                        var speedPath = Path.Combine(plotsDir, "overview_speed.jpg");
                        if (File.Exists(speedPath))
                            speedData = await File.ReadAllBytesAsync(speedPath, cancellationToken);

                        var accelPath = Path.Combine(plotsDir, "overview_accel.jpg");
                        if (File.Exists(accelPath))
                            accelData = await File.ReadAllBytesAsync(accelPath, cancellationToken);

                        var pressurePath = Path.Combine(plotsDir, "pressure_operational.jpg");
                        if (File.Exists(pressurePath))
                            pressureData = await File.ReadAllBytesAsync(pressurePath, cancellationToken);

                        var gyroPath = Path.Combine(plotsDir, "overview_gyro.jpg");
                        if (File.Exists(gyroPath))
                            gyroData = await File.ReadAllBytesAsync(gyroPath, cancellationToken);

                        // Load event sensor plots: up to 3 largest stoppages and up to 3 highest magnitude shocks
                        var eventPlots = new List<byte[]>();
                        // Takes up to three mid-run stoppages from the capped list, longest first.
                        // Only their _accel plot is used, and only if Step 3 wrote it.
                        var largestStoppages = stoppagesToProcess
                            .Where(s => s.Classification == StoppageType.Stoppage)
                            .OrderByDescending(s => s.Duration)
                            .Take(3);

                        foreach (var stoppage in largestStoppages)
                        {
                            var stoppageAccelPath = Path.Combine(plotsDir, $"stoppage_{stoppage.StoppageNumber:D3}_accel.jpg");
                            if (File.Exists(stoppageAccelPath))
                            {
                                var plot = await File.ReadAllBytesAsync(stoppageAccelPath, cancellationToken);
                                if (plot.Length > 0) eventPlots.Add(plot);
                            }
                        }

                        // Ranked by RawPeakMagnitude when it is positive, otherwise by
                        // PeakMagnitude. Example: a raw value of 0 with a peak of 12.3 ranks as
                        // 12.3. Only HighShock events qualify.
                        var topVibrationEvents = (reportData.VibrationEvents ?? new List<VibrationEvent>())
                            .Where(v => v.EventType == VibrationEventType.HighShock && !v.IsDismissed)
                            .OrderByDescending(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude)
                            .Take(3);

                        // Step 6 numbers the shock files by position in its start-time-sorted list
                        // of plotted shocks; a shock that was not plotted has no file.
                        foreach (var evt in topVibrationEvents)
                        {
                            // For an event missing from shockEventsToPlot, IndexOf returns -1 and
                            // the name becomes shock_000_accel.jpg. Numbering starts at 1, so no
                            // such file exists and the event is skipped.
                            var vibPath = Path.Combine(plotsDir, $"shock_{shockEventsToPlot.IndexOf(evt) + 1:D3}_accel.jpg");
                            if (File.Exists(vibPath))
                            {
                                var plot = await File.ReadAllBytesAsync(vibPath, cancellationToken);
                                if (plot.Length > 0) eventPlots.Add(plot);
                            }
                        }

                        // Build detailed context from report data
                        var performanceContext = BuildDetailedPerformanceContext(reportData, options);

                        // Generate the comprehensive summary (includes speed profile data)
                        var aiService = new PigViewAnalytics.Core.Services.AISummaryService(options.LlmClient, options.PipelineContext);
                        // eventPlots is passed as null, not as an empty list, when no stoppage or
                        // shock image was found.
                        var performanceResult = await aiService.GeneratePigPerformanceSummaryAsync(
                            speedData,
                            accelData,
                            pressureData,
                            gyroData,
                            eventPlots.Count > 0 ? eventPlots : null,
                            performanceContext,
                            cancellationToken);

                        if (performanceResult.IsSuccess && !string.IsNullOrWhiteSpace(performanceResult.Summary))
                        {
                            options.AISummaries["PigPerformanceSummary"] = performanceResult.Summary;
                            aiSummariesGenerated++;
                        }
                        else
                        {
                            // Track failure for error reporting
                            aiWarnings.Add($"Pig Performance Summary: {performanceResult.ErrorMessage ?? "No response"}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log the error but continue with report generation
                        Console.WriteLine($"[REPORT-EXPORT] Pig Performance Summary generation failed: {ex.Message}");
                        aiWarnings.Add($"Pig Performance Summary: {ex.Message}");
                    }
                }

                // Step 11: Create HTML report
                progress?.Report(new ReportExportProgress
                {
                    CurrentStep = "Generating HTML report...",
                    CurrentItem = ++currentStep,
                    TotalItems = totalSteps,
                    PercentComplete = currentStep * 100.0 / totalSteps
                });

                // The builder receives options only after every AI stage has written its entry
                // into options.AISummaries. This call therefore has to stay after Steps 7 to 9.
                var htmlContent = new HtmlReportBuilder().BuildReport(reportData, options);
                var sanitizedProjectName = string.Join("_", reportData.ProjectName.Split(Path.GetInvalidFileNameChars()));
                // Takes a fresh timestamp. It can differ from the one in the folder name when the
                // export crosses a second boundary.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                var htmlFileName = $"{sanitizedProjectName}_{timestamp}.html";
                var htmlPath = Path.Combine(baseDir, htmlFileName);

                // The HTML file sits at the folder root, next to assets and data.
                await File.WriteAllTextAsync(htmlPath, htmlContent, cancellationToken);

                // Write CSS file
                await File.WriteAllTextAsync(
                    Path.Combine(baseDir, "assets", "style.css"),
                    HtmlReportBuilder.GetStylesheet(),
                    cancellationToken);

                // Step 12: Copy logo if provided
                if (options.LogoData != null && options.LogoData.Length > 0)
                {
                    // Logos and the equipment image are written only when their byte arrays are
                    // non-empty. Their file names are fixed, so each export holds at most one of
                    // each.
                    await File.WriteAllBytesAsync(
                        Path.Combine(baseDir, "assets", "logo.png"),
                        options.LogoData,
                        cancellationToken);
                }

                // Copy client logo if provided
                if (options.ClientLogoData != null && options.ClientLogoData.Length > 0)
                {
                    await File.WriteAllBytesAsync(
                        Path.Combine(baseDir, "assets", "client-logo.png"),
                        options.ClientLogoData,
                        cancellationToken);
                }

                // Copy pig images if provided
                for (int i = 0; i < options.PigImages.Count; i++)
                {
                    // Pig photos are written as pig-photo-1.png, pig-photo-2.png and so on, in
                    // list order. Unlike the logos they are not checked for emptiness, and
                    // PigImages itself must not be null.
                    await File.WriteAllBytesAsync(
                        Path.Combine(baseDir, "assets", $"pig-photo-{i + 1}.png"),
                        options.PigImages[i],
                        cancellationToken);
                }

                // Copy equipment image if provided
                if (options.EquipmentImageData != null && options.EquipmentImageData.Length > 0)
                {
                    await File.WriteAllBytesAsync(
                        Path.Combine(baseDir, "assets", "equipment.png"),
                        options.EquipmentImageData,
                        cancellationToken);
                }

                // Step 13: Export data.json if requested
                if (options.ExportJsonData)
                {
                    // Counted as a step, matching the extra slot CalculateTotalSteps adds when
                    // ExportJsonData is set.
                    progress?.Report(new ReportExportProgress
                    {
                        CurrentStep = "Exporting data...",
                        CurrentItem = ++currentStep,
                        TotalItems = totalSteps,
                        PercentComplete = currentStep * 100.0 / totalSteps
                    });

                    var jsonPath = Path.Combine(dataDir, "report.json");
                    var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                    // Serializes the whole ReportData with System.Text.Json default rules and
                    // indented output.
                    var jsonContent = JsonSerializer.Serialize(reportData, jsonOptions);
                    await File.WriteAllTextAsync(jsonPath, jsonContent, cancellationToken);
                }

                // Complete
                progress?.Report(new ReportExportProgress
                {
                    CurrentStep = "Export complete",
                    CurrentItem = totalSteps,
                    TotalItems = totalSteps,
                    PercentComplete = 100
                });

                // Result fields are filled only on this success path. A failed or cancelled result
                // leaves ReportPath, PlotCount, Duration and the AI fields unset.
                result.Success = true;
                result.ReportPath = htmlPath;
                result.PlotCount = plotCount;
                result.Duration = DateTime.Now - exportStartTime;
                result.AiWarnings = aiWarnings; // Track AI generation failures
                result.AiSummariesRequested = aiSummariesRequested;
                result.AiSummariesGenerated = aiSummariesGenerated;

                // Debug logging
                System.Console.WriteLine($"[REPORT-EXPORT] Export complete: {htmlPath}");
                System.Console.WriteLine($"[REPORT-EXPORT] Generated {plotCount} plots in {result.Duration.TotalSeconds:F1}s");
            }
            catch (OperationCanceledException)
            {
                // Catches cancellations raised by ThrowIfCancellationRequested and by the
                // token-aware file and render calls. It does not catch ones already swallowed
                // inside the AI try blocks.
                result.Success = false;
                result.ErrorMessage = "Export was cancelled";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                System.Console.WriteLine($"[REPORT-EXPORT] Error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Builds &lt;baseDir&gt;/&lt;project&gt;/&lt;project&gt;_&lt;yyyy-MM-dd_HHmmss&gt; and
        /// creates it along with any missing parents. Two exports of the same project in the same
        /// second resolve to the same folder. Example: project "North Line" exported at 09:05:07
        /// gives a folder named "North Line_&lt;date&gt;_090507" inside "North Line".
        /// </summary>
        private string CreateReportDirectory(string baseDir, string projectName)
        {
            // Sanitize project name to remove invalid characters
            var sanitizedName = string.Join("_", projectName.Split(Path.GetInvalidFileNameChars()));
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            var reportName = $"{sanitizedName}_{timestamp}";
            var reportDir = Path.Combine(baseDir, sanitizedName, reportName);
            Directory.CreateDirectory(reportDir);
            return reportDir;
        }

        /// <summary>
        /// Keeps non-dismissed stoppages in their list order, all classifications included. When
        /// MaxStoppagePlots is positive it returns only the first N. Example: 12 visible stoppages
        /// with a cap of 10 return the first 10 in list order, not the 10 longest.
        /// </summary>
        private List<Stoppage> GetStoppagesToProcess(List<Stoppage> stoppages, ReportExportOptions options)
        {
            // Filter out dismissed stoppages and apply max limit
            var filtered = stoppages.FindAll(s => !s.IsDismissed);

            if (options.MaxStoppagePlots > 0 && filtered.Count > options.MaxStoppagePlots)
            {
                return filtered.GetRange(0, options.MaxStoppagePlots);
            }

            return filtered;
        }

        /// <summary>
        /// Example: overview on, 4 stoppages, 2 bends, 0 features, 3 vibration plots and JSON on
        /// give 2 + 1 + 4 + 2 + 3 + 1 = 13. ExportReportAsync advances the counter to 12, with the
        /// HTML step as the 11th, and its final report jumps to 13 of 13 at 100%.
        /// </summary>
        private int CalculateTotalSteps(ReportExportOptions options, int stoppageCount, int bendCount = 0, int featureCount = 0, int vibrationCount = 0)
        {
            // Starting at 2 means the result is never below 2. The percentage divisions in
            // ExportReportAsync therefore never divide by zero.
            var steps = 2; // Directory creation and data export

            if (options.IncludeOverviewPlots)
                steps++;

            if (options.IncludeStoppagePlots)
                steps += stoppageCount;

            if (options.IncludeBendPlots && bendCount > 0)
                steps += bendCount;

            if (options.IncludeFeaturePlots && featureCount > 0)
                steps += featureCount;

            if (options.IncludeVibrationPlots && vibrationCount > 0)
                steps += vibrationCount;

            if (options.ExportJsonData)
                steps++;

            return steps;
        }

        /// <summary>
        /// Returns the start of the earliest pipeline section whose MaxPressurePsi reaches 90% of
        /// the highest section maximum. defaultStart is used only when no section reports a
        /// positive pressure.
        /// </summary>
        private DateTime FindPressureStabilizationTime(ReportData reportData, DateTime defaultStart)
        {
            var speedSegments = reportData.PipelineSections
                .Where(s => s.MaxPressurePsi.HasValue && s.MaxPressurePsi > 0)
                .ToList();

            if (speedSegments.Count == 0)
                return defaultStart;

            // Example: sections in time order with maxima of 500, 920 and 1000 psi give a
            // threshold of 900. The second section is the first to reach it, so its StartTime is
            // returned. It can fall before defaultStart.
            var maxPressure = speedSegments.Max(s => s.MaxPressurePsi!.Value);
            var threshold = maxPressure * 0.9;

            var stabilizationSection = speedSegments
                .OrderBy(s => s.StartTime)
                .FirstOrDefault(s => s.MaxPressurePsi >= threshold);

            return stabilizationSection?.StartTime ?? defaultStart;
        }

        /// <summary>
        /// Produces plain text lines for the vibration profile AI prompt: section statistics when
        /// sections exist, then event counts. It adds a fixed sentence when no non-dismissed events
        /// remain.
        /// </summary>
        private string BuildVibrationDataSummary(ReportData reportData)
        {
            var sb = new System.Text.StringBuilder();

            var sections = reportData.PipelineSections;
            var events = reportData.VibrationEvents?.Where(e => !e.IsDismissed).ToList() ?? new List<VibrationEvent>();

            if (sections.Count > 0)
            {
                // Calculate statistics from pipeline sections
                var baselines = sections.Where(s => s.MedianAccelerometerG > 0).ToList();
                // The > 0 filter also drops sections with no median, because a lifted comparison
                // with null is false. Example: medians of 0.01, 0.03 and null give an average of
                // 0.0200g and a maximum of 0.0300g. With no valid medians both read 0.
                double avgBaseline = baselines.Count > 0 ? baselines.Average(s => s.MedianAccelerometerG!.Value) : 0;
                double maxBaseline = baselines.Count > 0 ? baselines.Max(s => s.MedianAccelerometerG!.Value) : 0;
                // Every section is either rough or smooth here, so the two counts always add up to
                // sections.Count.
                var roughCount = sections.Count(s => s.IsRoughSection);
                var smoothCount = sections.Count - roughCount;

                sb.AppendLine($"Pipeline sections analyzed: {sections.Count}");
                sb.AppendLine($"Average baseline vibration: {avgBaseline:F4}g");
                sb.AppendLine($"Maximum baseline vibration: {maxBaseline:F4}g");
                sb.AppendLine($"Smooth sections: {smoothCount}, Rough sections: {roughCount}");
            }

            if (events.Count > 0)
            {
                var shockEvents = events.Where(e => e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock).ToList();
                var highImpactCount = events.Count(e => e.EventType == VibrationEventType.HighShock);
                var elevatedCount = events.Count(e => e.EventType == VibrationEventType.ElevatedVibration);
                // Max cannot throw here because events is non-empty. The peak prefers
                // RawPeakMagnitude when it is positive, otherwise PeakMagnitude.
                var maxPeakObserved = events.Max(e => e.RawPeakMagnitude > 0 ? e.RawPeakMagnitude : e.PeakMagnitude);

                sb.AppendLine($"Total vibration events: {events.Count}");
                sb.AppendLine($"Shock events: {shockEvents.Count} (including {highImpactCount} high severity)");
                sb.AppendLine($"Elevated vibration zones: {elevatedCount}");
                sb.AppendLine($"Maximum peak G-force: {maxPeakObserved:F1}g");
            }
            else
            {
                sb.AppendLine("No significant vibration events detected.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds detailed context about the pig performance for AI analysis, including speed profile.
        /// </summary>
        private string BuildDetailedPerformanceContext(ReportData reportData, ReportExportOptions options)
        {
            // Helper function to format distance in miles
            string FormatMiles(double? distanceFeet)
            {
                // Converts feet to miles at 5280 ft per mile with two decimals. For example, 7920
                // ft gives "1.50 mi", and a missing distance gives "N/A".
                if (!distanceFeet.HasValue) return "N/A";
                var miles = distanceFeet.Value / 5280.0;
                return $"{miles:F2} mi";
            }

            var sb = new StringBuilder();

            // GAUGE PLATE CONTEXT (if this was a gauge pig run)
            if (options.GaugePlateStatus != GaugePlateStatus.NotApplicable)
            {
                // Any status other than NotApplicable gets this heading. A value outside the four
                // listed cases gets the heading with no detail lines.
                sb.AppendLine("## ⚠️ GAUGE PIG RUN - CRITICAL CONTEXT");

                switch (options.GaugePlateStatus)
                {
                    case GaugePlateStatus.NoDamage:
                        sb.AppendLine("Gauge Plate Status: NO DAMAGE observed after retrieval");
                        sb.AppendLine("Analysis focus: Confirm clean run, note any close calls or high-risk areas");
                        break;
                    case GaugePlateStatus.MinorDeflection:
                        sb.AppendLine("Gauge Plate Status: MINOR DEFLECTION detected after retrieval");
                        sb.AppendLine("Analysis focus: Identify the likely contact point - look for subtle shock or tight restriction");
                        break;
                    case GaugePlateStatus.ModerateDamage:
                        sb.AppendLine("Gauge Plate Status: MODERATE DAMAGE (bent/deformed) after retrieval");
                        sb.AppendLine("Analysis focus: Locate the damage event - look for significant impact, analyze preceding conditions");
                        break;
                    case GaugePlateStatus.SevereDamage:
                        sb.AppendLine("Gauge Plate Status: SEVERE DAMAGE (broken) after retrieval");
                        sb.AppendLine("Analysis focus: PRIORITY - Pinpoint the failure location, identify the catastrophic event, check for secondary impacts");
                        break;
                }
                sb.AppendLine();
            }

            // RUN SUMMARY
            sb.AppendLine("## RUN METRICS");
            sb.AppendLine("NOTE: All distances are in MILES");
            // The TimeSpan hh specifier is only the hours component, so a run of a day or more
            // prints without its days. For example, 26 hours shows as 02:00:00.
            sb.AppendLine($"Duration: {reportData.DataDuration:hh\\:mm\\:ss}");
            sb.AppendLine($"Start: {reportData.DataStartTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"End: {reportData.DataEndTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Welds Detected: {reportData.WeldCount:N0}");

            // Calculate approximate distance from speed profile joint length
            var speedProfile = reportData.SpeedProfile;
            if (speedProfile != null)
            {
                if (speedProfile.HasRealUnits && speedProfile.JointLengthFeet.HasValue)
                {
                    // Distance is weld count times joint length, given only when the profile has
                    // real units. Example: 1000 welds × 40 ft = 40000 ft ≈ 7.58 miles.
                    var estimatedDistanceFeet = reportData.WeldCount * speedProfile.JointLengthFeet.Value;
                    // Convert to miles
                    var estimatedMiles = estimatedDistanceFeet / 5280.0;
                    sb.AppendLine($"Est. Total Distance: {estimatedMiles:F2} miles");
                    sb.AppendLine($"Joint Length: {speedProfile.JointLengthFeet:F0} ft");
                }
                if (speedProfile.AverageSpeedMph.HasValue)
                    sb.AppendLine($"Avg Speed: {speedProfile.AverageSpeedMph:F1} MPH");
                if (speedProfile.MaxSpeedMph.HasValue)
                    sb.AppendLine($"Max Speed: {speedProfile.MaxSpeedMph:F1} MPH");
                if (speedProfile.MinSpeedMph.HasValue)
                    sb.AppendLine($"Min Speed: {speedProfile.MinSpeedMph:F1} MPH");
            }

            // STOPPAGES (Mid-Run)
            var midRunStoppages = reportData.Stoppages
                .Where(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed)
                .OrderByDescending(s => s.Duration)
                .ToList();

            // midRunStoppages excludes dismissed stoppages and is sorted longest first. The QUICK
            // ASSESSMENT relies on that order when it takes First() as the longest stoppage.
            sb.AppendLine("\n## STOPPAGES");
            sb.AppendLine($"Total Mid-Run Stoppages: {midRunStoppages.Count}");
            sb.AppendLine($"Total Stopped Time: {reportData.TotalStoppageTime:hh\\:mm\\:ss}");
            sb.AppendLine($"Stoppage Percentage: {reportData.StoppagePercentage:F1}%");

            if (midRunStoppages.Any())
            {
                sb.AppendLine("\n| # | Time | Mile Marker | Duration | Pressure |");
                sb.AppendLine("|---|------|-------------|----------|----------|");

                // Only the ten longest are listed. The mm\:ss format drops hours, so 1 h 05 min 30
                // s prints as 05:30.
                foreach (var s in midRunStoppages.Take(10))
                {
                    // The null-conditional call gives null when there is no speed profile, and
                    // FormatMiles then prints "N/A".
                    var distAtStoppage = speedProfile?.GetDistanceAtTime(s.StartTime);

                    var pressure = s.AveragePressure.HasValue ? $"{s.AveragePressure:F0} {reportData.PressureUnit}" : "N/A";

                    sb.AppendLine($"| {s.StoppageNumber} | {s.StartTime:HH:mm:ss} | {FormatMiles(distAtStoppage)} | {s.Duration:mm\\:ss} | {pressure} |");
                }

                if (midRunStoppages.Count > 10)
                    sb.AppendLine($"... and {midRunStoppages.Count - 10} more stoppages");
            }

            // SHOCK EVENTS (Displayed as High Shock events in UI)
            var shockEvents = (reportData.VibrationEvents ?? new List<VibrationEvent>())
                .Where(e => !e.IsDismissed)
                .ToList();

            // shockEvents holds every non-dismissed event of all types. It is split here into
            // HighShock, ShockEvent and ElevatedVibration tables, each ranked on its own key.
            var highShockEvents = shockEvents
                .Where(v => v.EventType == VibrationEventType.HighShock)
                .OrderByDescending(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude)
                .ToList();

            sb.AppendLine("\n## HIGH SHOCK EVENTS");
            sb.AppendLine($"Total High Shock Events: {highShockEvents.Count}");

            if (highShockEvents.Any())
            {
                sb.AppendLine("\n| # | Time | Mile Marker | Peak G | Duration | Near Bend? |");
                sb.AppendLine("|---|------|-------------|--------|----------|------------|");

                foreach (var evt in highShockEvents.Take(10))
                {
                    var distAtEvent = speedProfile?.GetDistanceAtTime(evt.StartTime);

                    // Same peak choice as everywhere else: RawPeakMagnitude when positive,
                    // otherwise PeakMagnitude. Duration is shown in whole milliseconds.
                    var peak = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;
                    var nearBend = evt.NearestBendNumber.HasValue ? $"Bend #{evt.NearestBendNumber}" : "No";

                    sb.AppendLine($"| {evt.EventNumber} | {evt.StartTime:HH:mm:ss} | {FormatMiles(distAtEvent)} | {peak:F1}g | {evt.Duration.TotalMilliseconds:F0}ms | {nearBend} |");
                }
            }

            // All Shock Events - Generic shock events below High Shock threshold
            var shockOnlyEvents = shockEvents
                .Where(v => v.EventType == VibrationEventType.ShockEvent)
                .OrderByDescending(v => v.RawPeakMagnitude > 0 ? v.RawPeakMagnitude : v.PeakMagnitude)
                .ToList();

            sb.AppendLine("\n## SHOCK EVENTS");
            sb.AppendLine($"Total Shock Events: {shockOnlyEvents.Count}");

            if (shockOnlyEvents.Any())
            {
                sb.AppendLine("\n| # | Time | Mile Marker | Peak G | Duration |");
                sb.AppendLine("|---|------|-------------|--------|----------|");

                // Ordinary shocks get at most eight rows, against ten for the other tables,
                // followed by a count of the rest.
                foreach (var evt in shockOnlyEvents.Take(8))
                {
                    var distAtEvent = speedProfile?.GetDistanceAtTime(evt.StartTime);

                    var peak = evt.RawPeakMagnitude > 0 ? evt.RawPeakMagnitude : evt.PeakMagnitude;

                    sb.AppendLine($"| {evt.EventNumber} | {evt.StartTime:HH:mm:ss} | {FormatMiles(distAtEvent)} | {peak:F1}g | {evt.Duration.TotalMilliseconds:F0}ms |");
                }

                if (shockOnlyEvents.Count > 8)
                    sb.AppendLine($"... and {shockOnlyEvents.Count - 8} more shock events");
            }

            // ELEVATED VIBRATION ZONES
            var elevatedZones = shockEvents
                .Where(v => v.EventType == VibrationEventType.ElevatedVibration)
                .OrderByDescending(v => v.Duration)
                .ToList();

            // Zones are ranked by duration, longest first, and each row shows ElevationPercent
            // with a leading plus sign.
            sb.AppendLine("\n## ELEVATED VIBRATION ZONES (Potential Debris/Rough Areas)");
            sb.AppendLine($"Total Zones: {elevatedZones.Count}");

            if (elevatedZones.Any())
            {
                sb.AppendLine("\n| # | Start Time | Mile Marker | Duration | Elevation % | Peak G |");
                sb.AppendLine("|---|------------|-------------|----------|-------------|--------|");

                foreach (var zone in elevatedZones.Take(10))
                {
                    var distAtZone = speedProfile?.GetDistanceAtTime(zone.StartTime);

                    var peak = zone.RawPeakMagnitude > 0 ? zone.RawPeakMagnitude : zone.PeakMagnitude;

                    sb.AppendLine($"| {zone.EventNumber} | {zone.StartTime:HH:mm:ss} | {FormatMiles(distAtZone)} | {zone.Duration.TotalSeconds:F1}s | +{zone.ElevationPercent:F0}% | {peak:F1}g |");
                }

                if (elevatedZones.Count > 10)
                    sb.AppendLine($"... and {elevatedZones.Count - 10} more zones");
            }

            // NOTABLE FEATURES
            var notableFeatures = (reportData.NotableFeatures ?? new List<NotableFeature>())
                .OrderBy(f => f.Timestamp)
                .ToList();

            // Features here are not filtered by IsDismissed and are listed in time order, unlike
            // the severity-ranked tables. At most 15 rows are written.
            sb.AppendLine("\n## NOTABLE FEATURES");
            sb.AppendLine($"Total Features: {notableFeatures.Count}");

            if (notableFeatures.Any())
            {
                sb.AppendLine("\n| # | Time | Mile Marker | Type | Description |");
                sb.AppendLine("|---|------|-------------|------|-------------|");

                foreach (var feature in notableFeatures.Take(15))
                {
                    var distAtFeature = speedProfile?.GetDistanceAtTime(feature.Timestamp);

                    // Descriptions over 50 characters are cut to 47 plus "...", so a 60-character
                    // text becomes exactly 50 characters. A null description prints as empty.
                    var desc = feature.Description?.Length > 50
                        ? feature.Description.Substring(0, 47) + "..."
                        : feature.Description ?? "";

                    sb.AppendLine($"| {feature.FeatureNumber} | {feature.Timestamp:HH:mm:ss} | {FormatMiles(distAtFeature)} | {feature.FeatureType} | {desc} |");
                }
            }

            // BENDS OF INTEREST
            var problematicBends = reportData.Bends
                .Where(b => b.DifficultyLevel >= BendDifficultyLevel.Moderate || Math.Abs(b.AngleDegrees) >= 60)
                .OrderByDescending(b => b.DifficultyLevel)
                .ThenByDescending(b => Math.Abs(b.AngleDegrees))
                .ToList();

            // Bends of interest are those at DifficultyLevel Moderate or above, or turning 60° or
            // more in either direction. They are ranked by difficulty, then by absolute angle,
            // with no dismissal filter. Total Bends comes from reportData.BendCount, not from this
            // list.
            sb.AppendLine("\n## BENDS OF INTEREST");
            sb.AppendLine($"Total Bends: {reportData.BendCount}");
            sb.AppendLine($"Severe/Difficult Bends: {problematicBends.Count}");

            if (problematicBends.Any())
            {
                sb.AppendLine("\n| # | Time | Mile Marker | Angle | Difficulty | Issue |");
                sb.AppendLine("|---|------|-------------|-------|------------|-------|");

                foreach (var bend in problematicBends.Take(10))
                {
                    var distAtBend = speedProfile?.GetDistanceAtTime(bend.StartTime);
                    // The first matching cause wins: stoppage, then high shock, then nearby
                    // vibration, then a speed below 3 MPH. Example: a bend with a high shock
                    // nearby that was also slow prints "HIGH SHOCK".
                    var issue = bend.NearbyStoppageNumbers.Count > 0 ? "STOPPAGE" :
                               bend.HasHighShockNearby ? "HIGH SHOCK" :
                               bend.NearbyVibrationEventNumbers.Count > 0 ? "HIGH VIB" :
                               bend.EstimatedSpeedMph < 3 ? "SLOW" : "-";

                    sb.AppendLine($"| {bend.BendNumber} | {bend.StartTime:HH:mm:ss} | {FormatMiles(distAtBend)} | {bend.AngleClass}° | {bend.DifficultyLevel} | {issue} |");
                }
            }

            // DATA QUALITY / GAPS
            sb.AppendLine("\n## DATA QUALITY");
            sb.AppendLine($"Data Gaps: {reportData.DataGapCount}");
            if (reportData.DataGapCount > 0)
            {
                // Gap time is printed as minutes and seconds only, so whole hours are not shown.
                sb.AppendLine($"Total Gap Time: {reportData.TotalGapDuration:mm\\:ss}");
            }
            sb.AppendLine($"Sensors Available: Accel={reportData.HasAccelerometerData}, Gyro={reportData.HasGyroscopeData}, Pressure={reportData.HasPressureData}, Temp={reportData.HasTemperatureData}");

            // QUICK ASSESSMENT
            sb.AppendLine("\n## QUICK ASSESSMENT");
            // The event total adds only the three tabulated types. The maximum peak below is taken
            // over every non-dismissed event of any type.
            var totalShockCount = highShockEvents.Count + shockOnlyEvents.Count + elevatedZones.Count;
            sb.AppendLine($"Total Events Detected: {totalShockCount}");
            if (shockEvents.Any())
            {
                var maxPeak = shockEvents.Max(e => e.RawPeakMagnitude > 0 ? e.RawPeakMagnitude : e.PeakMagnitude);
                sb.AppendLine($"Maximum Peak G-Force: {maxPeak:F1}g");
            }
            if (midRunStoppages.Count > 0)
                sb.AppendLine($"Longest Stoppage: {midRunStoppages.First().Duration:mm\\:ss} at {midRunStoppages.First().StartTime:HH:mm:ss}");

            return sb.ToString();
        }

        /// <summary>
        /// Builds context for stoppage overview AI summary.
        /// </summary>
        private string BuildStoppageOverviewContext(List<Stoppage> midRunStoppages, ReportData reportData)
        {
            // Helper function to format distance in miles
            string FormatMiles(double? distanceFeet)
            {
                // Same feet-to-miles conversion as in BuildDetailedPerformanceContext.
                if (!distanceFeet.HasValue) return "N/A";
                var miles = distanceFeet.Value / 5280.0;
                return $"{miles:F2} mi";
            }

            var sb = new StringBuilder();
            var speedProfile = reportData.SpeedProfile;

            // Stoppage statistics
            sb.AppendLine($"Total Stoppages: {midRunStoppages.Count}");
            // The totals and percentage come from reportData, while the count above covers only
            // the list passed in. The list has already been narrowed by MaxStoppagePlots and
            // classification.
            sb.AppendLine($"Total Stopped Time: {reportData.TotalStoppageTime:hh\\:mm\\:ss}");
            sb.AppendLine($"Run Duration: {reportData.DataDuration:hh\\:mm\\:ss}");
            sb.AppendLine($"Stoppage Percentage: {reportData.StoppagePercentage:F1}%");

            // Duration breakdown
            var majorStoppages = midRunStoppages.Count(s => s.Duration.TotalMinutes >= 5);
            // Each stoppage falls in exactly one bucket. Example: 4 min 59 s lands in the 1–5
            // minute bucket, labelled Minor, and exactly 5 minutes counts as Major.
            var moderateStoppages = midRunStoppages.Count(s => s.Duration.TotalMinutes >= 1 && s.Duration.TotalMinutes < 5);
            var brief = midRunStoppages.Count(s => s.Duration.TotalMinutes < 1);

            sb.AppendLine($"Major (≥5 min): {majorStoppages}");
            sb.AppendLine($"Minor (1-5 min): {moderateStoppages}");
            sb.AppendLine($"Brief (<1 min): {brief}");

            // Top stoppages with distance
            sb.AppendLine("\nStoppage Details:");
            sb.AppendLine("| # | Time | Distance | Duration | Pressure (psi) |");
            sb.AppendLine("|---|------|----------|----------|----------------|");
            // Lists the ten longest. Pressure is shown as a whole number with no unit.
            foreach (var stoppage in midRunStoppages.OrderByDescending(s => s.Duration).Take(10))
            {
                var distAtStoppage = speedProfile?.GetDistanceAtTime(stoppage.StartTime);
                var pressure = stoppage.AveragePressure.HasValue ? $"{stoppage.AveragePressure:F0}" : "N/A";
                sb.AppendLine($"| {stoppage.StoppageNumber} | {stoppage.StartTime:HH:mm:ss} | {FormatMiles(distAtStoppage)} | {stoppage.Duration:mm\\:ss} | {pressure} |");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds context for bend overview AI summary.
        /// </summary>
        private string BuildBendOverviewContext(List<Bend> visibleBends, ReportData reportData)
        {
            // Helper function to format distance in miles
            string FormatMiles(double? distanceFeet)
            {
                // Same feet-to-miles conversion as in BuildDetailedPerformanceContext.
                if (!distanceFeet.HasValue) return "N/A";
                var miles = distanceFeet.Value / 5280.0;
                return $"{miles:F2} mi";
            }

            var sb = new StringBuilder();
            var speedProfile = reportData.SpeedProfile;

            // Bend statistics
            sb.AppendLine($"Total Bends: {visibleBends.Count}");

            // The 45° test uses AngleDegrees as stored, without Math.Abs, while the 90° count uses
            // AngleClass. One bend can be counted in both.
            var majorBends = visibleBends.Count(b => b.AngleDegrees >= 45);
            var ninetyDegreeBends = visibleBends.Count(b => b.AngleClass == BendAngleClass.Degree90 || b.AngleClass == BendAngleClass.Greater90);
            // issueCount is the list of bends with HasIssues, not a number. Its Count is printed,
            // and it decides which table follows.
            var issueCount = visibleBends.Where(b => b.HasIssues).ToList();

            sb.AppendLine($"Major (≥45°): {majorBends}");
            sb.AppendLine($"90° Bends: {ninetyDegreeBends}");
            sb.AppendLine($"Bends with Issues: {issueCount.Count}");

            // Difficulty breakdown
            var cleanCount = visibleBends.Count(b => b.DifficultyLevel == BendDifficultyLevel.None);
            var moderateCount = visibleBends.Count(b => b.DifficultyLevel == BendDifficultyLevel.Moderate);
            var severeCount = visibleBends.Count(b => b.DifficultyLevel == BendDifficultyLevel.Severe);

            // Only None, Moderate and Severe are tallied, so bends at any other level are not
            // counted on this line.
            sb.AppendLine($"Difficulty: {cleanCount} clean, {moderateCount} moderate, {severeCount} severe");

            // Top problematic bends with distance
            if (issueCount.Count > 0)
            {
                sb.AppendLine("\nBends with Issues:");
                sb.AppendLine("| # | Time | Distance | Angle | Difficulty | Issue |");
                sb.AppendLine("|---|------|----------|-------|------------|-------|");
                foreach (var bend in issueCount.OrderByDescending(b => b.DifficultyLevel).Take(10))
                {
                    var distAtBend = speedProfile?.GetDistanceAtTime(bend.StartTime);
                    // Same precedence as the performance context, with longer labels. "Issue
                    // detected" covers bends flagged HasIssues without any of the four listed
                    // causes.
                    var issue = bend.NearbyStoppageNumbers.Count > 0 ? "Stoppage nearby" :
                               bend.HasHighShockNearby ? "High shock" :
                               bend.NearbyVibrationEventNumbers.Count > 0 ? "High vibration" :
                               bend.EstimatedSpeedMph < 3 ? "Slow passage" : "Issue detected";
                    sb.AppendLine($"| {bend.BendNumber} | {bend.StartTime:HH:mm:ss} | {FormatMiles(distAtBend)} | {bend.AngleDegrees:F0}° | {bend.DifficultyLevel} | {issue} |");
                }
            }
            else
            {
                // No issues - show top bends by angle instead
                sb.AppendLine("\nTop bends by angle:");
                sb.AppendLine("| # | Time | Distance | Angle | Difficulty |");
                sb.AppendLine("|---|------|----------|-------|------------|");
                // When no bend has issues, the five largest angles are listed instead.
                foreach (var bend in visibleBends.OrderByDescending(b => b.AngleDegrees).Take(5))
                {
                    var distAtBend = speedProfile?.GetDistanceAtTime(bend.StartTime);
                    sb.AppendLine($"| {bend.BendNumber} | {bend.StartTime:HH:mm:ss} | {FormatMiles(distAtBend)} | {bend.AngleDegrees:F0}° | {bend.DifficultyLevel} |");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds context for notable features overview AI summary.
        /// </summary>
        private string BuildNotableFeaturesOverviewContext(List<NotableFeature> notableFeatures, List<VibrationEvent> shockEvents, ReportData reportData)
        {
            // Helper function to format distance in miles
            string FormatMiles(double? distanceFeet)
            {
                // Same feet-to-miles conversion as in BuildDetailedPerformanceContext.
                if (!distanceFeet.HasValue) return "N/A";
                var miles = distanceFeet.Value / 5280.0;
                return $"{miles:F2} mi";
            }

            var sb = new StringBuilder();
            var speedProfile = reportData.SpeedProfile;

            // Feature statistics
            sb.AppendLine($"Notable Features: {notableFeatures.Count}");
            if (notableFeatures.Count > 0)
            {
                // Types other than these three are counted in the total but in none of the
                // sub-lines.
                var diameterChanges = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.DiameterChange);
                var spacingChanges = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.SpacingChange);
                var amplitudeChanges = notableFeatures.Count(f => f.FeatureType == NotableFeatureType.AmplitudeChange);

                sb.AppendLine($"  - Diameter changes: {diameterChanges}");
                sb.AppendLine($"  - Spacing changes: {spacingChanges}");
                sb.AppendLine($"  - Amplitude changes: {amplitudeChanges}");
            }

            // Shock events
            sb.AppendLine($"\nHigh Shock Events: {shockEvents.Count}");
            if (shockEvents.Count > 0)
            {
                // The caller passes only non-dismissed HighShock events, so Max runs over a
                // non-empty list of those alone.
                var maxShock = shockEvents.Max(s => s.RawPeakMagnitude > 0 ? s.RawPeakMagnitude : s.PeakMagnitude);
                sb.AppendLine($"Max shock magnitude: {maxShock:F1}g");
            }

            // Top notable features with distance
            if (notableFeatures.Count > 0)
            {
                sb.AppendLine("\nTop Notable Features:");
                sb.AppendLine("| Time | Distance | Type | Change |");
                sb.AppendLine("|------|----------|------|--------|");
                // Rank is Diameter 3, Spacing 2, anything else 1. Ties are broken by the absolute
                // AmplitudeChangePercent, falling back to SpacingChangePercent, then 0. Example: a
                // spacing feature with no amplitude value and spacing −30 sorts on 30.
                foreach (var feature in notableFeatures.OrderByDescending(f =>
                    f.FeatureType == NotableFeatureType.DiameterChange ? 3 :
                    f.FeatureType == NotableFeatureType.SpacingChange ? 2 : 1)
                    .ThenByDescending(f => Math.Abs(f.AmplitudeChangePercent ?? f.SpacingChangePercent ?? 0)).Take(5))
                {
                    var distAtFeature = speedProfile?.GetDistanceAtTime(feature.Timestamp);
                    var typeLabel = feature.FeatureType switch
                    {
                        NotableFeatureType.DiameterChange => "Diameter",
                        NotableFeatureType.SpacingChange => "Spacing",
                        NotableFeatureType.AmplitudeChange => "Amplitude",
                        _ => "Change"
                    };
                    // Spacing features with a spacing value show that value; otherwise the
                    // amplitude value is used, and "N/A" when neither exists. Positive values get
                    // a "+", negatives keep their own sign. Example: 12.4 prints "+12%" and −8
                    // prints "-8%".
                    var changeValue = feature.FeatureType == NotableFeatureType.SpacingChange && feature.SpacingChangePercent != null
                        ? $"{(feature.SpacingChangePercent > 0 ? "+" : "")}{feature.SpacingChangePercent:F0}%"
                        : (feature.AmplitudeChangePercent != null ? $"{(feature.AmplitudeChangePercent > 0 ? "+" : "")}{feature.AmplitudeChangePercent:F0}%" : "N/A");

                    sb.AppendLine($"| {feature.Timestamp:HH:mm:ss} | {FormatMiles(distAtFeature)} | {typeLabel} | {changeValue} |");
                }
            }

            // Top shock events with distance
            if (shockEvents.Count > 0)
            {
                sb.AppendLine("\nTop Shock Events:");
                sb.AppendLine("| Time | Distance | Magnitude |");
                sb.AppendLine("|------|----------|-----------|");
                // The five strongest high shocks, by the same raw-or-peak magnitude rule.
                foreach (var shock in shockEvents.OrderByDescending(s => s.RawPeakMagnitude > 0 ? s.RawPeakMagnitude : s.PeakMagnitude).Take(5))
                {
                    var distAtShock = speedProfile?.GetDistanceAtTime(shock.StartTime);
                    var magnitude = shock.RawPeakMagnitude > 0 ? shock.RawPeakMagnitude : shock.PeakMagnitude;
                    sb.AppendLine($"| {shock.StartTime:HH:mm:ss} | {FormatMiles(distAtShock)} | {magnitude:F1}g |");
                }
            }

            return sb.ToString();
        }
    }
}
