/*
 * Builds a ReportData for one pig run over a time window by running a fixed chain of analyses
 * against a BinaryDataStorage: stoppage detection, optional gyroscope filtering with bend
 * detection, optional accelerometer high-pass filtering with weld detection, then sensor
 * availability, section medians and timestamp gaps. Later stages read what earlier ones stored on
 * the report: weld detection receives the stoppages and bends, EnrichFeaturesWithWeldNumbers
 * attaches weld numbers and speeds to them, and AssessBendPerformance grades bends from stoppages,
 * vibration events and those speeds. Progress is reported as rising percentages. Failures inside
 * the analysis become entries on the report's Warnings or Errors lists rather than exceptions.
 */
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Processing;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Generates analysis reports for pig runs.
/// Populates all section report data for PDF, HTML, and other export formats.
/// </summary>
public class ReportGenerator
{
    private readonly ILogger<ReportGenerator> _logger;
    /// <summary>
    /// Typed loggers handed to the detectors and processors, which GenerateReportAsync constructs
    /// fresh on every call, so no detector state carries over between reports.
    /// </summary>
    private readonly ILogger<StoppageDetector> _stoppageLogger;
    private readonly ILogger<GyroFilterProcessor> _gyroFilterLogger;
    private readonly ILogger<AccelHighPassProcessor> _accelHighPassLogger;
    private readonly ILogger<BendDetector> _bendDetectorLogger;
    private readonly ILogger<WeldDetector> _weldDetectorLogger;
    /// <summary>
    /// May be null; it is passed unchanged to every StoppageDetector this class creates.
    /// </summary>
    private readonly StoppageDetectionConfig? _stoppageConfig;

    /// <summary>
    /// Only stores dependencies and keeps no per-report state in fields, so one instance can
    /// produce several reports.
    /// </summary>
    public ReportGenerator(
        ILogger<ReportGenerator> logger,
        ILogger<StoppageDetector> stoppageLogger,
        ILogger<GyroFilterProcessor> gyroFilterLogger,
        ILogger<AccelHighPassProcessor> accelHighPassLogger,
        ILogger<BendDetector> bendDetectorLogger,
        ILogger<WeldDetector> weldDetectorLogger,
        StoppageDetectionConfig? stoppageConfig = null)
    {
        _logger = logger;
        _stoppageLogger = stoppageLogger;
        _gyroFilterLogger = gyroFilterLogger;
        _accelHighPassLogger = accelHighPassLogger;
        _bendDetectorLogger = bendDetectorLogger;
        _weldDetectorLogger = weldDetectorLogger;
        _stoppageConfig = stoppageConfig;
    }

    /// <summary>
    /// Generate a complete analysis report with real field data.
    /// </summary>
    /// <param name="storage">Storage containing project data</param>
    /// <param name="tier">Report tier (Standard or Advanced)</param>
    /// <param name="options">Report export options</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <returns>Generated report data</returns>
    public async Task<ReportData> GenerateReportAsync(
        BinaryDataStorage storage,
        string projectName,
        DateTime startTime,
        DateTime endTime,
        ReportTier tier,
        ReportExportOptions? options = null,
        IProgress<ReportProgress>? progress = null)
    {
        // Each milestone is written both to the console with the [REPORT-GEN] prefix and to the
        // injected logger.
        Console.WriteLine($"[REPORT-GEN] Starting report generation for {projectName}, Tier: {tier}");
        Console.WriteLine($"[REPORT-GEN] Analysis range: {startTime} to {endTime}");
        _logger.LogInformation("Starting report generation for {Project}, Tier: {Tier}", projectName, tier);
        _logger.LogInformation("Analysis range: {Start} to {End}", startTime, endTime);

        // The report is created before the try block, so an exception from the storage unit
        // lookups here reaches the caller instead of being recorded in Errors.
        var report = new ReportData
        {
            ProjectName = projectName,
            DataStartTime = startTime,
            DataEndTime = endTime,
            Tier = tier,
            GeneratedAt = DateTime.UtcNow,
            PressureUnit = storage.GetPressureUnit(),
            TemperatureUnit = storage.GetTemperatureUnit()
        };

        // Any exception thrown below stops the remaining steps; the catch logs it, adds it to
        // Errors and the partially filled report is still returned.
        try
        {
            // Stoppage Detection (stoppages only - bends are separate)
            progress?.Report(new ReportProgress { CurrentStep = "Detecting stoppages...", PercentComplete = 10 });

            // Stoppage detection runs on every report regardless of options, and it must come
            // first because weld detection and bend assessment read report.Stoppages.
            var stoppageDetector = new StoppageDetector(_stoppageLogger, _stoppageConfig);
            Console.WriteLine("[REPORT-GEN] Calling DetectStoppagesAsync...");
            // The awaited result replaces report.Stoppages; StoppageCount is read back from the
            // report right after for logging and progress.
            report.Stoppages = await stoppageDetector.DetectStoppagesAsync(storage, startTime, endTime);
            Console.WriteLine($"[REPORT-GEN] DetectStoppagesAsync returned {report.StoppageCount} stoppages");

            _logger.LogInformation("Detected {Count} stoppages", report.StoppageCount);

            progress?.Report(new ReportProgress { CurrentStep = $"Found {report.StoppageCount} stoppages", PercentComplete = 30 });

            // Bend Detection (from gyroscope data)
            if (options?.IncludeBendAnalysis == true)
            {
                // options is known to be non-null inside this branch because the == true test
                // fails for a null options object.
                progress?.Report(new ReportProgress { CurrentStep = "Processing gyroscope data for bend detection...", PercentComplete = 35 });

                // Process gyro data - create filtered version if it doesn't exist
                var gyroFilterProcessor = new GyroFilterProcessor(_gyroFilterLogger);
                // The project directory is where the filter processor writes and looks for the
                // filtered gyroscope data.
                var projectDataDir = storage.GetProjectDirectory();
                var gyroCutoffHz = options.GyroCutoffFrequencyHz;

                Console.WriteLine($"[REPORT-GEN] Checking filtered gyro data ({gyroCutoffHz}Hz cutoff)...");
                progress?.Report(new ReportProgress { CurrentStep = $"Checking gyroscope filter ({gyroCutoffHz}Hz)...", PercentComplete = 40 });

                // The filter's 0–100 progress is mapped onto 35–55 overall: p = 50 gives 35 +
                // (int)10.0 = 45, p = 100 gives 55; the cast truncates fractions.
                var filterSuccess = await gyroFilterProcessor.ProcessFilteredGyroAsync(
                    storage,
                    projectDataDir,
                    gyroCutoffHz,
                    progress: new Progress<int>(p => progress?.Report(new ReportProgress { CurrentStep = $"Filtering gyroscope data ({gyroCutoffHz}Hz low-pass)...", PercentComplete = 35 + (int)(p * 0.20) })));

                // A failed filter call only records a warning; it does not leave the bend branch.
                if (!filterSuccess)
                {
                    report.Warnings.Add("Failed to process filtered gyroscope data. Bend detection skipped.");
                    Console.WriteLine($"[REPORT-GEN] WARNING: Gyro filtering failed, skipping bend detection");
                }

                // Whether bend detection runs depends on the filtered file being present, not on
                // filterSuccess, so a filtered file already on disk lets detection proceed
                // whatever the filter call returned.
                if (gyroFilterProcessor.FilteredGyroExists(projectDataDir))
                    {
                    progress?.Report(new ReportProgress { CurrentStep = "Detecting bends...", PercentComplete = 55 });

                    // After DetectBendsAsync is awaited, the detector's LastCalibration is copied
                    // onto the report, so it reflects this run's gyro bias calibration.
                    var bendDetector = new BendDetector(_bendDetectorLogger);

                    // Configure bend detection
                    var bendConfig = options.BendDetectionConfig ?? new BendDetectionConfig();

                    // Use tape measure assessment if available for diameter and speed
                    if (options.PipelineDiameterInches.HasValue)
                    {
                        // Converts the optional pipeline diameter from inches to meters, e.g. 24
                        // in × 0.0254 = 0.6096 m; without it the config's own value stays.
                        bendConfig.PipelineDiameterMeters = options.PipelineDiameterInches.Value * 0.0254; // inches to meters
                    }

                    // An explicit pig speed from options overrides whatever speed the bend config
                    // already holds.
                    if (options.EstimatedPigSpeedMps.HasValue)
                    {
                        bendConfig.EstimatedPigSpeedMps = options.EstimatedPigSpeedMps.Value;
                    }

                    Console.WriteLine($"[REPORT-GEN] Running bend detection with proper timestamps...");
                    // Bend progress 0–100 maps onto 55–70 overall, e.g. p = 40 gives 55 + 6 = 61.
                    report.Bends = await bendDetector.DetectBendsAsync(
                        storage,
                        startTime,
                        endTime,
                        bendConfig,
                        progress: new Progress<int>(p => progress?.Report(new ReportProgress { CurrentStep = $"Detecting bends...", PercentComplete = 55 + (int)(p * 0.15) })));

                    // Store gyro bias calibration for report display
                    report.GyroBiasCalibration = bendDetector.LastCalibration;

                    Console.WriteLine($"[REPORT-GEN] Bend detection complete. Found {report.BendCount} bends");

                    _logger.LogInformation("Detected {Count} bends", report.BendCount);

                    progress?.Report(new ReportProgress { CurrentStep = $"Found {report.BendCount} bends", PercentComplete = 70 });
                }
            }
            else
            {
                // When bend analysis is off, report.Bends keeps whatever ReportData starts with,
                // and that is what weld detection and bend assessment receive.
                progress?.Report(new ReportProgress { CurrentStep = "Feature detection (bend analysis not selected)...", PercentComplete = 50 });
            }

            // Weld Detection (from accelerometer data) - requires the weld analysis option
            Console.WriteLine($"[REPORT-GEN] Checking weld detection: options null={options == null}, IncludeWeldAnalysis={options?.IncludeWeldAnalysis}");
            // The weld branch is the only place welds, vibration events, weld-number enrichment
            // and bend grading are produced; skipping it leaves all of them unset.
            if (options?.IncludeWeldAnalysis == true)
            {
                Console.WriteLine($"[REPORT-GEN] Weld analysis IS ENABLED - starting weld detection...");

                // First, create high-pass filtered accelerometer data for cleaner vibration-based weld detection
                var highPassProcessor = new AccelHighPassProcessor(_accelHighPassLogger);
                var projectDataDirAccel = storage.GetProjectDirectory();
                // Falls back to a 12 Hz high-pass cutoff when no weld detection config is
                // supplied.
                var highPassCutoffHz = options.WeldDetectionConfig?.HighPassCutoffHz ?? 12.0;

                Console.WriteLine($"[REPORT-GEN] Checking high-pass accel data ({highPassCutoffHz}Hz cutoff)...");
                progress?.Report(new ReportProgress { CurrentStep = $"Checking accelerometer filter ({highPassCutoffHz}Hz)...", PercentComplete = 60 });

                // High-pass progress 0–100 is mapped onto 55–70, the same span the bend step used,
                // so the overall percentage can move back below the 60 just reported.
                var highPassSuccess = await highPassProcessor.ProcessHighPassAccelAsync(
                    storage,
                    projectDataDirAccel,
                    highPassCutoffHz,
                    progress: new Progress<int>(p => progress?.Report(new ReportProgress { CurrentStep = $"Filtering accelerometer data ({highPassCutoffHz}Hz high-pass)...", PercentComplete = 55 + (int)(p * 0.15) })));

                // A failed high-pass step only adds a warning; weld detection below still runs.
                if (!highPassSuccess)
                {
                    report.Warnings.Add("Failed to process high-pass accelerometer data. Using fallback method.");
                    Console.WriteLine($"[REPORT-GEN] High-pass processing failed - will use fallback (raw - lowpass)");
                }

                progress?.Report(new ReportProgress { CurrentStep = "Detecting welds and calculating speed profile...", PercentComplete = 75 });

                // The weld detection config may be null here and is passed as is.
                var weldDetector = new WeldDetector(_weldDetectorLogger, options.WeldDetectionConfig);

                Console.WriteLine($"[REPORT-GEN] Running weld detection...");
                // Stoppages and bends are passed in so the weld detector can take them into
                // account. This needs stoppage and bend detection to have run first.
                report.WeldDetectionResult = await weldDetector.DetectWeldsAsync(
                    storage,
                    startTime,
                    endTime,
                    report.Stoppages,
                    report.Bends);

                // EnrichFeaturesWithWeldNumbers must run before AssessBendPerformance, because the
                // slow-passage rule reads the EstimatedSpeedMph values that enrichment writes onto
                // bends.
                Console.WriteLine($"[REPORT-GEN] Weld detection complete. Found {report.WeldCount} welds");
                Console.WriteLine($"[REPORT-GEN] Vibration zones detected: {report.VibrationEventCount}");

                _logger.LogInformation("Detected {Count} welds, {VibrationCount} vibration zones",
                    report.WeldCount, report.VibrationEventCount);

                // The speed profile is only logged when present and flagged as having real units;
                // enrichment still uses it whenever it is non-null.
                if (report.SpeedProfile != null && report.SpeedProfile.HasRealUnits)
                {
                    Console.WriteLine($"[REPORT-GEN] Speed profile: Avg={report.SpeedProfile.AverageSpeedMph:F1} mph, " +
                                    $"Max={report.SpeedProfile.MaxSpeedMph:F1} mph");
                }

                // Enrich stoppages and bends with weld numbers, speed, and interval data
                EnrichFeaturesWithWeldNumbers(report);

                // "With Issues" analysis - auto-assess bend performance using nearby features
                AssessBendPerformance(report, options?.WeldDetectionConfig);

                progress?.Report(new ReportProgress { CurrentStep = $"Found {report.WeldCount} welds", PercentComplete = 85 });
            }
            else
            {
                // Without weld analysis the stoppages carry no weld references and the bends get
                // no difficulty grading.
                Console.WriteLine($"[REPORT-GEN] Weld analysis NOT enabled - SKIPPING weld detection");
                progress?.Report(new ReportProgress { CurrentStep = "Weld detection not selected...", PercentComplete = 85 });
            }

            // In this method the Advanced tier only adds this progress step; the analysis
            // performed is the same for both tiers.
            if (tier == ReportTier.Advanced)
            {
                progress?.Report(new ReportProgress { CurrentStep = "Advanced analysis...", PercentComplete = 95 });
            }

            // Check data quality: calculate median pressure/temp and identify gaps
            progress?.Report(new ReportProgress { CurrentStep = "Checking data quality...", PercentComplete = 97 });

            // Determine sensor availability, then median pressure and temperature from pipeline sections
            var availableSensors = storage.GetAllSensorFilesInProject()
                .Select(s => s.SensorType)
                .ToHashSet();

            // Track which sensor types have data available
            report.HasAccelerometerData = availableSensors.Contains(Models.SensorType.AccelerometerX) ||
                                          availableSensors.Contains(Models.SensorType.AccelerometerY) ||
                                          availableSensors.Contains(Models.SensorType.AccelerometerZ);
            // Availability flags come from the sensor files present in the project, independent of
            // which analyses were selected; any one axis is enough to mark a sensor family
            // present.
            report.HasGyroscopeData = availableSensors.Contains(Models.SensorType.GyroscopeX) ||
                                      availableSensors.Contains(Models.SensorType.GyroscopeY) ||
                                      availableSensors.Contains(Models.SensorType.GyroscopeZ);
            // Either pressure channel counts as pressure data.
            report.HasPressureData = availableSensors.Contains(Models.SensorType.Pressure) ||
                                     availableSensors.Contains(Models.SensorType.PressureChannel2);
            report.HasTemperatureData = availableSensors.Contains(Models.SensorType.Temperature);

            Console.WriteLine($"[REPORT-GEN] Sensor availability: Accel={report.HasAccelerometerData}, Gyro={report.HasGyroscopeData}, Press={report.HasPressureData}, Temp={report.HasTemperatureData}");

            // Medians come only from pipeline sections produced by weld detection, so without weld
            // analysis or with no sections, MedianPressure and MedianTemperature are not set here.
            if (report.WeldDetectionResult?.PipelineSections != null && report.WeldDetectionResult.PipelineSections.Count > 0)
            {
                var sections = report.WeldDetectionResult.PipelineSections;

                // Calculate median pressure across all sections that have data
                var sectionPressures = sections
                    .Where(s => s.MedianPressurePsi.HasValue)
                    .Select(s => s.MedianPressurePsi!.Value)
                    .OrderBy(v => v)
                    .ToList();

                if (sectionPressures.Count > 0)
                {
                    // Classic median over the sorted section values: for [10, 20, 30] the index is
                    // 1 giving 20; for [10, 20, 30, 40] the index is 2 and the result is (20 + 30)
                    // / 2 = 25.
                    var medianIndex = sectionPressures.Count / 2;
                    report.MedianPressure = sectionPressures.Count % 2 == 0
                        ? (sectionPressures[medianIndex - 1] + sectionPressures[medianIndex]) / 2.0
                        : sectionPressures[medianIndex];
                    Console.WriteLine($"[REPORT-GEN] Calculated median pressure: {report.MedianPressure:F1} {report.PressureUnit}");
                }

                // Calculate median temperature across all sections that have data
                var sectionTemperatures = sections
                    .Where(s => s.MedianTemperatureF.HasValue)
                    .Select(s => s.MedianTemperatureF!.Value)
                    .OrderBy(v => v)
                    .ToList();

                if (sectionTemperatures.Count > 0)
                {
                    // Same median rule as pressure, using only sections that have a temperature
                    // value.
                    var medianIndex = sectionTemperatures.Count / 2;
                    report.MedianTemperature = sectionTemperatures.Count % 2 == 0
                        ? (sectionTemperatures[medianIndex - 1] + sectionTemperatures[medianIndex]) / 2.0
                        : sectionTemperatures[medianIndex];
                    Console.WriteLine($"[REPORT-GEN] Calculated median temperature: {report.MedianTemperature:F1} {report.TemperatureUnit}");
                }
            }

            // Detect data gaps (timestamp breaks > 1 second)
            try
            {
                // Gap detection has its own try so that a failure, such as a truncated timestamp
                // file, is only printed and neither aborts the report nor adds to Warnings or
                // Errors.
                var dataGaps = await DetectDataGapsAsync(storage, startTime, endTime);
                report.DataGaps = dataGaps;
                if (dataGaps.Count > 0)
                {
                    Console.WriteLine($"[REPORT-GEN] Detected {dataGaps.Count} data gaps totaling {report.TotalGapDuration.TotalSeconds:F1}s");
                }
            }
            catch (Exception gapEx)
            {
                Console.WriteLine($"[REPORT-GEN] Warning: Could not detect data gaps: {gapEx.Message}");
            }

            // Reported only when every earlier step completed without throwing.
            progress?.Report(new ReportProgress { CurrentStep = "Report complete", PercentComplete = 100 });

            Console.WriteLine($"[REPORT-GEN] Report generation complete. Stoppages: {report.StoppageCount}, Bends: {report.BendCount}, Welds: {report.WeldCount}");
            _logger.LogInformation("Report generation complete. Stoppages: {Stoppages}, Bends: {Bends}, Welds: {Welds}",
                report.StoppageCount, report.BendCount, report.WeldCount);
        }
        catch (Exception ex)
        {
            // Whatever was assigned to the report before the exception stays in place; only the
            // message is added to Errors.
            _logger.LogError(ex, "Error during report generation: {Message}", ex.Message);
            report.Errors.Add($"Analysis error: {ex.Message}");
        }

        // Reached on success and after a caught error alike, so callers must check Errors and
        // Warnings to know how complete the report is.
        return report;
    }

    /// <summary>
    /// Enrich stoppages and bends with weld numbers, speed, and interval data for easy time referencing.
    /// </summary>
    private void EnrichFeaturesWithWeldNumbers(ReportData report)
    {
        // Reads the weld list from the weld detection result; with no welds, stoppages and bends
        // are left without weld references or speeds.
        var welds = report.WeldDetectionResult?.Welds;
        if (welds == null || welds.Count == 0)
        {
            Console.WriteLine($"[REPORT-GEN] No welds to enrich features with");
            return;
        }

        // Sort welds by timestamp for efficient lookup
        var sortedWelds = welds
            .Where(w => !w.IsFiltered && w.WeldNumber > 0)
            .OrderBy(w => w.Timestamp)
            .ToList();

        // Only welds that are not filtered and carry a positive weld number are used, sorted by
        // time as FindNearestWelds requires.
        if (sortedWelds.Count == 0)
        {
            Console.WriteLine($"[REPORT-GEN] No valid welds for feature enrichment");
            return;
        }

        Console.WriteLine($"[REPORT-GEN] Enriching features with {sortedWelds.Count} valid welds");

        // Enrich stoppages
        foreach (var stoppage in report.Stoppages)
        {
            // Stoppages are located by their start time.
            var (before, after) = FindNearestWelds(sortedWelds, stoppage.StartTime);
            stoppage.NearestWeldBefore = before?.WeldNumber;
            stoppage.NearestWeldAfter = after?.WeldNumber;

            if (report.SpeedProfile != null)
            {
                // The speed lookup can return null, in which case both the speed and the weld
                // interval are cleared to null.
                var speed = report.SpeedProfile.GetSmoothedSpeedAtTime(stoppage.StartTime);
                stoppage.EstimatedSpeedMph = speed?.SpeedMph;
                stoppage.WeldIntervalSeconds = speed?.IntervalSeconds;
            }
        }

        // Enrich bends
        foreach (var bend in report.Bends)
        {
            // Bends are located by the midpoint of their span, e.g. a bend from 10:00:00 to
            // 10:00:20 is matched at 10:00:10.
            var midpoint = bend.StartTime.AddSeconds((bend.EndTime - bend.StartTime).TotalSeconds / 2);
            var (before, after) = FindNearestWelds(sortedWelds, midpoint);
            bend.NearestWeldBefore = before?.WeldNumber;
            bend.NearestWeldAfter = after?.WeldNumber;

            if (report.SpeedProfile != null)
            {
                var speed = report.SpeedProfile.GetSmoothedSpeedAtTime(midpoint);
                bend.EstimatedSpeedMph = speed?.SpeedMph;
                bend.WeldIntervalSeconds = speed?.IntervalSeconds;
            }
        }

        Console.WriteLine($"[REPORT-GEN] Enriched {report.StoppageCount} stoppages and {report.BendCount} bends with weld references");

        // Debug: Show sample of enriched data
        var sampleStoppage = report.Stoppages.FirstOrDefault(s => s.NearestWeldBefore.HasValue || s.NearestWeldAfter.HasValue);
        // With sortedWelds non-empty, FindNearestWelds always yields at least one weld, so this
        // warning branch is reached only when there are no stoppages at all.
        if (sampleStoppage != null)
        {
            Console.WriteLine($"[REPORT-GEN] Sample stoppage weld refs: Before={sampleStoppage.NearestWeldBefore}, After={sampleStoppage.NearestWeldAfter}, Speed={sampleStoppage.EstimatedSpeedMph}");
        }
        else
        {
            Console.WriteLine($"[REPORT-GEN] WARNING: No stoppages have weld references after enrichment!");
        }

        var sampleBend = report.Bends.FirstOrDefault(b => b.NearestWeldBefore.HasValue || b.NearestWeldAfter.HasValue);
        // The same reasoning applies to bends: the warning appears only when the bend list is
        // empty.
        if (sampleBend != null)
        {
            Console.WriteLine($"[REPORT-GEN] Sample bend weld refs: Before={sampleBend.NearestWeldBefore}, After={sampleBend.NearestWeldAfter}, Speed={sampleBend.EstimatedSpeedMph}");
        }
        else
        {
            Console.WriteLine($"[REPORT-GEN] WARNING: No bends have weld references after enrichment!");
        }
    }

    /// <summary>
    /// Auto-assess bend performance using nearby stoppages, vibration events, and speed data.
    /// Classifies bends by difficulty level and generates human-readable performance notes.
    /// </summary>
    private void AssessBendPerformance(ReportData report, WeldDetectionConfig? config)
    {
        // With no bends there is nothing to grade, and vibration events keep no NearestBendNumber.
        if (report.Bends.Count == 0)
        {
            Console.WriteLine("[REPORT-GEN] No bends to assess performance for");
            return;
        }

        // Only stoppages classified as true stoppages and not dismissed count toward bend
        // difficulty.
        var confirmedStoppages = report.Stoppages
            .Where(s => s.Classification == StoppageType.Stoppage && !s.IsDismissed)
            .ToList();

        // A null VibrationEvents list is treated as empty; dismissed events and types other than
        // Normal, HighShock and ElevatedVibration are ignored.
        var vibrationEvents = report.VibrationEvents
            ?.Where(v => !v.IsDismissed && (v.EventType == VibrationEventType.Normal || v.EventType == VibrationEventType.HighShock || v.EventType == VibrationEventType.ElevatedVibration))
            .ToList() ?? new List<VibrationEvent>();

        // Fixed 30 s buffer added on both sides of the bend's span when looking for stoppages.
        double stoppageProximitySeconds = 30; // Within 30s = "at this bend location"

        // Vibration proximity and threshold - use settings slider values, with defaults as fallback
        double vibPeakProximitySeconds = config?.BendVibrationPeakProximitySeconds ?? 10.0;
        // Defaults are a ±10 s peak window around the bend midpoint and a 15 g magnitude threshold
        // when no config value is given.
        double vibMagnitudeThreshold = config?.BendVibrationMagnitudeThreshold ?? 15.0;
        Console.WriteLine($"[REPORT-GEN] AssessBendPerformance: {report.Bends.Count} bends, {vibrationEvents.Count} vibration events");
        Console.WriteLine($"[REPORT-GEN] Vibration settings: peak within ±{vibPeakProximitySeconds}s, threshold ≥{vibMagnitudeThreshold}g");

        // Build a dictionary to track which bends are closest to each vibration event
        // Key: vibration event number, Value: list of (bend, distance to peak)
        var vibrationToBendMapping = new Dictionary<int, List<(Bend bend, double distance)>>();

        // First pass: record nearby stoppages per bend and collect, for each vibration event,
        // every bend whose midpoint window contains its peak.
        foreach (var bend in report.Bends)
        {
            // The midpoint here comes from Duration rather than EndTime minus StartTime as in
            // enrichment.
            var bendMidpoint = bend.StartTime.AddSeconds(bend.Duration.TotalSeconds / 2);

            // Check for stoppages in the bend window (+/- 30s buffer)
            if (confirmedStoppages.Count > 0)
            {
                // A stoppage matches if it starts inside the widened window, ends inside it, or
                // spans all of it: for a bend at 100–110 s the window is 70–140 s, so a stoppage
                // at 130–200 s matches by its start and one at 0–300 s by spanning.
                var nearbyStoppages = confirmedStoppages.Where(s =>
                {
                    var windowStart = bend.StartTime.AddSeconds(-stoppageProximitySeconds);
                    var windowEnd = bend.EndTime.AddSeconds(stoppageProximitySeconds);
                    return (s.StartTime >= windowStart && s.StartTime <= windowEnd) ||
                           (s.EndTime >= windowStart && s.EndTime <= windowEnd) ||
                           (s.StartTime <= windowStart && s.EndTime >= windowEnd);
                }).ToList();

                if (nearbyStoppages.Any())
                {
                    // Marked here already; the grading pass below also sets it whenever stoppages
                    // are found.
                    bend.HadDifficulty = true;
                    bend.NearbyStoppageNumbers = nearbyStoppages.Select(s => s.StoppageNumber).ToList();
                }
            }

            // Map vibration events to this bend if peak is within window
            if (vibrationEvents.Count > 0)
            {
                // Both window edges are inclusive, so a peak exactly 10 s from the midpoint still
                // counts.
                var peakWindowStart = bendMidpoint.AddSeconds(-vibPeakProximitySeconds);
                var peakWindowEnd = bendMidpoint.AddSeconds(vibPeakProximitySeconds);

                var nearbyVibEvents = vibrationEvents
                    .Where(v => v.PeakTime >= peakWindowStart && v.PeakTime <= peakWindowEnd)
                    .ToList();

                foreach (var vibEvt in nearbyVibEvents)
                {
                    // Distance is measured from the bend midpoint to the event's peak, as an
                    // absolute number of seconds.
                    var distanceFromBend = (vibEvt.PeakTime - bendMidpoint).TotalSeconds;
                    var absDistance = Math.Abs(distanceFromBend);

                    // Entries are keyed by EventNumber, so events sharing a number are pooled into
                    // one candidate list.
                    if (!vibrationToBendMapping.ContainsKey(vibEvt.EventNumber))
                        vibrationToBendMapping[vibEvt.EventNumber] = new List<(Bend, double)>();

                    // Every bend in range is stored as a candidate; only the nearest one receives
                    // the event below.
                    vibrationToBendMapping[vibEvt.EventNumber].Add((bend, absDistance));

                    // Track on bend as well
                    if (!bend.NearbyVibrationEventNumbers.Contains(vibEvt.EventNumber))
                        bend.NearbyVibrationEventNumbers.Add(vibEvt.EventNumber);
                }
            }
        }

        // Now assign each vibration event to the CLOSEST bend only (never multiple bends)
        foreach (var vibGroup in vibrationToBendMapping)
        {
            // Second pass: each vibration event goes to exactly one bend, the one with the
            // smallest distance to its peak.
            var vibEventNumber = vibGroup.Key;
            var bendsForVib = vibGroup.Value;

            // Find the bend with the minimum distance to the peak
            var closestBendData = bendsForVib.OrderBy(x => x.distance).ToList();
            // Lists are created only when the first candidate is added, so this guard never skips
            // in practice.
            if (closestBendData.Count == 0) continue;

            // OrderBy is a stable sort, so when two bends are equally distant the one listed
            // earlier in report.Bends wins.
            var (closestBend, minDistance) = closestBendData.First();

            // Mark THIS bend as closest to this vibration event
            closestBend.IsClosestToPeakVibration = true;

            // Track the max magnitude across all vibrations this bend is closest to
            var vibEvt = vibrationEvents.First(v => v.EventNumber == vibEventNumber);
            // The raw peak magnitude is preferred whenever it is positive, otherwise the processed
            // peak magnitude is used.
            var vibMag = vibEvt.RawPeakMagnitude > 0 ? vibEvt.RawPeakMagnitude : vibEvt.PeakMagnitude;
            // A bend that is nearest to several events keeps the largest of their magnitudes, e.g.
            // events of 12 g and 19 g leave 19 g.
            if (!closestBend.MaxNearbyVibrationMagnitude.HasValue || vibMag > closestBend.MaxNearbyVibrationMagnitude.Value)
                closestBend.MaxNearbyVibrationMagnitude = vibMag;

            // Only events actually assigned to this bend can flag a high shock.
            if (vibEvt.EventType == VibrationEventType.HighShock)
                closestBend.HasHighShockNearby = true;

            // Assign the closest bend number to this vibration event
            vibEvt.NearestBendNumber = closestBend.BendNumber;

            Console.WriteLine($"[REPORT-GEN] Vib #{vibEventNumber} ({vibMag:F1}g) -> closest bend #{closestBend.BendNumber} " +
                              $"(gap: {closestBendData.First().distance:F1}s, {closestBendData.Count} bends in range)");
        }

        // Assign difficulty levels and performance notes to each bend
        int severeCount = 0, moderateCount = 0, minorCount = 0;

        // Third pass: each bend gets exactly one difficulty level by the first matching rule,
        // stoppage before vibration before slow speed before nearby vibration.
        foreach (var bend in report.Bends)
        {
            var notes = new List<string>();

            bool hasStoppage = bend.NearbyStoppageNumbers.Count > 0;
            bool hasHighShock = bend.HasHighShockNearby;
            bool isClosestToPeak = bend.IsClosestToPeakVibration;
            bool hasNearbyVib = bend.NearbyVibrationEventNumbers.Count > 0;
            // Compared against the threshold inclusively: with the default 15 g, a 15.0 g peak
            // counts as significant and a 14.9 g peak does not.
            bool hasSignificantVib = bend.MaxNearbyVibrationMagnitude.HasValue && bend.MaxNearbyVibrationMagnitude.Value >= vibMagnitudeThreshold;
            // Speed is only known when enrichment found a speed profile value, so bends without
            // one can never be graded as slow.
            bool isSlowSpeed = bend.EstimatedSpeedMph.HasValue && bend.EstimatedSpeedMph.Value < 0.5;

            // Priority 1: Stoppage only or Stoppage + High Shock (Sev)
            if (hasStoppage)
            {
                // A nearby stoppage always makes the bend Severe; a high-shock note is added only
                // when a magnitude was recorded.
                bend.DifficultyLevel = BendDifficultyLevel.Severe;
                bend.HadDifficulty = true;
                notes.Add("Stopped (#" + string.Join(", #", bend.NearbyStoppageNumbers) + ")");
                if (hasHighShock)
                {
                    if (bend.MaxNearbyVibrationMagnitude is not null)
                        notes.Add($"High shock ({bend.MaxNearbyVibrationMagnitude:F1}g)");
                }
                severeCount++;
            }
            // Priority 2: Bend's closest peak + significant vibration OR High Shock (Mod)
            else if ((isClosestToPeak && hasSignificantVib) || (isClosestToPeak && hasHighShock))
            {
                // Needs the bend to be nearest to some peak plus either a magnitude at or above
                // threshold or a high shock, e.g. a nearest peak of 18 g gives Moderate with the
                // note "Vibration (18.0g)".
                bend.DifficultyLevel = BendDifficultyLevel.Moderate;
                bend.HadDifficulty = true;
                var reason = hasHighShock ? "High shock" : "Vibration";
                notes.Add($"{reason} ({bend.MaxNearbyVibrationMagnitude:F1}g)");
                moderateCount++;
            }
            // Priority 3: Slow Speed
            else if (isSlowSpeed)
            {
                // Slow passage means an estimated speed under 0.5 mph, e.g. 0.3 mph gives Moderate
                // with "Slow passage (0.3 mph)".
                bend.DifficultyLevel = BendDifficultyLevel.Moderate;
                bend.HadDifficulty = true;
                notes.Add($"Slow passage ({bend.EstimatedSpeedMph:F1} mph)");
                moderateCount++;
            }
            // Priority 4: Nearby vibration (never leave blank if vibration data exists)
            else if (hasNearbyVib && bend.MaxNearbyVibrationMagnitude.HasValue)
            {
                // Within this method the maximum magnitude is set only on bends that won at least
                // one event, so a bend whose nearby events all went to closer bends does not reach
                // this rule unless the value was already present.
                bend.DifficultyLevel = BendDifficultyLevel.Minor;
                notes.Add($"Vibration nearby ({bend.MaxNearbyVibrationMagnitude:F1}g)");
                minorCount++;
            }
            else
            {
                // Bends that match no rule get level None and no performance note from this
                // method.
                bend.DifficultyLevel = BendDifficultyLevel.None;
            }

            if (notes.Any())
            {
                // Notes are joined with "; ", e.g. "Stopped (#3, #4); High shock (22.5g)".
                bend.PerformanceNote = string.Join("; ", notes);
            }
        }

        // Relies on the enum ordering placing Severe at or above Moderate, so the count covers
        // both levels.
        var withIssuesCount = report.Bends.Count(b => b.DifficultyLevel >= BendDifficultyLevel.Moderate);
        Console.WriteLine($"[REPORT-GEN] Bend performance assessment complete:");
        Console.WriteLine($"[REPORT-GEN]   Severe: {severeCount}, Moderate: {moderateCount}, Minor: {minorCount}");
        Console.WriteLine($"[REPORT-GEN]   Total 'With Issues' (Moderate+Severe): {withIssuesCount} of {report.BendCount} bends");
    }

    /// <summary>
    /// Find the nearest welds before and after a timestamp using a linear scan of the sorted welds.
    /// </summary>
    private (DetectedWeld? before, DetectedWeld? after) FindNearestWelds(List<DetectedWeld> sortedWelds, DateTime timestamp)
    {
        // Linear scan over welds sorted ascending by timestamp; an empty list returns two nulls.
        DetectedWeld? before = null;
        DetectedWeld? after = null;

        foreach (var weld in sortedWelds)
        {
            // A weld exactly at the timestamp counts as before, so with welds at 10 s and 20 s a
            // query at 10 s returns (weld at 10 s, weld at 20 s).
            if (weld.Timestamp <= timestamp)
            {
                before = weld;
            }
            else
            {
                after = weld;
                // Because the list is sorted, the first later weld is the nearest after and the
                // scan can stop.
                break;
            }
        }

        // before is null when every weld is later than the timestamp; after is null when none is.
        return (before, after);
    }

    /// <summary>
    /// Detect data gaps (timestamp breaks > 1 second) throughout the project duration.
    /// </summary>
    private async Task<List<DataGapInfo>> DetectDataGapsAsync(BinaryDataStorage storage, DateTime startTime, DateTime endTime)
    {
        var gaps = new List<DataGapInfo>();
        // Reads the raw timestamp stream that sits next to the project's other data files.
        var timestampPath = Path.Combine(storage.ProjectDirectory, "timestamps.bin");

        // Without a timestamp file the report simply has no gaps.
        if (!File.Exists(timestampPath))
            return gaps;

        // Opened read-only with shared read access and a 64 KB buffer for the sequential scan.
        using var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var reader = new BinaryReader(fs);

        long? prevTicks = null;
        // One second is 10,000,000 ticks, so only breaks longer than that are recorded.
        var gapThreshold = TimeSpan.FromSeconds(1).Ticks; // 1 second in ticks

        while (fs.Position < fs.Length)
        {
            // Each record is one 8-byte Int64 read as DateTime ticks; a file whose length is not a
            // multiple of 8 throws EndOfStreamException on the last partial record, which the
            // caller's try catches.
            var ticks = reader.ReadInt64();
            var timestamp = new DateTime(ticks);

            // Only process data within the requested range
            if (timestamp < startTime || timestamp > endTime)
            {
                // Out-of-range samples still update prevTicks, so the first in-range sample is
                // compared to the sample just before the window and a gap may start before
                // startTime.
                prevTicks = ticks;
                continue;
            }

            if (prevTicks.HasValue)
            {
                var timeDiff = ticks - prevTicks.Value;
                // Only a forward jump strictly above one second counts; equal or backward steps
                // produce no gap.
                if (timeDiff > gapThreshold)
                {
                    var gapStart = new DateTime(prevTicks.Value);
                    var gapEnd = timestamp;
                    var gapDuration = TimeSpan.FromTicks(timeDiff);

                    // Gaps over 60 s are labelled extended breaks: a 90 s jump gives "Extended
                    // recording break", a 5 s jump gives "Data break detected".
                    gaps.Add(new DataGapInfo
                    {
                        StartTime = gapStart,
                        EndTime = gapEnd,
                        DurationSeconds = gapDuration.TotalSeconds,
                        Reason = gapDuration.TotalSeconds > 60
                            ? "Extended recording break"
                            : "Data break detected"
                    });
                }
            }

            // Updated after each in-range sample so every gap is measured between neighbouring
            // samples.
            prevTicks = ticks;
        }

        return gaps;
    }
}
