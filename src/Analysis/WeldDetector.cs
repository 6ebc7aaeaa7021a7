/*
 * Finds pipeline welds as sharp peaks in accelerometer magnitude, then uses them to build a speed
 * profile, quality figures, notable features, vibration and shock events and per-section
 * summaries. DetectWeldsAsync runs the stages in a fixed order: load and max-decimate a high-pass
 * magnitude, threshold it against a rolling-median baseline, keep strict local maxima, thin them
 * by a minimum spacing, optionally flag irregular ones, number them, then derive speed, smoothed
 * speed, quality, sensor values, features, events and sections. The DetectedWeld objects are
 * shared across stages and changed in place (WeldNumber, IsFiltered, SpeedMph, RelativeSpeed,
 * Pressure, Temperature), and later stages read those values. The order matters: numbering comes
 * before the speed profile, which copies weld numbers; the smoothed profile comes before features
 * and events, which read SmoothedSpeedSegments; and events and features come before the section
 * analysis, which groups them.
 */
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Detects pipeline weld locations from accelerometer data.
/// Welds appear as sharp magnitude peaks distinct from normal vibration.
/// </summary>
public class WeldDetector
{
    private readonly ILogger<WeldDetector> _logger;
    /// <summary>
    /// Every stage reads its thresholds, window lengths and enable switches from this configuration
    /// object.
    /// </summary>
    private readonly WeldDetectionConfig _config;

    public WeldDetector(ILogger<WeldDetector> logger, WeldDetectionConfig? config = null)
    {
        _logger = logger;
        // When no configuration is passed, the defaults built by WeldDetectionConfig's
        // parameterless constructor are used.
        _config = config ?? new WeldDetectionConfig();
    }

    /// <summary>
    /// Analyze accelerometer data for a time range to detect weld locations.
    /// </summary>
    public async Task<WeldDetectionResult> DetectWeldsAsync(
        BinaryDataStorage storage,
        DateTime startTime,
        DateTime endTime,
        List<Stoppage>? stoppages = null,
        List<Bend>? bends = null)
    {
        Console.WriteLine($"[WELD] Starting weld detection from {startTime} to {endTime}");
        Console.WriteLine($"[WELD] Config: DecimationFactor={_config.DecimationFactor}, ThresholdMult={_config.ThresholdMultiplier}");
        Console.WriteLine($"[WELD] Config: PigTransitTime={_config.PigTransitTimeSeconds}s, MinThreshold={_config.MinimumThreshold}g");
        _logger.LogInformation("Starting weld detection from {Start} to {End}", startTime, endTime);

        // Early returns hand back this object with Config set and no welds assigned by this
        // method, so callers can still see which settings were used.
        var result = new WeldDetectionResult { Config = _config };

        // Skip if not enabled
        if (!_config.Enabled)
        {
            Console.WriteLine("[WELD] Detection disabled, returning empty result");
            // A disabled detector returns before any storage read or computation.
            return result;
        }

        // Any exception from any stage lands in the catch below. Whatever was assigned to result
        // before the throw stays, and the error text goes into Quality.QualityMessage, so a partly
        // filled result is still returned.
        try
        {
            // Step 1: Get 10Hz decimated accelerometer magnitude data
            Console.WriteLine("[WELD] Computing high-pass magnitude...");
            // sampleRateHz is measured from the returned timestamps after decimation. It is not
            // taken from configuration, and every later window length in samples is derived from
            // it.
            var (timestamps, magnitudes, rawMagnitudes, sampleRateHz) = await ComputeDecimatedHighPassMagnitudeAsync(
                storage, startTime, endTime, _config.DecimationFactor);

            // An empty load returns zero-length arrays, so this guard also keeps Min, Max and
            // Average on the next lines from throwing on an empty sequence.
            if (magnitudes.Length < 100)
            {
                Console.WriteLine($"[WELD] Insufficient data ({magnitudes.Length} samples)");
                result.Quality.QualityMessage = "Insufficient data for weld detection";
                return result;
            }

            Console.WriteLine($"[WELD] Got {magnitudes.Length} decimated samples at {sampleRateHz:F1} Hz");
            Console.WriteLine($"[WELD] Magnitude stats: Min={magnitudes.Min():F4}g, Max={magnitudes.Max():F4}g, Avg={magnitudes.Average():F4}g");

            // Step 2: Calculate rolling baseline and dynamic threshold
            Console.WriteLine("[WELD] Computing rolling baseline...");
            // Window length in seconds times the measured rate, with a floor of 10 samples. For
            // example, 10 Hz and a 30 s window gives 300 samples; at 0.2 Hz the product would be
            // 6, so 10 is used.
            var baselineWindowSamples = Math.Max(10, (int)(sampleRateHz * _config.BaselineWindowSeconds));
            // The baseline is a centred median, so one short weld spike barely moves the baseline
            // at its own position. That lets the spike stand out against the threshold built from
            // it.
            var baseline = ComputeRollingMedian(magnitudes, baselineWindowSamples);
            var threshold = new double[magnitudes.Length];

            for (int i = 0; i < magnitudes.Length; i++)
            {
                // Per-sample threshold: the larger of a fixed floor and a multiple of the local
                // baseline. For example, baseline 0.02 g with multiplier 3 gives 0.06 g, but a
                // MinimumThreshold of 0.1 g raises it to 0.1 g.
                threshold[i] = Math.Max(
                    _config.MinimumThreshold,
                    baseline[i] * _config.ThresholdMultiplier);
            }

            Console.WriteLine($"[WELD] Baseline stats: Min={baseline.Min():F4}g, Max={baseline.Max():F4}g, Avg={baseline.Average():F4}g");
            Console.WriteLine($"[WELD] Threshold stats: Min={threshold.Min():F4}g, Max={threshold.Max():F4}g");

            // Step 3 & 4: Detect peaks that exceed threshold
            Console.WriteLine("[WELD] Detecting peaks...");
            // At least 3 samples, so the half-window used for the local-maximum test is at least 1
            // on each side.
            var localMaxWindow = Math.Max(3, (int)(sampleRateHz * _config.LocalMaxWindowSeconds));
            // Candidates carry timestamp, peak magnitude and confidence only. Interval and
            // numbering fields are filled by the later stages.
            var candidates = FindPeaksAboveThreshold(timestamps, magnitudes, threshold, localMaxWindow);
            Console.WriteLine($"[WELD] Found {candidates.Count} candidate peaks");

            // Step 5: Apply minimum spacing filter
            Console.WriteLine("[WELD] Applying minimum spacing filter...");
            // Leaves at most one peak per spacing window and sets TimeSincePreviousWeld, which
            // periodicity validation and the quality metrics both read.
            var validWelds = ApplyMinimumSpacingFilter(candidates, _config.PigTransitTimeSeconds);
            Console.WriteLine($"[WELD] After spacing filter: {validWelds.Count} welds");

            // Step 6 (Optional): Periodicity validation
            if (_config.EnablePeriodicityValidation && validWelds.Count > 3)
            {
                Console.WriteLine("[WELD] Applying periodicity validation...");
                // Periodicity validation only sets IsFiltered and Notes on weld objects. The list
                // keeps its length, so filtered welds stay in result.Welds, marked.
                ApplyPeriodicityValidation(validWelds, _config.PeriodicityToleranceFraction, stoppages);
            }

            // Assign weld numbers to valid welds
            int weldNumber = 1;
            // Numbers run 1, 2, 3... over unfiltered welds in list order, which is time order
            // after the spacing filter. Filtered welds keep whatever WeldNumber they had.
            foreach (var weld in validWelds.Where(w => !w.IsFiltered))
            {
                weld.WeldNumber = weldNumber++;
            }

            // The stored list includes filtered welds, so consumers must check IsFiltered
            // themselves.
            result.Welds = validWelds;

            // Extract launch and receive times from stoppages for speed calculations
            DateTime? launchTime = null;
            DateTime? receiveTime = null;
            if (stoppages != null && stoppages.Count > 0)
            {
                // Only the first Launcher and first Receiver stoppage are used. Speed statistics
                // are bounded by the end of the launch stoppage and the start of the receive
                // stoppage; a missing one leaves that side unbounded.
                var launchStoppage = stoppages.FirstOrDefault(s => s.Classification == StoppageType.Launcher);
                var receiveStoppage = stoppages.FirstOrDefault(s => s.Classification == StoppageType.Receiver);
                launchTime = launchStoppage?.EndTime;
                receiveTime = receiveStoppage?.StartTime;
                Console.WriteLine($"[WELD] Launch time: {launchTime?.ToString("HH:mm:ss.fff") ?? "N/A"}");
                Console.WriteLine($"[WELD] Receive time: {receiveTime?.ToString("HH:mm:ss.fff") ?? "N/A"}");
            }

            // Step 6: Calculate speed profile (only for valid welds, filtered by launch/receive)
            Console.WriteLine("[WELD] Calculating speed profile...");
            // Segments are built between consecutive unfiltered welds. A filtered weld therefore
            // merges the two intervals around it into one longer segment.
            result.SpeedProfile = CalculateSpeedProfile(validWelds.Where(w => !w.IsFiltered).ToList(), launchTime, receiveTime);

            // Step 6b: Calculate smoothed speed profile
            var smoothingWindow = _config.SpeedSmoothingWindowSize;
            // An even size is bumped to the next odd one, for example 4 becomes 5.
            // ApplyMedianFilter then uses 2 samples on each side of the centre.
            if (smoothingWindow % 2 == 0) smoothingWindow++; // Ensure odd for symmetric window
            Console.WriteLine($"[WELD] Calculating smoothed speed profile with window={smoothingWindow}...");
            // This must run after CalculateSpeedProfile, because it reads SpeedSegments and
            // overwrites the profile's mph statistics with values taken from the smoothed
            // segments between launch and receive.
            CalculateSmoothedSpeedProfile(result.SpeedProfile, smoothingWindow, launchTime, receiveTime);
            Console.WriteLine($"[WELD] Generated {result.SpeedProfile.SmoothedSpeedSegments.Count} smoothed speed segments");

            // Step 7: Calculate quality metrics
            result.Quality = CalculateQualityMetrics(validWelds);

            // Step 8: Enrich valid welds with pressure/temp data
            Console.WriteLine("[WELD] Enriching welds with sensor data...");
            // ToList copies references, so setting Pressure and Temperature here changes the same
            // weld objects held in result.Welds. The section analysis later reads them from there.
            await EnrichWeldsWithSensorDataAsync(storage, validWelds.Where(w => !w.IsFiltered).ToList());

            // Step 9: Detect notable features using advanced algorithm
            Console.WriteLine("[WELD] Detecting notable features...");
            // Runs after the smoothed profile because feature speeds are read from
            // SmoothedSpeedSegments when any exist.
            result.NotableFeatures = DetectNotableFeatures(validWelds.Where(w => !w.IsFiltered).ToList(), result.SpeedProfile);
            Console.WriteLine($"[WELD] Found {result.NotableFeatures.Count} notable features");

            // Step 10 (Optional): Detect vibration zones (sustained elevated vibration)
            Console.WriteLine("[WELD] Detecting vibration zones...");
            // Vibration zones are found on the decimated high-pass magnitudes, with the same
            // timestamps and rate used for weld peaks.
            var (vibrationEvents, totalBeforeCap) = DetectVibrationZones(
                timestamps,
                magnitudes,
                sampleRateHz,
                validWelds.Where(w => !w.IsFiltered).ToList(),
                result.SpeedProfile);
            result.VibrationEvents = vibrationEvents;
            result.TotalVibrationZonesBeforeCap = totalBeforeCap;
            var cappedMessage = totalBeforeCap > vibrationEvents.Count
                ? $" - capped from {totalBeforeCap}"
                : "";
            Console.WriteLine($"[WELD] Found {result.VibrationEventCount} vibration zones " +
                            $"({result.ElevatedVibrationCount} elevated vibration zones)" + cappedMessage);

            // Step 10b: Detect shock events (short duration high magnitude impacts)
            Console.WriteLine("[WELD] Detecting shock events...");
            // Shock detection also receives the raw display magnitudes, because its absolute
            // thresholds are checked against the raw value at each peak.
            var (shockEvents, shockTotal) = DetectShockEvents(
                timestamps,
                magnitudes,
                rawMagnitudes,
                sampleRateHz,
                validWelds.Where(w => !w.IsFiltered).ToList(),
                result.SpeedProfile);
            // Shocks are appended to the zone list. Each detector numbered its own events from 1,
            // so EventNumber alone does not identify an event across both kinds.
            result.VibrationEvents.AddRange(shockEvents);
            result.TotalShockEventsBeforeCap = shockTotal;
            var shockCappedMessage = shockTotal > shockEvents.Count
                ? $" - capped from {shockTotal}"
                : "";
            Console.WriteLine($"[WELD] Found {shockEvents.Count} shock events " +
                            $"({shockEvents.Count(e => e.EventType == VibrationEventType.HighShock)} high shock)" + shockCappedMessage);

            // Step 11 (Optional): Pipeline section analysis
            Console.WriteLine("[WELD] Analyzing pipeline sections...");
            // The bends and stoppages found before weld detection fill the sections' bend and
            // stoppage figures.
            await AnalyzePipelineSectionsAsync(storage, result, bends, stoppages);

            // This summary is printed only when every stage finished without an exception.
            Console.WriteLine($"[WELD] Detection complete. {result.ValidWeldCount} valid welds, {result.NotableFeatureCount} notable features, {result.VibrationEventCount} vibration events, {result.PipelineSections.Count} pipeline sections analyzed.");
            _logger.LogInformation(
                "Weld detection complete. {Count} valid welds, {Features} notable features detected",
                result.ValidWeldCount, result.NotableFeatureCount);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WELD] ERROR: {ex.Message}");
            _logger.LogError(ex, "Error during weld detection: {Message}", ex.Message);
            // Quality was already replaced by CalculateQualityMetrics if the throw came after that
            // stage; the message is written to whichever Quality object is current.
            result.Quality.QualityMessage = $"Detection error: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Get highest magnitude per 0.1s from high-pass filtered data for dynamic event detection.
    /// Uses pre-computed high-pass data if available, otherwise falls back to raw - lowpass.
    /// MAX preserves weld spikes that would be averaged out by mean decimation.
    /// </summary>
    private async Task<(long[] timestamps, double[] magnitudes, double[] rawMagnitudes, double sampleRateHz)> ComputeDecimatedHighPassMagnitudeAsync(
        BinaryDataStorage storage,
        DateTime startTime,
        DateTime endTime,
        int decimationFactor)
    {
        // First try to use pre-computed high-pass data
        var durationSeconds = (endTime - startTime).TotalSeconds;
        // Loads the three accelerometer axes as high-pass signals, or rebuilds them as raw minus
        // filtered. It forms 3D magnitudes for both high-pass and raw data and decimates by
        // keeping each bucket's largest high-pass sample. nativeHz serves two purposes: it sizes
        // the request (60 s asks for 28,560 points) and it sets the target rate, nativeHz divided
        // by the decimation factor.
        const double nativeHz = 476.0;
        var expectedRawSamples = (int)(durationSeconds * nativeHz);

        Console.WriteLine($"[WELD] Expected ~{expectedRawSamples:N0} raw samples over {durationSeconds:F0}s");

        // Each request is capped at 5,000,000 points. Only the X high-pass result decides which
        // path is taken; Y and Z are assumed to exist alongside it and are length-checked later.
        var highPassXResult = await storage.CalculateZoomDataAsync(
            SensorType.AccelerometerXHighPass, startTime, endTime,
            Math.Min(expectedRawSamples, 5000000));

        float[] highPassX, highPassY, highPassZ;
        long[] timestamps;
        int n;
        double actualSampleRate;

        if (highPassXResult.Data.Count > 0)
        {
            // Use pre-computed high-pass data
            Console.WriteLine($"[WELD] Using pre-computed high-pass data ({_config.HighPassCutoffHz}Hz cutoff)");

            var highPassYResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerYHighPass, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var highPassZResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerZHighPass, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            timestamps = highPassXResult.Data.Timestamps;
            n = timestamps.Length;

            // The rate stays at 1.0 when there are 0 or 1 samples. Otherwise it is intervals over
            // elapsed time, for example 1001 timestamps spanning 10 s give 100 Hz.
            actualSampleRate = 1.0;
            if (n > 1)
            {
                // Timestamps are DateTime ticks, so dividing by TicksPerMillisecond gives
                // milliseconds. The division by 1000 below turns them into seconds.
                var timeSpanMs = (timestamps[n - 1] - timestamps[0]) / (double)TimeSpan.TicksPerMillisecond;
                actualSampleRate = (n - 1) / (timeSpanMs / 1000.0);
            }
            Console.WriteLine($"[WELD] Loaded {n} high-pass samples at {actualSampleRate:F1} Hz");

            // Use pre-computed high-pass values directly
            highPassX = highPassXResult.Data.MaxValues;
            highPassY = highPassYResult.Data.MaxValues;
            highPassZ = highPassZResult.Data.MaxValues;
        }
        else
        {
            // Fallback: compute high-pass manually
            Console.WriteLine($"[WELD] Pre-computed high-pass data not found - falling back to raw - lowpass");

            var rawXResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerX, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var rawYResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerY, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var rawZResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerZ, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var filteredXResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerXFiltered, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var filteredYResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerYFiltered, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            var filteredZResult = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerZFiltered, startTime, endTime,
                Math.Min(expectedRawSamples, 5000000));

            // In the fallback, missing raw or filtered X data returns empty arrays with rate 0.
            // The caller's under-100-samples check then ends detection with an insufficient-data
            // message.
            if (rawXResult.Data.Count == 0)
            {
                Console.WriteLine("[WELD] No raw accelerometer data found");
                return (Array.Empty<long>(), Array.Empty<double>(), Array.Empty<double>(), 0);
            }

            if (filteredXResult.Data.Count == 0)
            {
                Console.WriteLine("[WELD] No filtered accelerometer data found - cannot compute high-pass");
                return (Array.Empty<long>(), Array.Empty<double>(), Array.Empty<double>(), 0);
            }

            timestamps = rawXResult.Data.Timestamps;
            n = timestamps.Length;

            actualSampleRate = 1.0;
            if (n > 1)
            {
                var timeSpanMs = (timestamps[n - 1] - timestamps[0]) / (double)TimeSpan.TicksPerMillisecond;
                actualSampleRate = (n - 1) / (timeSpanMs / 1000.0);
            }
            Console.WriteLine($"[WELD] Loaded {n} samples at {actualSampleRate:F1} Hz (fallback mode)");

            var rawX = rawXResult.Data.MaxValues;
            var rawYValues = rawYResult.Data.MaxValues;
            var rawZValues = rawZResult.Data.MaxValues;

            // The filtered signal is reduced to each bucket's midpoint while the raw signal uses
            // the bucket maximum. For example, raw max 1.30 with filtered min 0.98 and max 1.02
            // gives a high-pass value of 1.30 minus 1.00, which is 0.30.
            var filteredX = new float[filteredXResult.Data.Count];
            var filteredY = new float[filteredYResult.Data.Count];
            var filteredZ = new float[filteredZResult.Data.Count];

            for (int i = 0; i < filteredXResult.Data.Count; i++)
            {
                // The loop is bounded by X's filtered count and indexes the Y and Z arrays with
                // the same index.
                filteredX[i] = (filteredXResult.Data.MinValues[i] + filteredXResult.Data.MaxValues[i]) / 2f;
                filteredY[i] = (filteredYResult.Data.MinValues[i] + filteredYResult.Data.MaxValues[i]) / 2f;
                filteredZ[i] = (filteredZResult.Data.MinValues[i] + filteredZResult.Data.MaxValues[i]) / 2f;
            }

            // Match array lengths for fallback mode
            var minLength = Math.Min(n, Math.Min(filteredX.Length, rawX.Length));
            n = minLength;

            // Compute manual high-pass
            highPassX = new float[minLength];
            highPassY = new float[minLength];
            highPassZ = new float[minLength];

            for (int i = 0; i < minLength; i++)
            {
                // Subtracting the slow filtered component from the raw signal leaves the fast
                // part, which is what weld impacts show up in.
                highPassX[i] = rawX[i] - filteredX[i];
                highPassY[i] = rawYValues[i] - filteredY[i];
                highPassZ[i] = rawZValues[i] - filteredZ[i];
            }
        }

        // Also get raw data for display magnitude calculation
        var rawXResultForMag = await storage.CalculateZoomDataAsync(
            SensorType.AccelerometerX, startTime, endTime,
            Math.Min(expectedRawSamples, 5000000));
        // Raw axes are loaded on both paths because the raw magnitude goes to shock detection as
        // the absolute peak value.
        var rawYResultForMag = await storage.CalculateZoomDataAsync(
            SensorType.AccelerometerY, startTime, endTime,
            Math.Min(expectedRawSamples, 5000000));
        var rawZResultForMag = await storage.CalculateZoomDataAsync(
            SensorType.AccelerometerZ, startTime, endTime,
            Math.Min(expectedRawSamples, 5000000));

        // Raw values also use bucket maxima, so the raw magnitude is not centred on zero the way
        // the high-pass one is.
        var rawXForMag = rawXResultForMag.Data.MaxValues;
        var rawYForMag = rawYResultForMag.Data.MaxValues;
        var rawZForMag = rawZResultForMag.Data.MaxValues;

        // Step 2: Compute 3D high-pass magnitude at full resolution and get highest per 0.1s bucket
        var minMagLength = Math.Min(n, Math.Min(Math.Min(highPassX.Length, highPassY.Length), highPassZ.Length));
        // The length is trimmed to the shortest of n and all six axis arrays, so index i is valid
        // in every array the loop reads.
        minMagLength = Math.Min(minMagLength, Math.Min(Math.Min(rawXForMag.Length, rawYForMag.Length), rawZForMag.Length));

        var magnitudes = new double[minMagLength];
        var rawDisplayMagnitudes = new double[minMagLength];
        double minDyn = 0, maxDyn = 0;

        for (int i = 0; i < minMagLength; i++)
        {
            // Dynamic magnitude (from high-pass data)
            var dynX = highPassX[i];
            var dynY = highPassY[i];
            var dynZ = highPassZ[i];
            // Euclidean norm of the three high-pass axes, in the same units as the input (g in the
            // log lines).
            magnitudes[i] = Math.Sqrt(dynX * dynX + dynY * dynY + dynZ * dynZ);

            // Display magnitude (from raw data)
            var rawX = rawXForMag[i];
            var rawY = rawYForMag[i];
            var rawZ = rawZForMag[i];
            // The same norm over raw bucket maxima. It keeps any steady component the high-pass
            // path removes, so it is usually larger.
            rawDisplayMagnitudes[i] = Math.Sqrt(rawX * rawX + rawY * rawY + rawZ * rawZ);

            // Both accumulators track maxima, of the high-pass and raw magnitudes respectively,
            // and feed only the log line below.
            minDyn = Math.Max(minDyn, magnitudes[i]);
            maxDyn = Math.Max(maxDyn, rawDisplayMagnitudes[i]);
        }

        Console.WriteLine($"[WELD] High-pass magnitude computed. Max={minDyn:F4}g, MaxRaw={maxDyn:F4}g");

        // Step 3: Decimate using MAXIMUM (not mean) to preserve spikes
        var targetSampleRateHz = nativeHz / decimationFactor;
        // Integer bucket size from measured rate over target rate. For example, a decimation
        // factor of 4 gives a 119 Hz target, and 1000 Hz data gives (int)8.40, which is 8. Data
        // already at or below the target gives 0 or 1, which becomes 1.
        var actualDecimationFactor = Math.Max(1, (int)(actualSampleRate / targetSampleRateHz));

        // With a bucket size of 1 the full-resolution arrays are returned as they are, with
        // timestamps trimmed to the same length.
        if (actualDecimationFactor <= 1)
        {
            Console.WriteLine($"[WELD] No additional decimation needed (already at ~{actualSampleRate:F1} Hz)");
            return (timestamps.Take(minMagLength).ToArray(), magnitudes, rawDisplayMagnitudes, actualSampleRate);
        }

        // Integer division drops the tail. For example, 1003 samples in buckets of 8 give 125
        // buckets over the first 1000 samples, and the last 3 samples are discarded.
        var decimatedCount = minMagLength / actualDecimationFactor;
        var decimatedTimestamps = new long[decimatedCount];
        var decimatedMagnitudes = new double[decimatedCount];
        var decimatedRawMagnitudes = new double[decimatedCount];

        // Use MAXIMUM within each bucket to preserve spikes
        for (int i = 0; i < decimatedCount; i++)
        {
            int sourceStart = i * actualDecimationFactor;
            int sourceEnd = Math.Min(sourceStart + actualDecimationFactor, minMagLength);

            // Find the HIGH-PASS magnitude max within this bucket (for sorting)
            double maxVal = magnitudes[sourceStart];
            // The index of the maximum is kept so that the timestamp and the raw magnitude come
            // from the same sample as the peak. On ties the earliest sample wins because the test
            // is strictly greater.
            int maxIdx = sourceStart;

            for (int j = sourceStart + 1; j < sourceEnd; j++)
            {
                if (magnitudes[j] > maxVal)
                {
                    maxVal = magnitudes[j];
                    maxIdx = j;
                }
            }

            // The bucket is stamped with the peak's own time, not the bucket start, so decimated
            // timestamps are irregularly spaced.
            decimatedTimestamps[i] = timestamps[maxIdx];
            decimatedMagnitudes[i] = maxVal;
            decimatedRawMagnitudes[i] = rawDisplayMagnitudes[maxIdx];
        }

        // Reported rate is measured rate divided by bucket size, for example 1000 Hz divided by 8
        // gives 125 Hz.
        var finalSampleRateHz = actualSampleRate / actualDecimationFactor;
        Console.WriteLine($"[WELD] MAX-decimated by {actualDecimationFactor}x: {decimatedCount} samples at ~{finalSampleRateHz:F1} Hz");

        return (decimatedTimestamps, decimatedMagnitudes, decimatedRawMagnitudes, finalSampleRateHz);
    }

    /// <summary>
    /// Compute rolling median for baseline detection (robust against outliers).
    /// </summary>
    private double[] ComputeRollingMedian(double[] data, int windowSize)
    {
        // Centred median over windowSize/2 samples on each side, truncated at the array ends. A
        // window of 300 becomes 301 values inside the array and fewer near the ends. The buffer is
        // cleared and sorted again at every position, so the cost grows with length times window
        // times log window.
        var result = new double[data.Length];
        var halfWindow = windowSize / 2;

        // Use a sorted buffer for efficiency
        var buffer = new List<double>(windowSize);

        for (int i = 0; i < data.Length; i++)
        {
            // Near the start and end the window is clipped rather than padded, so edge medians
            // come from fewer samples.
            var start = Math.Max(0, i - halfWindow);
            var end = Math.Min(data.Length, i + halfWindow + 1);

            buffer.Clear();
            for (int j = start; j < end; j++)
            {
                buffer.Add(data[j]);
            }

            buffer.Sort();
            var mid = buffer.Count / 2;
            // An even count, which only happens at the clipped edges, averages the two middle
            // values. For example, sorted {1, 2, 4, 7} gives 3.
            result[i] = buffer.Count % 2 == 0
                ? (buffer[mid - 1] + buffer[mid]) / 2
                : buffer[mid];
        }

        return result;
    }

    /// <summary>
    /// Find all local maxima that exceed the threshold.
    /// </summary>
    private List<DetectedWeld> FindPeaksAboveThreshold(
        long[] timestamps,
        double[] magnitudes,
        double[] threshold,
        int localMaxWindow)
    {
        // Returns samples that are above their own threshold and strictly greater than every other
        // sample within half the local window on each side. Each result becomes a candidate weld
        // with a confidence score.
        var candidates = new List<DetectedWeld>();
        var n = magnitudes.Length;
        var halfWindow = localMaxWindow / 2;

        // The first and last halfWindow samples are never tested, so peaks there cannot become
        // candidates.
        for (int i = halfWindow; i < n - halfWindow; i++)
        {
            // Must exceed threshold
            if (magnitudes[i] <= threshold[i])
                continue;

            // Must be local maximum (highest in surrounding window)
            bool isLocalMax = true;
            for (int j = i - halfWindow; j <= i + halfWindow; j++)
            {
                // Any neighbour equal to the centre rejects it. A flat top such as 0.5, 0.5
                // produces no candidate at either sample.
                if (j != i && magnitudes[j] >= magnitudes[i])
                {
                    isLocalMax = false;
                    break;
                }
            }

            if (isLocalMax)
            {
                // Ticks are read as UTC. All later time comparisons use these DateTime values.
                var timestamp = new DateTime(timestamps[i], DateTimeKind.Utc);
                // Confidence depends only on how far this sample's magnitude is above its own
                // threshold.
                var confidence = CalculatePeakConfidence(magnitudes[i], threshold[i]);

                candidates.Add(new DetectedWeld
                {
                    Timestamp = timestamp,
                    PeakMagnitude = magnitudes[i],
                    Confidence = confidence
                });
            }
        }

        return candidates;
    }

    /// <summary>
    /// Apply minimum spacing filter - keep only the highest peak within each time window.
    /// </summary>
    private List<DetectedWeld> ApplyMinimumSpacingFilter(
        List<DetectedWeld> candidates,
        double minSpacingSeconds)
    {
        // Groups candidates into windows that start at the first unused candidate and last
        // minSpacingSeconds. Each window keeps only its strongest peak, and the next window starts
        // at the first candidate outside it.
        if (candidates.Count == 0)
            return new List<DetectedWeld>();

        // Sort by timestamp
        var sorted = candidates.OrderBy(w => w.Timestamp).ToList();
        // The order of the output is the order of the sorted input, so the returned list is in
        // time order.
        var filtered = new List<DetectedWeld>();

        // Windows are anchored, not sliding. With spacing 1.0 s and peaks at 0.0 s (0.5), 0.8 s
        // (0.9) and 1.6 s (0.4), the first window keeps 0.8 s and the next starts at 1.6 s, so
        // kept peaks can be 0.8 s apart.
        int i = 0;
        while (i < sorted.Count)
        {
            // Find all peaks within minimum spacing
            var windowEnd = sorted[i].Timestamp.AddSeconds(minSpacingSeconds);
            var bestInWindow = sorted[i];
            int j = i + 1;

            // The end bound is exclusive: a candidate exactly minSpacingSeconds after the window
            // start begins a new window.
            while (j < sorted.Count && sorted[j].Timestamp < windowEnd)
            {
                if (sorted[j].PeakMagnitude > bestInWindow.PeakMagnitude)
                {
                    bestInWindow = sorted[j];
                }
                j++;
            }

            // Keep the best peak from this window
            filtered.Add(bestInWindow);

            // Update TimeSincePreviousWeld
            if (filtered.Count > 1)
            {
                var prev = filtered[filtered.Count - 2];
                // The interval is measured to the previously kept peak. The first kept weld keeps
                // its default TimeSincePreviousWeld, which the later filters check with HasValue.
                bestInWindow.TimeSincePreviousWeld = (bestInWindow.Timestamp - prev.Timestamp).TotalSeconds;
            }

            // Jumping to j consumes every candidate in the window, including the ones that lost to
            // the best peak.
            i = j;
        }

        return filtered;
    }

    /// <summary>
    /// Calculate confidence score based on how much the peak exceeds the threshold.
    /// </summary>
    private double CalculatePeakConfidence(double peakValue, double threshold)
    {
        // A non-positive threshold gives full confidence. Otherwise the result is 0.5 +
        // 0.5·tanh((ratio − 1.5)/1.5): ratio 1.0 gives about 0.34, ratio 1.5 gives 0.5 and ratio 3
        // gives about 0.88, so a peak must be 1.5 times its threshold to reach 0.5.
        if (threshold <= 0) return 1.0;

        // Ratio of peak to threshold (1.0 = at threshold, 2.0 = 2x threshold)
        var ratio = peakValue / threshold;

        // Map to 0.5-1.0 range (anything above threshold is at least 50% confidence)
        // Use tanh for smooth saturation at high values
        return Math.Min(1.0, 0.5 + 0.5 * Math.Tanh((ratio - 1.5) / 1.5));
    }

    /// <summary>
    /// Validate that detected welds follow expected periodic pattern.
    /// </summary>
    private void ApplyPeriodicityValidation(
        List<DetectedWeld> welds,
        double toleranceFraction,
        List<Stoppage>? stoppages)
    {
        // Compares each weld's stored interval with the median interval and marks as filtered only
        // those shorter than half the lower tolerance bound. Long gaps, with or without a
        // stoppage, are left unflagged.
        if (welds.Count < 3)
            return;

        // Calculate median interval between consecutive valid welds
        var intervals = welds
            .Where(w => w.TimeSincePreviousWeld.HasValue && w.TimeSincePreviousWeld.Value > 0)
            .Select(w => w.TimeSincePreviousWeld!.Value)
            .ToList();

        // Fewer than three positive intervals give no usable median, so nothing is flagged.
        if (intervals.Count < 3)
            return;

        var sortedIntervals = intervals.OrderBy(x => x).ToList();
        // For an even count this picks the upper middle value without averaging. For example, {8,
        // 9, 11, 12} gives 11.
        var medianInterval = sortedIntervals[sortedIntervals.Count / 2];

        Console.WriteLine($"[WELD] Median interval: {medianInterval:F2}s");

        // Flag welds with anomalous intervals
        var minExpected = medianInterval * (1 - toleranceFraction);
        // Tolerance band around the median. For example, median 10 s and tolerance 0.3 give 7–13
        // s, and only intervals under 3.5 s are filtered below.
        var maxExpected = medianInterval * (1 + toleranceFraction);

        // The first weld is skipped because it has no preceding interval.
        foreach (var weld in welds.Skip(1))
        {
            if (!weld.TimeSincePreviousWeld.HasValue)
                continue;

            var interval = weld.TimeSincePreviousWeld.Value;

            // Check if within tolerance
            if (interval >= minExpected && interval <= maxExpected)
                continue;

            // Could be missed weld (very long gap), not necessarily wrong
            if (interval > maxExpected && stoppages != null)
            {
                // Check if stoppage explains the gap
                var weldIndex = welds.IndexOf(weld);
                // IndexOf searches the list on each long gap, so this lookup is linear in the
                // number of welds.
                if (weldIndex > 0)
                {
                    var prevWeld = welds[weldIndex - 1];
                    // A gap counts as explained only when a Stoppage-class stoppage lies entirely
                    // between the two weld timestamps. Launcher and Receiver stoppages do not
                    // count.
                    var hasStoppage = stoppages.Any(s =>
                        s.StartTime >= prevWeld.Timestamp &&
                        s.EndTime <= weld.Timestamp &&
                        s.Classification == StoppageType.Stoppage);

                    if (hasStoppage)
                        continue; // Gap is explained by stoppage, don't flag
                }
            }

            // Flag if interval is much shorter than expected (likely false positive)
            if (interval < minExpected * 0.5)
            {
                // Intervals stay as stored by the spacing filter, so flagging one weld does not
                // change its neighbour's TimeSincePreviousWeld or the median.
                weld.IsFiltered = true;
                weld.Notes = $"Filtered: interval too short ({interval:F2}s vs median {medianInterval:F2}s)";
            }
        }
    }

    /// <summary>
    /// Calculate speed profile from valid welds.
    /// If joint length is known (convert mode), calculates actual speeds.
    /// Otherwise calculates relative speeds.
    /// Speed is calculated between launch and receive stoppages.
    /// </summary>
    private WeldBasedSpeedProfile CalculateSpeedProfile(List<DetectedWeld> validWelds, DateTime? launchTime = null, DateTime? receiveTime = null)
    {
        // Builds one speed segment per pair of consecutive given welds, in list order. It also
        // sets SpeedMph, DistanceFromPreviousWeldFeet and RelativeSpeed on the later weld of each
        // pair, and computes interval and mph statistics only from segments inside the
        // launch–receive window.
        var profile = new WeldBasedSpeedProfile
        {
            HasRealUnits = _config.ExpectedJointLengthFeet.HasValue,
            JointLengthFeet = _config.ExpectedJointLengthFeet
        };

        // With fewer than two welds there are no intervals, and the profile carries only the unit
        // settings.
        if (validWelds.Count < 2)
            return profile;

        var speedSegments = new List<SpeedEstimate>();
        var weldsPerSecondList = new List<double>();

        // Weld numbers copied into segments were assigned before this call, so they match the
        // numbering on the welds.
        for (int i = 1; i < validWelds.Count; i++)
        {
            var prevWeld = validWelds[i - 1];
            var currentWeld = validWelds[i];

            var intervalSeconds = (currentWeld.Timestamp - prevWeld.Timestamp).TotalSeconds;
            // Non-positive intervals are skipped, so no segment is made for that pair and the pair
            // is left out of the list of welds per second.
            if (intervalSeconds <= 0)
                continue;

            // Welds per second is the reciprocal of the interval; a 2 s gap gives 0.5.
            var wps = 1.0 / intervalSeconds;
            weldsPerSecondList.Add(wps);

            var estimate = new SpeedEstimate
            {
                StartTime = prevWeld.Timestamp,
                EndTime = currentWeld.Timestamp,
                StartWeldNumber = prevWeld.WeldNumber,
                EndWeldNumber = currentWeld.WeldNumber,
                WeldsPerSecond = wps
            };

            // If we have joint length, calculate actual speed
            // Speed = joint_length / time_between_welds
            if (_config.ExpectedJointLengthFeet.HasValue)
            {
                var jointLengthFeet = _config.ExpectedJointLengthFeet.Value;
                // Speed is one joint length per interval. For example, 40 ft in 2 s gives 20 ft/s.
                estimate.SpeedFps = jointLengthFeet / intervalSeconds;
                // 20 ft/s × 3600 / 5280 gives about 13.64 mph.
                estimate.SpeedMph = (estimate.SpeedFps * 3600) / 5280; // fps to mph

                // Store on weld for display in table (speed of the segment ending at this weld)
                currentWeld.SpeedMph = estimate.SpeedMph;
                // Every segment ending at a weld is assumed to be exactly one joint long, so the
                // weld's distance equals the configured joint length.
                currentWeld.DistanceFromPreviousWeldFeet = jointLengthFeet;
            }

            speedSegments.Add(estimate);
        }

        // Calculate relative speeds (normalized to max WPS in the dataset)
        if (weldsPerSecondList.Count > 0)
        {
            // Normalising by the fastest segment makes that segment 1.0. For example, intervals of
            // 2 s and 4 s give 0.5 and 0.25 welds per second, and relative speeds of 1.0 and 0.5.
            var maxWps = weldsPerSecondList.Max();
            profile.MaxWeldsPerSecond = maxWps;

            foreach (var segment in speedSegments)
            {
                // The maximum comes from all segments, including those outside the launch–receive
                // window.
                segment.RelativeSpeed = segment.WeldsPerSecond / maxWps;
            }

            // Also set relative speed on welds for chart tooltips/display
            for (int i = 1; i < validWelds.Count; i++)
            {
                // Intervals are recomputed from weld timestamps here so the weld-level value
                // matches the segment that ends at that weld.
                var intervalSeconds = (validWelds[i].Timestamp - validWelds[i - 1].Timestamp).TotalSeconds;
                if (intervalSeconds > 0)
                {
                    validWelds[i].RelativeSpeed = (1.0 / intervalSeconds) / maxWps;
                }
            }
        }

        // The profile keeps every segment. Only the statistics below are limited to the
        // launch–receive window.
        profile.SpeedSegments = speedSegments;

        // Filter by launch/receive times if provided
        var filteredSegments = speedSegments.AsEnumerable();
        // A segment is kept only if it lies entirely inside the window: it starts at or after
        // launch and ends at or before receive.
        if (launchTime.HasValue)
        {
            filteredSegments = filteredSegments.Where(s => s.StartTime >= launchTime.Value);
        }
        if (receiveTime.HasValue)
        {
            filteredSegments = filteredSegments.Where(s => s.EndTime <= receiveTime.Value);
        }

        var filteredList = filteredSegments.ToList();
        Console.WriteLine($"[WELD] Speed stats: {filteredList.Count} of {speedSegments.Count} segments between launch/receive");

        // Set stats on profile from filtered segments
        // Interval stats (filtered by launch/receive)
        if (filteredList.Count > 0)
        {
            // Interval statistics are read from each segment's IntervalSeconds property.
            // Non-positive values are dropped before Min, Max and Average.
            var intervals = filteredList
                .Where(s => s.IntervalSeconds > 0)
                .Select(s => s.IntervalSeconds)
                .ToList();

            if (intervals.Count > 0)
            {
                profile.MinIntervalSeconds = intervals.Min();
                profile.MaxIntervalSeconds = intervals.Max();
                profile.AverageIntervalSeconds = intervals.Average();
            }
        }

        // Speed stats (filtered by launch/receive) - if we have joint length
        if (filteredList.Count > 0 && _config.ExpectedJointLengthFeet.HasValue)
        {
            // Mph statistics need a configured joint length. CalculateSmoothedSpeedProfile later
            // overwrites these three values with smoothed figures when it finds any.
            var speeds = filteredList
                .Where(s => s.SpeedMph.HasValue)
                .Select(s => s.SpeedMph!.Value)
                .ToList();

            if (speeds.Count > 0)
            {
                profile.MaxSpeedMph = speeds.Max();
                profile.MinSpeedMph = speeds.Min();
                profile.AverageSpeedMph = speeds.Average();
            }
        }

        return profile;
    }

    /// <summary>
    /// Calculate quality metrics for the weld detection.
    /// </summary>
    private WeldDetectionQuality CalculateQualityMetrics(List<DetectedWeld> welds)
    {
        // Scores the unfiltered welds by their confidence, the share of high-confidence peaks and
        // the regularity of their intervals. The result is a reliability flag, a message and a
        // weighted overall score.
        var quality = new WeldDetectionQuality();
        var validWelds = welds.Where(w => !w.IsFiltered).ToList();

        // With no valid welds only the message is set; the other metrics keep their default
        // values.
        if (validWelds.Count == 0)
        {
            quality.QualityMessage = "No welds detected";
            return quality;
        }

        // Confidence metrics
        quality.AverageConfidence = validWelds.Average(w => w.Confidence);
        // Percentage of welds with confidence strictly above 0.7. For example, 15 of 20 gives 75.
        quality.HighConfidencePercent = validWelds.Count(w => w.Confidence > 0.7) * 100.0 / validWelds.Count;

        // Interval regularity
        var intervals = validWelds
            .Where(w => w.TimeSincePreviousWeld.HasValue && w.TimeSincePreviousWeld.Value > 0)
            .Select(w => w.TimeSincePreviousWeld!.Value)
            .ToList();

        if (intervals.Count > 0)
        {
            // Intervals come from TimeSincePreviousWeld as set by the spacing filter, so they are
            // not recomputed around filtered welds.
            var mean = intervals.Average();
            // Population variance, divided by n. For example, intervals 9, 10 and 11 give mean 10,
            // variance 0.667, standard deviation 0.816 and CV 0.082.
            var variance = intervals.Sum(x => Math.Pow(x - mean, 2)) / intervals.Count;
            quality.IntervalStdDev = Math.Sqrt(variance);
            quality.IntervalCV = mean > 0 ? quality.IntervalStdDev / mean : 0;
        }

        // Determine reliability
        quality.IsReliable =
            quality.AverageConfidence > 0.6 &&
            quality.HighConfidencePercent > 50 &&
            quality.IntervalCV < 0.5;

        // Generate message
        if (quality.IsReliable)
        {
            // Messages are checked in order. An unreliable run with average confidence below 0.6
            // always gets the low-confidence message, even when spacing is also irregular.
            quality.QualityMessage = $"Good detection quality. {validWelds.Count} welds with {quality.AverageConfidence:P0} average confidence.";
        }
        else if (quality.AverageConfidence < 0.6)
        {
            quality.QualityMessage = "Low confidence detection. Consider adjusting threshold settings.";
        }
        else if (quality.IntervalCV > 0.5)
        {
            quality.QualityMessage = "Irregular weld spacing detected. May indicate multi-diameter pipeline or detection noise.";
        }
        else
        {
            // Reached when the run is not reliable but neither the confidence nor the CV test
            // above applies, for example when too few welds are high-confidence.
            quality.QualityMessage = $"Detection completed. {validWelds.Count} welds detected.";
        }

        // Overall score (weighted combination)
        var confScore = quality.AverageConfidence; // 0-1
        var consistencyScore = quality.HighConfidencePercent / 100.0; // 0-1
        // A CV above 1 gives a regularity score of 0 rather than a negative value.
        var regularityScore = Math.Max(0, 1 - quality.IntervalCV); // 0-1 (lower CV = higher score)

        // Weighted sum. For example, confidence 0.8, 75% high-confidence and CV 0.1 give 0.4 +
        // 0.1875 + 0.225 = 0.8125.
        quality.OverallQualityScore = confScore * 0.5 + consistencyScore * 0.25 + regularityScore * 0.25;

        return quality;
    }

    /// <summary>
    /// Detect notable features (diameter changes, welds of interest) using the proven algorithm.
    /// Uses sliding window comparison of amplitude and spacing to find significant changes.
    /// </summary>
    private List<NotableFeature> DetectNotableFeatures(List<DetectedWeld> validWelds, WeldBasedSpeedProfile speedProfile)
    {
        // Use configurable window size and thresholds
        var windowSize = _config.NotableFeatureWindowSize;
        // Thresholds are configured as percentages and turned into fractions here; 20 becomes 0.2.
        // All change values below are compared as fractions.
        var ampThreshold = _config.NotableFeatureAmplitudeThresholdPercent / 100.0;
        var intThreshold = _config.NotableFeatureSpacingThresholdPercent / 100.0;
        var method = _config.NotableFeatureComparisonMethod;

        // Minimum spacing between features should equal window size to avoid overlapping comparisons
        var minSpacing = windowSize;

        Console.WriteLine($"[WELD] Notable feature detection: windowSize={windowSize}, ampThreshold={ampThreshold:P0}, spacingThreshold={intThreshold:P0}, method={method}, minSpacing={minSpacing}");

        var features = new List<NotableFeature>();

        // Each tested weld needs a full window on both sides plus itself. A window of 5 needs at
        // least 11 welds.
        if (validWelds.Count < windowSize * 2 + 1)
        {
            Console.WriteLine($"[WELD] Not enough welds ({validWelds.Count}) for notable feature detection (need at least {windowSize * 2 + 1})");
            return features;
        }

        // Sort by timestamp to ensure correct order
        var sortedWelds = validWelds.OrderBy(w => w.Timestamp).ToList();

        // Pre-compute data arrays - use PEAK magnitude for detection (not smoothed values)
        var amplitudes = sortedWelds.Select(w => w.PeakMagnitude).ToArray();
        // intervals[k] holds the gap ending at weld k, so index 0 has no gap and is set to 0.
        var intervals = new double[sortedWelds.Count];
        intervals[0] = 0; // First weld has no preceding interval

        for (int i = 1; i < sortedWelds.Count; i++)
        {
            intervals[i] = (sortedWelds[i].Timestamp - sortedWelds[i - 1].Timestamp).TotalSeconds;
        }

        // Find all candidate change points using selected comparison method
        var candidates = new List<(int Index, double ChangeScore, double AmpChange, double IntChange, double AmpBefore, double AmpAfter, double IntBefore, double IntAfter)>();

        // Centres run from windowSize to Count − windowSize − 1. The amplitude windows are the
        // windowSize welds before the centre and the windowSize welds after it, and the centre
        // weld is left out of both. For example, window 5 at centre 10 uses welds 5–9 and 11–15.
        for (int i = windowSize; i < sortedWelds.Count - windowSize; i++)
        {
            // Calculate values using the selected comparison method
            double ampBefore, ampAfter, ampChange;
            switch (method)
            {
                case NotableFeatureComparisonMethod.Median:
                    // Each median window lies fully inside the array for every centre in this
                    // loop, so GetMedian never takes its out-of-range return of 0 here.
                    ampBefore = GetMedian(amplitudes, i - windowSize, windowSize);
                    ampAfter = GetMedian(amplitudes, i + 1, windowSize);
                    // Relative change as a fraction. For example, before 0.20 g and after 0.30 g
                    // give +0.5. A zero baseline gives 0 instead of dividing.
                    ampChange = ampBefore > 0 ? (ampAfter - ampBefore) / ampBefore : 0;
                    break;
                case NotableFeatureComparisonMethod.Percentile75:
                    ampBefore = GetPercentile(amplitudes, i - windowSize, windowSize, 0.75);
                    ampAfter = GetPercentile(amplitudes, i + 1, windowSize, 0.75);
                    ampChange = ampBefore > 0 ? (ampAfter - ampBefore) / ampBefore : 0;
                    break;
                case NotableFeatureComparisonMethod.Both:
                {
                    // Compare both median and 75th percentile changes
                    var medBefore = GetMedian(amplitudes, i - windowSize, windowSize);
                    // The Both method computes the median and 75th-percentile changes on the same
                    // two windows.
                    var medAfter = GetMedian(amplitudes, i + 1, windowSize);
                    var medChange = medBefore > 0 ? (medAfter - medBefore) / medBefore : 0;

                    var p75Before = GetPercentile(amplitudes, i - windowSize, windowSize, 0.75);
                    var p75After = GetPercentile(amplitudes, i + 1, windowSize, 0.75);
                    var p75Change = p75Before > 0 ? (p75After - p75Before) / p75Before : 0;

                    // Use whichever has smaller absolute change
                    if (Math.Abs(medChange) < Math.Abs(p75Change))
                    {
                        // The smaller change in absolute value is reported, so a feature shows the
                        // more conservative of the two shifts.
                        ampChange = medChange;
                        ampBefore = medBefore;
                        ampAfter = medAfter;
                    }
                    else
                    {
                        ampChange = p75Change;
                        ampBefore = p75Before;
                        ampAfter = p75After;
                    }

                    // Only flag if BOTH exceed threshold (stricter filtering)
                    bool bothMedExceed = Math.Abs(medChange) >= ampThreshold;
                    bool bothP75Exceed = Math.Abs(p75Change) >= ampThreshold;
                    // If either statistic is under threshold, the amplitude change is zeroed. The
                    // weld can then qualify only through spacing.
                    if (!bothMedExceed || !bothP75Exceed)
                    {
                        // Not an amplitude feature
                        ampChange = 0;
                    }
                    break;
                }
                case NotableFeatureComparisonMethod.Distribution:
                default:
                {
                    // Multi-metric distribution comparison:
                    // Compare the 25th percentile, median and 75th percentile before vs after
                    var p25Before = GetPercentile(amplitudes, i - windowSize, windowSize, 0.25);
                    // The Distribution method, which is also the default, compares the 25th, 50th
                    // and 75th percentiles of the two windows.
                    var p25After = GetPercentile(amplitudes, i + 1, windowSize, 0.25);
                    var medianBefore = GetMedian(amplitudes, i - windowSize, windowSize);
                    var medianAfter = GetMedian(amplitudes, i + 1, windowSize);
                    var p75Before = GetPercentile(amplitudes, i - windowSize, windowSize, 0.75);
                    var p75After = GetPercentile(amplitudes, i + 1, windowSize, 0.75);

                    // Calculate relative changes at different percentile points
                    var p25Change = p25Before > 0 ? (p25After - p25Before) / p25Before : 0;
                    var medianChange = medianBefore > 0 ? (medianAfter - medianBefore) / medianBefore : 0;
                    var p75Change = p75Before > 0 ? (p75After - p75Before) / p75Before : 0;

                    // For a true diameter change, we expect CONSISTENT change across the distribution
                    // Use the MINIMUM change to ensure consistency (all points moved same direction)
                    var consistentChange = p25Change;
                    // Starts from the 25th-percentile change and keeps whichever of the three
                    // changes is smallest in absolute value, along with its before and after
                    // values.
                    ampBefore = p25Before;
                    ampAfter = p25After;

                    if (Math.Abs(medianChange) < Math.Abs(consistentChange))
                    {
                        consistentChange = medianChange;
                        ampBefore = medianBefore;
                        ampAfter = medianAfter;
                    }
                    if (Math.Abs(p75Change) < Math.Abs(consistentChange))
                    {
                        consistentChange = p75Change;
                        ampBefore = p75Before;
                        ampAfter = p75After;
                    }

                    // For distribution method, ampChange is the consistent change across all percentiles
                    ampChange = consistentChange;

                    // Each of the three percentile changes is tested against the threshold on its
                    // own absolute value.
                    bool p25Exceeds = Math.Abs(p25Change) >= ampThreshold;
                    bool medExceeds = Math.Abs(medianChange) >= ampThreshold;
                    bool p75Exceeds = Math.Abs(p75Change) >= ampThreshold;

                    // Require all three percentiles to exceed the threshold
                    if (!p25Exceeds || !medExceeds || !p75Exceeds)
                    {
                        // Not all percentiles shifted - likely noise, not a diameter change
                        ampChange = 0;
                    }
                    break;
                }
            }

            // Interval (spacing) uses median comparison
            var intBefore = GetMedian(intervals, Math.Max(1, i - windowSize + 1), Math.Min(windowSize, i)); // Start from index 1 to exclude first weld's 0 interval
            // Spacing windows are offset from the amplitude ones. The before window holds the gaps
            // ending at welds i−w+1 through i, which includes the gap into the centre, and the
            // after window holds the gaps ending at welds i+1 through i+w. At centre 10 with
            // window 5 these are gaps 6–10 and 11–15.
            var intAfter = GetMedian(intervals, i + 1, windowSize);

            // Calculate the relative spacing change
            var intChange = intBefore > 0 ? (intAfter - intBefore) / intBefore : 0;

            // Check if either threshold is exceeded (BEFORE choosing featureType!)
            bool isAmpSignificant = Math.Abs(ampChange) >= ampThreshold;
            // A positive spacing change means longer gaps after the centre, meaning fewer welds
            // per second.
            bool isIntSignificant = Math.Abs(intChange) >= intThreshold;

            // A centre becomes a candidate if either the amplitude or the spacing change reaches
            // its threshold.
            if (!isAmpSignificant && !isIntSignificant)
                continue;

            // Calculate combined change score
            var changeScore = Math.Abs(ampChange) / ampThreshold + Math.Abs(intChange) / intThreshold;

            // The score adds each change measured in threshold units. For example, amplitude 0.3
            // with threshold 0.2 gives 1.5 and spacing 0.1 with threshold 0.25 gives 0.4, for a
            // total of 1.9.
            candidates.Add((i, changeScore, ampChange, intChange, ampBefore, ampAfter, intBefore, intAfter));
        }

        Console.WriteLine($"[WELD] Found {candidates.Count} candidate change points before peak selection");

        // Select best candidate within minSpacing, using greedy approach
        var selectedFeatures = new List<(int Index, double ChangeScore, double AmpChange, double IntChange, double AmpBefore, double AmpAfter, double IntBefore, double IntAfter)>();

        // Greedy selection from highest score down. Equal scores keep their original order, which
        // is earlier index first, because the sort is stable.
        foreach (var candidate in candidates.OrderByDescending(c => c.ChangeScore))
        {
            // Check if within minSpacing of any already selected feature
            bool tooClose = selectedFeatures.Any(s => Math.Abs(s.Index - candidate.Index) < minSpacing);
            // A candidate is dropped if it lies fewer than windowSize welds from any already
            // selected one, so selected features are at least windowSize welds apart.
            if (!tooClose)
            {
                selectedFeatures.Add(candidate);
            }
        }

        // Sort by index for chronological order
        selectedFeatures = selectedFeatures.OrderBy(c => c.Index).ToList();

        Console.WriteLine($"[WELD] After peak selection: {selectedFeatures.Count} notable features");

        // Convert to NotableFeature objects
        int featureNumber = 1;
        // Significance is recomputed from the stored change values with the same thresholds, so
        // every selected candidate meets at least one of them.
        foreach (var (index, changeScore, ampChange, intChange, ampBefore, ampAfter, intBefore, intAfter) in selectedFeatures)
        {
            var isAmpSignificant = Math.Abs(ampChange) >= ampThreshold;
            var isIntSignificant = Math.Abs(intChange) >= intThreshold;

            // Both changes significant gives DiameterChange, amplitude alone gives
            // AmplitudeChange, and otherwise spacing must be the significant one.
            NotableFeatureType featureType;
            if (isAmpSignificant && isIntSignificant)
                featureType = NotableFeatureType.DiameterChange;
            else if (isAmpSignificant)
                featureType = NotableFeatureType.AmplitudeChange;
            else
                featureType = NotableFeatureType.SpacingChange;

            // Calculate confidence based on how much it exceeds threshold
            var confidence = Math.Min(1.0, changeScore / 2.0);

            // Build description
            var description = BuildFeatureDescription(featureType, ampChange, intChange, ampBefore, ampAfter, intBefore, intAfter, ampThreshold, intThreshold);

            // Calculate speed at the moments before and after the feature
            // Use smoothed segments directly at feature timestamp (no window averaging - data is already smoothed)
            double? speedBeforeMph = null;
            // The score of 1.9 from the example above gives confidence 0.95; any score of 2 or
            // more gives 1.0.
            double? speedAfterMph = null;

            // When smoothed segments exist, speed before is read one median spacing before the
            // feature and speed after at the feature time itself. The nearest smoothed segment is
            // found by the profile's GetSmoothedSpeedAtTime.
            if (speedProfile.SmoothedSpeedSegments.Count > 0)
            {
                var featureTime = sortedWelds[index].Timestamp;
                // intBefore is in seconds, so it shifts the lookup back by one typical gap before
                // the feature.
                var beforeSpeed = speedProfile.GetSmoothedSpeedAtTime(featureTime.AddSeconds(-intBefore));
                var afterSpeed = speedProfile.GetSmoothedSpeedAtTime(featureTime);
                speedBeforeMph = beforeSpeed?.SpeedMph;
                speedAfterMph = afterSpeed?.SpeedMph;
            }
            else if (speedProfile.JointLengthFeet.HasValue)
            {
                // distance = speed × time, so speed = distance / time
                // speed_fps = jointLength / intervalSeconds, speed_mph = (fps * 3600) / 5280
                var jointLength = speedProfile.JointLengthFeet.Value;
                // Without smoothed data but with a joint length, speeds come directly from the
                // median spacings. For example, 40 ft over 2 s gives about 13.6 mph.
                if (intBefore > 0)
                {
                    speedBeforeMph = (jointLength / intBefore) * 3600 / 5280;
                }
                if (intAfter > 0)
                {
                    speedAfterMph = (jointLength / intAfter) * 3600 / 5280;
                }
            }

            // index refers to the time-sorted copy, so the timestamp and weld number come from the
            // weld at that sorted position.
            var notableFeature = new NotableFeature
            {
                FeatureNumber = featureNumber++,
                FeatureType = featureType,
                Timestamp = sortedWelds[index].Timestamp,
                WeldNumber = sortedWelds[index].WeldNumber,
                Confidence = confidence,
                Description = description,
                AmplitudeBefore = ampBefore,
                AmplitudeAfter = ampAfter,
                AmplitudeChangePercent = ampChange * 100,
                SpacingBefore = intBefore,
                SpacingAfter = intAfter,
                SpacingChangePercent = intChange * 100,
                SpeedBeforeMph = speedBeforeMph,
                SpeedAfterMph = speedAfterMph
            };

            features.Add(notableFeature);
            Console.WriteLine($"[WELD] Notable feature #{featureNumber - 1} at weld #{sortedWelds[index].WeldNumber}: {featureType} " +
                            $"(amp: {ampChange:+0.0%;-0.0%}, spacing: {intChange:+0.0%;-0.0%})");
        }

        return features;
    }

    /// <summary>
    /// Get median value from a double array at specified range.
    /// </summary>
    private double GetMedian(double[] values, int startIndex, int count)
    {
        // Any window that does not fit inside the array, or is empty, returns 0. Callers treat 0
        // as an unusable baseline through their greater-than-zero checks.
        if (count <= 0 || startIndex < 0 || startIndex + count > values.Length)
            return 0;

        var subset = new double[count];
        Array.Copy(values, startIndex, subset, 0, count);
        // Sorting works on a copied slice, so the input array's order is unchanged.
        Array.Sort(subset);

        if (count % 2 == 0)
            return (subset[count / 2 - 1] + subset[count / 2]) / 2;
        else
            return subset[count / 2];
    }

    /// <summary>
    /// Get percentile value from a double array using linear interpolation.
    /// </summary>
    private double GetPercentile(double[] values, int startIndex, int count, double percentile)
    {
        // Same range guard as GetMedian. The percentile is a fraction from 0 to 1, and sorting
        // again works on a copy.
        if (count <= 0 || startIndex < 0 || startIndex + count > values.Length)
            return 0;

        var subset = new double[count];
        Array.Copy(values, startIndex, subset, 0, count);
        Array.Sort(subset);

        // Calculate position using linear interpolation
        var position = percentile * (count - 1);
        // Position in the sorted slice. For 5 values at 0.75 it is exactly 3, so subset[3] is
        // returned; for 4 values it is 2.25.
        var floorIndex = (int)Math.Floor(position);
        var ceilIndex = (int)Math.Ceiling(position);

        if (floorIndex == ceilIndex)
        {
            return subset[floorIndex];
        }

        // Linear blend between neighbours. At 2.25 the result is 0.75 × subset[2] + 0.25 ×
        // subset[3].
        var fraction = position - floorIndex;
        return subset[floorIndex] * (1 - fraction) + subset[ceilIndex] * fraction;
    }

    /// <summary>
    /// Build a human-readable description for a notable feature with threshold filtering.
    /// </summary>
    private string BuildFeatureDescription(
        NotableFeatureType featureType,
        double ampChangePercent,
        double intChangePercent,
        double ampBefore,
        double ampAfter,
        double intBefore,
        double intAfter,
        double ampThreshold,
        double intThreshold)
    {
        // The parameters named ChangePercent hold fractions such as 0.3. The P0 format multiplies
        // them by 100 when printing, and the threshold checks compare fractions with fractions.
        var parts = new List<string>();

        // Type description
        switch (featureType)
        {
            case NotableFeatureType.DiameterChange:
                parts.Add("Likely diameter change");
                break;
            case NotableFeatureType.AmplitudeChange:
                parts.Add("Weld amplitude change");
                break;
            case NotableFeatureType.SpacingChange:
                parts.Add("Weld spacing change");
                break;
        }

        // Amplitude details
        if (Math.Abs(ampChangePercent) >= ampThreshold)
        {
            // A detail is shown only for a change that passes its threshold. A zeroed amplitude
            // change from the Both or Distribution methods therefore adds no amplitude text.
            var changeDir = ampChangePercent > 0 ? "increased" : "decreased";
            parts.Add($"amplitude {changeDir} {Math.Abs(ampChangePercent):P0} ({ampBefore:F3}g → {ampAfter:F3}g)");
        }

        // Interval details
        if (Math.Abs(intChangePercent) >= intThreshold)
        {
            // For spacing, "increased" means the gaps got longer.
            var changeDir = intChangePercent > 0 ? "increased" : "decreased";
            parts.Add($"spacing {changeDir} {Math.Abs(intChangePercent):P0} ({intBefore:F2}s → {intAfter:F2}s)");
        }

        // Parts are joined with semicolons, starting with the type phrase, for example "Weld
        // spacing change; spacing decreased 30% (2.00s → 1.40s)".
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Enrich detected welds with pressure and temperature from weld locations.
    /// </summary>
    private async Task EnrichWeldsWithSensorDataAsync(
        BinaryDataStorage storage,
        List<DetectedWeld> welds)
    {
        // Assigns each weld the pressure and temperature of the nearest sample in one bulk query
        // per sensor over the whole weld time span.
        if (welds.Count == 0)
            return;

        // Uses the first and last list entries as the span, widened by 1 s on each side, so the
        // list is expected to be in time order.
        var startTime = welds.First().Timestamp.AddSeconds(-1);
        var endTime = welds.Last().Timestamp.AddSeconds(1);

        // Check for pressure data
        try
        {
            // Requests about ten points per weld over the span. Each weld takes its value from the
            // bucket's MinValues entry.
            var pressureResult = await storage.CalculateZoomDataAsync(
                SensorType.Pressure, startTime, endTime, welds.Count * 10);

            if (pressureResult.Data.Count > 0)
            {
                foreach (var weld in welds)
                {
                    // Welds are updated only when pressure data exists. An exception from this
                    // sensor is swallowed, so temperature is still attempted and pressures keep
                    // their earlier values.
                    weld.Pressure = GetValueAtTimestamp(
                        pressureResult.Data.Timestamps,
                        pressureResult.Data.MinValues,
                        weld.Timestamp);
                }
            }
        }
        catch { }

        // Check for temperature data
        try
        {
            // Temperature has its own try block, so a failure here leaves pressures that were
            // already assigned in place.
            var tempResult = await storage.CalculateZoomDataAsync(
                SensorType.Temperature, startTime, endTime, welds.Count * 10);

            if (tempResult.Data.Count > 0)
            {
                foreach (var weld in welds)
                {
                    weld.Temperature = GetValueAtTimestamp(
                        tempResult.Data.Timestamps,
                        tempResult.Data.MinValues,
                        weld.Timestamp);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Get value at specific timestamp using binary search.
    /// </summary>
    private double? GetValueAtTimestamp(long[] timestamps, float[] values, DateTime targetTime)
    {
        // Binary search for the sample nearest in time. It expects ascending timestamps and a
        // values array at least as long as the timestamp array.
        if (timestamps.Length == 0)
            return null;

        var targetTicks = targetTime.Ticks;

        // Binary search for closest timestamp
        int left = 0, right = timestamps.Length - 1;
        // This finds the first index whose time is at or after the target. If every sample is
        // earlier, it ends at the last index.
        while (left < right)
        {
            var mid = (left + right) / 2;
            if (timestamps[mid] < targetTicks)
                left = mid + 1;
            else
                right = mid;
        }

        // Check adjacent indices for closest match
        if (left > 0)
        {
            // The previous sample wins only when strictly closer. For example, times 10, 20 and 30
            // with target 24 stop at 30, but 20 is 4 away against 6, so 20's value is used. An
            // exact tie keeps the later sample.
            var diffLeft = Math.Abs(timestamps[left] - targetTicks);
            var diffPrev = Math.Abs(timestamps[left - 1] - targetTicks);
            if (diffPrev < diffLeft)
                left = left - 1;
        }

        // An empty array returns null above, so here left is always a valid index.
        return values[left];
    }

    /// <summary>
    /// Calculate a smoothed version of the speed profile using a median filter.
    /// Stoppages (very low WPS with long intervals) are excluded from smoothing to preserve them as flat regions.
    /// Creates a separate smoothed set of segments for charting.
    /// </summary>
    private void CalculateSmoothedSpeedProfile(WeldBasedSpeedProfile profile, int medianWindowSize = 5, DateTime? launchTime = null, DateTime? receiveTime = null)
    {
        // Median-smooths welds per second across the raw segments, keeping stoppage-like segments
        // at their raw value. It builds a parallel list of smoothed segments with the same times
        // and weld numbers, then overwrites the profile's mph statistics with smoothed values
        // inside the launch–receive window.
        var rawSegments = profile.SpeedSegments;

        Console.WriteLine($"[WELD] CalculateSmoothedSpeedProfile: {rawSegments.Count} segments, windowSize={medianWindowSize}");

        // With fewer segments than the window, the smoothed list is a field-by-field copy of the
        // raw segments, and the profile's mph statistics stay as CalculateSpeedProfile set them.
        if (rawSegments.Count < medianWindowSize)
        {
            Console.WriteLine($"[WELD] Not enough segments for median filter, copying {rawSegments.Count} segments as-is");
            // New objects are created so that later edits to smoothed segments never touch raw
            // ones.
            profile.SmoothedSpeedSegments = rawSegments.Select(s => new SpeedEstimate
            {
                StartTime = s.StartTime,
                EndTime = s.EndTime,
                StartWeldNumber = s.StartWeldNumber,
                EndWeldNumber = s.EndWeldNumber,
                WeldsPerSecond = s.WeldsPerSecond,
                SpeedFps = s.SpeedFps,
                SpeedMph = s.SpeedMph,
                RelativeSpeed = s.RelativeSpeed,
                AveragePressure = s.AveragePressure,
                AverageTemperature = s.AverageTemperature
            }).ToList();
            return;
        }

        // Extract raw WPS values
        var rawWps = rawSegments.Select(s => s.WeldsPerSecond).ToArray();

        // Detect stoppages with adaptive thresholds:
        // A stoppage is a segment where WPS is significantly lower than the median AND the interval is disproportionately long

        // Calculate median WPS (excluding zeros)
        var validWps = rawWps.Where(w => w > 0).OrderBy(w => w).ToArray();
        // Median of positive values only, taking the upper middle element. For example, {0.4, 0.5,
        // 0.6, 0.7} gives 0.6.
        var medianWps = validWps.Length > 0 ? validWps[validWps.Length / 2] : 0;

        // Threshold: 10% of median is likely a stoppage
        // Also require a long interval (filters out naturally slower sections)
        var maxNormalInterval = 30.0; // Max reasonable weld interval for normal speed
        // Both rules must hold. With median 0.5 welds per second, the 10% rule needs under 0.05 (a
        // gap over 20 s) and the interval rule needs a gap over 30 s, so only gaps longer than 30
        // s qualify.
        var stoppageWpsThreshold = medianWps * 0.1; // 10% of median is stoppage-like

        // One flag per raw segment, in the same order, so the flag at i always describes
        // smoothedWps[i].
        var inputIsStoppage = new bool[rawWps.Length];
        int stoppageCount = 0;

        for (int i = 0; i < rawWps.Length; i++)
        {
            var wps = rawWps[i];
            // Zero welds per second is treated as an unbounded gap. It is marked as a stoppage
            // only if the 10% threshold is itself above zero.
            var interval = wps > 0 ? 1.0 / wps : double.MaxValue;

            // Stoppage detection: very low WPS relative to median AND long interval
            if (wps < stoppageWpsThreshold && interval > maxNormalInterval)
            {
                inputIsStoppage[i] = true;
                stoppageCount++;
            }
        }

        // Stoppage flags change only the restored values and the maximum below; the filter itself
        // still sees every segment.
        if (stoppageCount > 0)
        {
            Console.WriteLine($"[WELD] Identified {stoppageCount} stoppage-like segments (WPS < {stoppageWpsThreshold:F6}, medianWPS={medianWps:F6})");
        }

        // Apply median filter, BUT skip identified stoppages to preserve their shape
        var smoothedWps = ApplyMedianFilter(rawWps, medianWindowSize);

        // Restore original WPS for stoppage regions (flat)
        for (int i = 0; i < smoothedWps.Length; i++)
        {
            if (inputIsStoppage[i])
            {
                // The raw value is restored after filtering. Stoppage values still take part in
                // their neighbours' medians, so they can pull nearby smoothed speeds down.
                smoothedWps[i] = rawWps[i];  // Keep raw value for flat region
            }
        }

        // Calculate max smoothed WPS for relative speed
        var maxSmoothedWps = smoothedWps.Where((_, i) => !inputIsStoppage[i]).DefaultIfEmpty(0).Max();

        // Build smoothed segments
        var smoothedSegments = new List<SpeedEstimate>();
        // Smoothed segments keep one-to-one index alignment with raw segments, which
        // CheckSpeedAnomaly and the debug check below rely on.
        for (int i = 0; i < rawSegments.Count; i++)
        {
            var rawSeg = rawSegments[i];
            // RelativeSpeed is scaled by the largest non-stoppage smoothed value, so a stoppage
            // segment shows as a small fraction and never sets the scale.
            var smoothedSeg = new SpeedEstimate
            {
                StartTime = rawSeg.StartTime,
                EndTime = rawSeg.EndTime,
                StartWeldNumber = rawSeg.StartWeldNumber,
                EndWeldNumber = rawSeg.EndWeldNumber,
                WeldsPerSecond = smoothedWps[i],
                RelativeSpeed = maxSmoothedWps > 0 ? smoothedWps[i] / maxSmoothedWps : 0,
                AveragePressure = rawSeg.AveragePressure,
                AverageTemperature = rawSeg.AverageTemperature
            };

            // Calculate speed in FPS and MPH if joint length is available
            if (profile.JointLengthFeet.HasValue && smoothedWps[i] > 0)
            {
                // Uses the same joint-length formula as the raw profile, applied to the smoothed
                // rate. For example, 0.5 welds per second and 40 ft give 20 ft/s, about 13.6 mph.
                var intervalSeconds = 1.0 / smoothedWps[i];
                smoothedSeg.SpeedFps = profile.JointLengthFeet.Value / intervalSeconds;
                smoothedSeg.SpeedMph = (smoothedSeg.SpeedFps * 3600) / 5280; // fps to mph
            }

            smoothedSegments.Add(smoothedSeg);
        }

        // Update profile with the smoothed segments FIRST
        profile.SmoothedSpeedSegments = smoothedSegments;
        Console.WriteLine($"[WELD] Smoothed speed profile complete: {smoothedSegments.Count} segments, maxSmoothedWps={maxSmoothedWps:F4}");

        // Recalculate profile stats from smoothed segments
        if (profile.JointLengthFeet.HasValue)
        {
            // Uses the same whole-segment window rule as the raw statistics: the segment starts at
            // or after launch and ends at or before receive. Segments without mph are skipped.
            var smoothedSpeeds = smoothedSegments
                .Where(s => (!launchTime.HasValue || s.StartTime >= launchTime.Value) &&
                            (!receiveTime.HasValue || s.EndTime <= receiveTime.Value))
                .Where(s => s.SpeedMph.HasValue)
                .Select(s => s.SpeedMph!.Value)
                .ToList();

            if (smoothedSpeeds.Count > 0)
            {
                // Only the mph statistics are replaced. Interval statistics and MaxWeldsPerSecond
                // keep their raw-profile values.
                profile.MaxSpeedMph = smoothedSpeeds.Max();
                profile.MinSpeedMph = smoothedSpeeds.Min();
                profile.AverageSpeedMph = smoothedSpeeds.Average();
                Console.WriteLine($"[WELD] Updated profile stats from smoothed data: Avg={profile.AverageSpeedMph:F1} mph, Max={profile.MaxSpeedMph:F1} mph, Min={profile.MinSpeedMph:F1} mph");
            }
        }

        // Debug: verify smoothed segments have correct time values
        if (rawSegments.Count >= 5 && smoothedSegments.Count >= 5)
        {
            // Diagnostic output only. The times were copied from raw segments, so a mismatch would
            // mean the lists went out of alignment.
            Console.WriteLine($"[WELD] RAW first 5 EndTimes: {string.Join(", ", rawSegments.Take(5).Select(s => s.EndTime.ToString("HH:mm:ss.fff")))}");
            Console.WriteLine($"[WELD] SMOOTHED first 5 EndTimes: {string.Join(", ", smoothedSegments.Take(5).Select(s => s.EndTime.ToString("HH:mm:ss.fff")))}");

            // Also check if they're equal
            var allMatch = true;
            // Stops at the first mismatch found and prints it.
            for (int i = 0; i < Math.Min(rawSegments.Count, smoothedSegments.Count); i++)
            {
                if (rawSegments[i].EndTime != smoothedSegments[i].EndTime)
                {
                    allMatch = false;
                    Console.WriteLine($"[WELD] TIME MISMATCH at index {i}: raw={rawSegments[i].EndTime}, smoothed={smoothedSegments[i].EndTime}");
                    break;
                }
            }
            Console.WriteLine($"[WELD] All segment times match: {allMatch}");
        }
    }

    /// <summary>
    /// Simple median filter for smoothing time series data.
    /// </summary>
    private double[] ApplyMedianFilter(double[] values, int windowSize)
    {
        // Median filter with windowSize/2 samples on each side, clipped at the ends. The output
        // has the same length as the input.
        var result = new double[values.Length];
        var halfWindow = windowSize / 2;

        for (int i = 0; i < values.Length; i++)
        {
            var start = Math.Max(0, i - halfWindow);
            // end is inclusive here, so the window holds end − start + 1 values.
            var end = Math.Min(values.Length - 1, i + halfWindow);
            var windowValues = new double[end - start + 1];

            for (int j = 0; j < windowValues.Length; j++)
            {
                windowValues[j] = values[start + j];
            }

            Array.Sort(windowValues);
            // Takes the element at Length/2 without averaging, so an even-length edge window
            // yields its upper middle value. For example, values [1, 9, 2, 8, 3] with window 5
            // give 2 at index 0 (from {1, 2, 9}) and 3 at index 2 (from {1, 2, 3, 8, 9}).
            result[i] = windowValues[windowValues.Length / 2];
        }

        return result;
    }

    /// <summary>
    /// Detect vibration zones (sustained periods of anomalous vibration).
    /// These are regions where a percentile of the recent short-term window is
    /// significantly higher than the same percentile of the preceding long-term window.
    /// </summary>
    private (List<VibrationEvent> events, int totalBeforeCap) DetectVibrationZones(
        long[] timestampTicks,
        double[] magnitudes,
        double sampleRateHz,
        List<DetectedWeld> validWelds,
        WeldBasedSpeedProfile speedProfile)
    {
        // Slides a short window across the magnitudes and compares its percentile with the
        // percentile of the long window just before it. A zone opens when the rise reaches the
        // threshold and closes when it falls below, is kept if long enough, and is capped and
        // numbered at the end.
        var events = new List<VibrationEvent>();

        Console.WriteLine($"[VIBRATION] DetectVibrationZones: {magnitudes.Length} samples, sampleRate={sampleRateHz:F2}Hz, welds={validWelds.Count}");

        // A disabled detector returns zero events and zero before the cap.
        if (!_config.EnableVibrationZoneDetection)
        {
            Console.WriteLine($"[VIBRATION] Vibration zone detection is disabled in config");
            return (events, 0);
        }

        // Timestamp and magnitude arrays must match in length because zone indexes are used
        // directly on both.
        if (magnitudes.Length < 100 || timestampTicks.Length != magnitudes.Length)
        {
            Console.WriteLine($"[VIBRATION] Insufficient data: mag={magnitudes.Length}, timestamps={timestampTicks.Length}");
            return (events, 0);
        }

        // Configuration (defaults configured via WebUI)
        var longWindowSeconds = _config.VibrationLongTermWindowSeconds;
        var shortWindowSeconds = _config.VibrationShortTermWindowSeconds;
        var thresholdPercent = _config.VibrationThresholdPercent; // e.g., 50% elevation triggers detection
        // The configured percentile is limited to 1–75 before use.
        var baselinePercentile = Math.Clamp(_config.VibrationBaselinePercentile, 1, 75);
        var minimumDuration = _config.VibrationMinZoneDurationSeconds;

        Console.WriteLine($"[VIBRATION] Config: longWindow={longWindowSeconds}s, shortWindow={shortWindowSeconds}s, " +
            $"threshold={thresholdPercent}%, percentile={baselinePercentile}, minDuration={minimumDuration}s, maxZones={_config.VibrationMaxZones}");

        // Seconds become samples at the measured rate. For example, at 10 Hz a 60 s long window is
        // 600 samples and a 5 s short window is 50.
        var longWindowSamples = (int)(longWindowSeconds * sampleRateHz);
        var shortWindowSamples = (int)(shortWindowSeconds * sampleRateHz);
        var minZoneSamples = (int)(minimumDuration * sampleRateHz);

        Console.WriteLine($"[VIBRATION] Window samples: long={longWindowSamples}, short={shortWindowSamples}, minZone={minZoneSamples}");

        // Returns early unless there is room for one long window and one short window.
        if (magnitudes.Length < longWindowSamples + shortWindowSamples)
        {
            Console.WriteLine($"[VIBRATION] Data too short for windows ({magnitudes.Length} < {longWindowSamples + shortWindowSamples})");
            return (events, 0);
        }

        // Calculate global statistics first to help with threshold calibration
        var sortedGlobal = magnitudes.OrderBy(x => x).ToArray();
        // Global median and 90th percentile by index are computed only for the log line.
        var globalMedian = sortedGlobal[sortedGlobal.Length / 2];
        // The index is (int)(Length × 0.9), which stays below Length for any length of at least 1.
        var global90th = sortedGlobal[(int)(sortedGlobal.Length * 0.9)];
        Console.WriteLine($"[VIBRATION] Global stats: median={globalMedian:F4}g, 90th={global90th:F4}g");

        // Process using sliding windows with step optimization
        var inElevatedZone = false;
        var zoneStart = 0;
        var zonePeak = 0.0;
        var zonePeakIndex = 0;
        var zoneMaxElevation = 0.0;
        var zoneLongTermMedian = 0.0;
        var zoneShortTermRms = 0.0;

        // The stride is a tenth of the short window, 5 samples at 50. Zone edges therefore move in
        // steps of that size.
        var step = Math.Max(1, shortWindowSamples / 10); // Process in steps for efficiency
        Console.WriteLine($"[VIBRATION] Processing with step size {step} samples");

        // Positions start at the long-window length, so the long window always has its full
        // history. They stop half a short window before the end.
        for (int i = longWindowSamples; i < magnitudes.Length - shortWindowSamples / 2; i += step)
        {
            // Get short-term window (centered on current position)
            var shortTermStart = Math.Max(0, i - shortWindowSamples / 2);
            // The short window runs from i − s/2 up to, but not including, i + s/2. At i = 600
            // with s = 50 that is samples 575–624.
            var shortTermEnd = Math.Min(i + shortWindowSamples / 2, magnitudes.Length);

            // Get long-term window (ending where the short-term window starts)
            var longTermStart = Math.Max(0, i - longWindowSamples);
            // The long window ends where the short one starts, so the two never overlap. At i =
            // 600 with a 600-sample long window it covers samples 0–574.
            var longTermEnd = i - shortWindowSamples / 2;

            // Use configurable percentile for baseline estimation
            var shortTermPercentile = CalculatePercentile(magnitudes, shortTermStart, shortTermEnd, baselinePercentile);
            // Both windows use the same percentile, so a brief spike affects a low percentile far
            // less than a mean would.
            var longTermPercentile = CalculatePercentile(magnitudes, longTermStart, longTermEnd, baselinePercentile);

            // Skip if baseline is effectively zero (unlikely with high-pass filtered data)
            if (longTermPercentile < 0.01 || double.IsNaN(longTermPercentile) || double.IsInfinity(longTermPercentile) ||
                double.IsNaN(shortTermPercentile) || double.IsInfinity(shortTermPercentile))
            {
                // A skipped position does not end an open zone. The state machine below runs only
                // for positions that get this far.
                continue;
            }

            // Calculate elevation percentage (how much above baseline is the recent data)
            var elevationPercent = (shortTermPercentile / longTermPercentile - 1.0) * 100.0;

            // Skip invalid values
            if (double.IsNaN(elevationPercent) || double.IsInfinity(elevationPercent) || elevationPercent > 10000)
            {
                // Elevation above the long-term level as a percentage. For example, 0.06 g against
                // 0.04 g gives 50%. Values over 10000% are discarded like invalid ones.
                continue;
            }

            // Check if above threshold
            var isElevated = elevationPercent >= thresholdPercent;

            // Update peak for current window
            var currentPeak = 0.0;
            // If no sample qualifies, the peak stays 0 at the window start.
            var currentPeakIndex = shortTermStart;
            for (int j = shortTermStart; j < shortTermEnd && j < magnitudes.Length; j++)
            {
                var val = magnitudes[j];
                if (double.IsNaN(val) || double.IsInfinity(val))
                    continue;
                // NaN, infinite values and magnitudes of 1000 or more are ignored when searching
                // for the peak.
                if (val > currentPeak && val < 1000) // Also filter unreasonable values
                {
                    currentPeak = val;
                    currentPeakIndex = j;
                }
            }

            // Zone start/end logic
            if (isElevated && !inElevatedZone)
            {
                // Start of new elevated zone
                inElevatedZone = true;
                // A zone starts at the short window's first sample, half a window before the
                // position that first crossed the threshold.
                zoneStart = shortTermStart;
                zonePeak = currentPeak;
                zonePeakIndex = currentPeakIndex;
                zoneMaxElevation = elevationPercent;
                zoneLongTermMedian = longTermPercentile;
                zoneShortTermRms = shortTermPercentile;
            }
            else if (isElevated && inElevatedZone)
            {
                // Continue in elevated zone - update peak if needed
                if (currentPeak > zonePeak)
                {
                    // The zone peak is the largest sample seen across every elevated position in
                    // the zone.
                    zonePeak = currentPeak;
                    zonePeakIndex = currentPeakIndex;
                }
                if (elevationPercent > zoneMaxElevation)
                {
                    // Baseline and short-term figures are taken from the single position with the
                    // highest elevation, not averaged across the zone.
                    zoneMaxElevation = elevationPercent;
                    zoneLongTermMedian = longTermPercentile;
                    zoneShortTermRms = shortTermPercentile;
                }
            }
            else if (!isElevated && inElevatedZone)
            {
                // End of elevated zone - check minimum duration
                var zoneEnd = shortTermEnd;
                // The zone ends at the short-window end of the first position back below
                // threshold, so it includes that window's trailing half.
                var zoneLength = zoneEnd - zoneStart;

                // Shorter zones are discarded without an event, but tracking is still reset below.
                if (zoneLength >= minZoneSamples)
                {
                    // Valid elevated zone
                    var evt = new VibrationEvent
                    {
                        EventType = VibrationEventType.ElevatedVibration,
                        StartTime = new DateTime(timestampTicks[zoneStart]),
                        EndTime = new DateTime(timestampTicks[Math.Min(zoneEnd, timestampTicks.Length - 1)]),
                        PeakTime = new DateTime(timestampTicks[Math.Min(zonePeakIndex, timestampTicks.Length - 1)]),
                        PeakMagnitude = zonePeak,
                        RmsMagnitude = zoneShortTermRms,
                        BaselineRms = zoneLongTermMedian,
                        LongTermMedian = zoneLongTermMedian,
                        ShortTermMedian = zoneShortTermRms,
                        Confidence = Math.Min(1.0, zoneMaxElevation / 100.0) // Higher elevation = higher confidence
                    };

                    // Find nearest weld
                    var nearestWeld = FindNearestWeld(validWelds, evt.StartTime);
                    // The nearest weld is measured from the zone start time.
                    evt.NearestWeldNumber = nearestWeld?.WeldNumber;

                    // Check if correlates with speed anomaly
                    evt.CorrelatesWithSpeedAnomaly = CheckSpeedAnomaly(speedProfile, evt.StartTime, evt.EndTime);

                    // ElevationPercent and Duration are read from the event's own properties,
                    // which are derived from the values set above.
                    evt.Description = $"Elevated vibration zone: {evt.ElevationPercent:F0}% above baseline " +
                        $"(duration: {evt.Duration.TotalSeconds:F1}s, peak: {evt.PeakMagnitude:F2}g)";

                    events.Add(evt);
                    Console.WriteLine($"[VIBRATION] Zone detected: {evt.StartTime:HH:mm:ss} - {evt.EndTime:HH:mm:ss} " +
                        $"({evt.Duration.TotalSeconds:F1}s, {evt.ElevationPercent:F0}% elevated, peak={evt.PeakMagnitude:F2}g)");
                }

                // Reset zone tracking
                inElevatedZone = false;
                // The peak and figures are cleared here. Maximum elevation is reset when the next
                // zone starts.
                zonePeak = 0;
                zoneShortTermRms = 0;
                zoneLongTermMedian = 0;
            }
        }

        // Handle zone still elevated at end of processing
        if (inElevatedZone)
        {
            // A zone still open after the last position is closed at the final sample.
            var zoneEnd = magnitudes.Length - 1;
            var zoneLength = zoneEnd - zoneStart;

            // The same minimum-length rule applies to a zone that reaches the end of the data.
            if (zoneLength >= minZoneSamples)
            {
                var evt = new VibrationEvent
                {
                    EventType = VibrationEventType.ElevatedVibration,
                    StartTime = new DateTime(timestampTicks[zoneStart]),
                    EndTime = new DateTime(timestampTicks[zoneEnd]),
                    PeakTime = new DateTime(timestampTicks[Math.Min(zonePeakIndex, timestampTicks.Length - 1)]),
                    PeakMagnitude = zonePeak,
                    RmsMagnitude = zoneShortTermRms,
                    BaselineRms = zoneLongTermMedian,
                    LongTermMedian = zoneLongTermMedian,
                    ShortTermMedian = zoneShortTermRms,
                    Confidence = Math.Min(1.0, zoneMaxElevation / 100.0)
                };

                var nearestWeld = FindNearestWeld(validWelds, evt.StartTime);
                evt.NearestWeldNumber = nearestWeld?.WeldNumber;
                evt.CorrelatesWithSpeedAnomaly = CheckSpeedAnomaly(speedProfile, evt.StartTime, evt.EndTime);
                evt.Description = $"Elevated vibration zone: {evt.ElevationPercent:F0}% above baseline " +
                    $"(duration: {evt.Duration.TotalSeconds:F1}s, peak: {evt.PeakMagnitude:F2}g)";

                events.Add(evt);
                Console.WriteLine($"[VIBRATION] Final zone: {evt.StartTime:HH:mm:ss} - {evt.EndTime:HH:mm:ss}");
            }
        }

        // Apply cap: keep only the most significant vibration zones
        var totalBeforeCap = events.Count;
        // When the cap applies, the zones with the highest ElevationPercent are kept. The returned
        // total still counts every zone found before the cap.
        if (events.Count > _config.VibrationMaxZones)
        {
            Console.WriteLine($"[VIBRATION] Capping {events.Count} zones to {_config.VibrationMaxZones} most significant");
            events = events
                .OrderByDescending(e => e.ElevationPercent)
                .Take(_config.VibrationMaxZones)
                .ToList();
        }

        // Sort chronologically for display and assign sequential numbers
        events = events.OrderBy(e => e.StartTime).ToList();
        // Numbers run from 1 in start-time order after the cap, so they count only the zones kept.
        var eventNum = 1;
        foreach (var evt in events)
        {
            evt.EventNumber = eventNum++;
        }

        // Log summary of capped vs total
        if (totalBeforeCap > _config.VibrationMaxZones)
        {
            Console.WriteLine($"[VIBRATION] Detection complete: showing {events.Count} of {totalBeforeCap} elevated vibration zones (most significant)");
        }
        else
        {
            Console.WriteLine($"[VIBRATION] Detection complete: {events.Count} elevated vibration zones found");
        }
        return (events, totalBeforeCap);
    }

    /// <summary>
    /// Calculate a percentile value from an array of doubles.
    /// </summary>
    private static double CalculatePercentile(double[] data, int startIndex, int endIndex, double percentile)
    {
        // Percentile on a 0–100 scale over the half-open range from startIndex up to, but not
        // including, endIndex. An empty range returns 0, which callers reject through their
        // below-0.01 checks.
        var count = endIndex - startIndex;
        if (count <= 0) return 0;

        // The slice is copied before sorting, so the magnitudes array keeps its time order.
        var sorted = new double[count];
        Array.Copy(data, startIndex, sorted, 0, count);
        Array.Sort(sorted);

        // Position in the sorted slice. For 11 values at 25 it is 2.5, halfway between sorted[2]
        // and sorted[3].
        var position = (percentile / 100.0) * (count - 1);
        var floorIndex = (int)Math.Floor(position);
        var ceilIndex = (int)Math.Ceiling(position);

        // Ensure indices are within bounds
        floorIndex = Math.Max(0, Math.Min(floorIndex, count - 1));
        // Both indexes are clamped, so an out-of-scale percentile returns the smallest or largest
        // value instead of throwing.
        ceilIndex = Math.Max(0, Math.Min(ceilIndex, count - 1));

        if (floorIndex == ceilIndex)
        {
            return sorted[floorIndex];
        }

        // Linear interpolation between the two neighbours, the same blend as GetPercentile written
        // another way.
        var fraction = position - floorIndex;
        return sorted[floorIndex] + fraction * (sorted[ceilIndex] - sorted[floorIndex]);
    }

    /// <summary>
    /// Detect shock events (short duration, high magnitude spikes).
    /// These are transient events with magnitudes significantly exceeding the baseline.
    /// </summary>
    private (List<VibrationEvent> events, int totalBeforeCap) DetectShockEvents(
        long[] timestampTicks,
        double[] magnitudes,
        double[]? rawMagnitudes,
        double sampleRateHz,
        List<DetectedWeld> validWelds,
        WeldBasedSpeedProfile speedProfile)
    {
        // Slides a short forward window across the magnitudes and compares its peak with a
        // percentile of the long window before it. A peak that clears both the ratio and the
        // high-pass floor, and then the raw floor, becomes a shock, graded high if any enabled
        // high-shock rule matches.
        var events = new List<VibrationEvent>();

        Console.WriteLine($"[SHOCK] DetectShockEvents: {magnitudes.Length} samples, sampleRate={sampleRateHz:F2}Hz");

        // A disabled detector returns zero events and zero before the cap.
        if (!_config.EnableShockEventDetection)
        {
            Console.WriteLine($"[SHOCK] Shock event detection is disabled in config");
            return (events, 0);
        }

        // Arrays must match in length because the peak index is used on the timestamps and on the
        // raw magnitudes.
        if (magnitudes.Length < 100 || timestampTicks.Length != magnitudes.Length)
        {
            Console.WriteLine($"[SHOCK] Insufficient data: mag={magnitudes.Length}, timestamps={timestampTicks.Length}");
            return (events, 0);
        }

        // Check if raw magnitudes are available for raw magnitude calculation
        var hasRaw = rawMagnitudes != null && rawMagnitudes.Length == magnitudes.Length;
        // Without raw magnitudes of the same length, the high-pass peak is used for the absolute
        // checks and for display.
        if (!hasRaw)
        {
            Console.WriteLine($"[SHOCK] Warning: Raw magnitudes not available, using high-pass values for display");
        }

        // Configuration
        var longWindowSeconds = _config.VibrationLongTermWindowSeconds;
        // The long window length is shared with vibration zone detection; the short window has its
        // own setting.
        var shortWindowSeconds = _config.ShockShortTermWindowSeconds;
        var baselinePercentile = _config.ShockBaselinePercentile;
        var thresholdMultiple = _config.ShockThresholdMultiple;
        var minimumMagnitude = _config.ShockMinimumMagnitude;
        var minimumAbsoluteMagnitude = _config.ShockMinimumAbsoluteMagnitude;
        var minimumInterval = _config.ShockMinimumIntervalSeconds;

        Console.WriteLine($"[SHOCK] Config: longWindow={longWindowSeconds}s, shortWindow={shortWindowSeconds}s, " +
            $"baselinePercentile={baselinePercentile}, threshold={thresholdMultiple}x, " +
            $"minMag={minimumMagnitude}g, minAbsMag={minimumAbsoluteMagnitude}g, minInterval={minimumInterval}s");

        // Seconds become samples at the measured rate; minIntervalSamples sets how far apart shock
        // detections must be.
        var longWindowSamples = (int)(longWindowSeconds * sampleRateHz);
        var shortWindowSamples = (int)(shortWindowSeconds * sampleRateHz);
        var minIntervalSamples = (int)(minimumInterval * sampleRateHz);

        Console.WriteLine($"[SHOCK] Window samples: long={longWindowSamples}, short={shortWindowSamples}, minInterval={minIntervalSamples}");

        // Returns early unless there is room for one long window and one short window.
        if (magnitudes.Length < longWindowSamples + shortWindowSamples)
        {
            Console.WriteLine($"[SHOCK] Data too short for windows");
            return (events, 0);
        }

        // Track last shock event end to prevent overlapping detection
        var lastShockEnd = -minIntervalSamples;
        // The stride is a quarter of the short window, finer than the tenth-free stepping used for
        // zones. Starting the last-shock marker at minus the interval lets the first position pass
        // the spacing test.
        var scanStep = Math.Max(1, shortWindowSamples / 4); // Finer resolution for shock detection

        // Positions stop a full short window before the end, so the forward window never runs past
        // the data.
        for (int i = longWindowSamples; i < magnitudes.Length - shortWindowSamples; i += scanStep)
        {
            // Skip if too close to last shock event
            if (i - lastShockEnd < minIntervalSamples)
                continue;

            // Short-term window (starting at current position - recent vibration)
            var shortTermStart = i;
            // Here the short window starts at i and looks forward, unlike the centred window used
            // for zones.
            var shortTermEnd = Math.Min(i + shortWindowSamples, magnitudes.Length);

            // Long-term window (preceding context for baseline)
            var longTermStart = Math.Max(0, i - longWindowSamples);
            // The baseline window is the long window immediately before i.
            var longTermEnd = i; // End before the short-term window starts

            // Calculate baseline percentile from preceding long window
            var baselineValue = CalculatePercentile(magnitudes, longTermStart, longTermEnd, baselinePercentile);

            // A baseline under 0.01 skips the position, which also avoids dividing by a near-zero
            // value in the ratio.
            if (baselineValue < 0.01 || double.IsNaN(baselineValue) || double.IsInfinity(baselineValue))
            {
                continue;
            }

            // Find peak in short recent window
            var currentPeak = 0.0;
            // As in zone detection, NaN, infinite values and magnitudes of 1000 or more are
            // ignored when searching for the peak.
            var currentPeakIndex = shortTermStart;
            for (int j = shortTermStart; j < shortTermEnd && j < magnitudes.Length; j++)
            {
                var val = magnitudes[j];
                if (double.IsNaN(val) || double.IsInfinity(val))
                    continue;
                if (val > currentPeak && val < 1000)
                {
                    currentPeak = val;
                    currentPeakIndex = j;
                }
            }

            // Calculate ratio (shock magnitude vs baseline)
            var ratio = currentPeak / baselineValue;

            // Check shock criteria:
            // 1. Peak exceeds threshold multiple of baseline
            // 2. Peak exceeds minimum magnitude
            if (ratio >= thresholdMultiple && currentPeak >= minimumMagnitude)
            {
                // Get the RAW magnitude at this point (this is what the user sees as the spike)
                var rawPeakMagnitude = hasRaw ? rawMagnitudes![currentPeakIndex] : currentPeak;

                // Skip if raw magnitude is below minimum absolute threshold
                if (rawPeakMagnitude < minimumAbsoluteMagnitude)
                {
                    // The raw value at the peak's own index must reach the absolute floor,
                    // otherwise the position is skipped without moving the spacing marker.
                    continue;
                }

                // Any enabled criterion that is met marks the event as a high shock
                var isHighShock = false;

                // The three high-shock rules are independent and combined with OR. For example,
                // ratio 8 with the relative-only rule enabled at 6 makes a high shock whatever the
                // raw magnitude is.
                if (_config.HighShockUseRelativeOnly && ratio >= _config.HighShockRelativeMultiple)
                {
                    isHighShock = true;
                }

                // This rule needs both the ratio and the raw magnitude to reach their own
                // thresholds, which are separate from the relative-only ones.
                if (_config.HighShockUseRelativeAndAbsolute)
                {
                    // Both conditions required
                    if (ratio >= _config.HighShockRelativeAndAbsoluteMultiple && rawPeakMagnitude >= _config.HighShockAbsoluteThreshold)
                    {
                        isHighShock = true;
                    }
                }

                // The absolute-only rule looks at raw magnitude alone and ignores the baseline.
                if (_config.HighShockUseAbsoluteOnly && rawPeakMagnitude >= _config.HighShockAbsoluteOnlyThreshold)
                {
                    isHighShock = true;
                }

                // Events that pass every check but match no high-shock rule are ordinary shock
                // events.
                var eventType = isHighShock ? VibrationEventType.HighShock : VibrationEventType.ShockEvent;

                // The event spans from the peak to half a short window after it, clipped to the
                // last timestamp. Confidence is the ratio over twice the threshold: ratio 4
                // against threshold 3 gives about 0.67, and ratio 6 or more gives 1.0.
                var evt = new VibrationEvent
                {
                    EventType = eventType,
                    StartTime = new DateTime(timestampTicks[currentPeakIndex]),
                    EndTime = new DateTime(timestampTicks[Math.Min(currentPeakIndex + shortWindowSamples / 2, timestampTicks.Length - 1)]),
                    PeakTime = new DateTime(timestampTicks[currentPeakIndex]),
                    PeakMagnitude = currentPeak,
                    RawPeakMagnitude = rawPeakMagnitude,
                    RmsMagnitude = currentPeak,
                    BaselineRms = baselineValue,
                    LongTermMedian = baselineValue,
                    ShortTermMedian = currentPeak,
                    Confidence = Math.Min(1.0, ratio / (thresholdMultiple * 2))
                };

                // Find nearest weld
                var nearestWeld = FindNearestWeld(validWelds, evt.StartTime);
                // Uses the same nearest-weld and speed-anomaly checks as vibration zones, applied
                // to the shock's short time span.
                evt.NearestWeldNumber = nearestWeld?.WeldNumber;

                // Check if correlates with speed anomaly
                evt.CorrelatesWithSpeedAnomaly = CheckSpeedAnomaly(speedProfile, evt.StartTime, evt.EndTime);

                evt.Description = $"{(eventType == VibrationEventType.HighShock ? "High shock" : "Shock")} event: {rawPeakMagnitude:F2}g raw ({ratio:F1}x baseline)";

                events.Add(evt);
                // Spacing is measured from the peak index, so the next detection must start at
                // least minIntervalSamples after this peak.
                lastShockEnd = currentPeakIndex;
                Console.WriteLine($"[SHOCK] {eventType} detected: {evt.StartTime:HH:mm:ss.fff} " +
                    $"(raw={rawPeakMagnitude:F2}g, hp={currentPeak:F2}g, {ratio:F1}x baseline)");
            }
        }

        // Apply cap: keep only the most significant shock events by ratio
        var totalBeforeCap = events.Count;
        // LongTermMedian holds the baseline set above, so this ranking is by the same
        // peak-to-baseline ratio that triggered detection.
        if (events.Count > _config.ShockMaxEvents)
        {
            Console.WriteLine($"[SHOCK] Capping {events.Count} events to {_config.ShockMaxEvents} most significant");
            // A zero baseline ranks last, but the detection loop has already rejected baselines
            // under 0.01.
            events = events
                .OrderByDescending(e => e.LongTermMedian > 0 ? e.PeakMagnitude / e.LongTermMedian : 0)
                .Take(_config.ShockMaxEvents)
                .ToList();
        }

        // Sort chronologically and assign sequential numbers
        events = events.OrderBy(e => e.StartTime).ToList();
        var eventNum = 1;
        foreach (var evt in events)
        {
            evt.EventNumber = eventNum++;
        }

        // Log summary
        if (totalBeforeCap > _config.ShockMaxEvents)
        {
            Console.WriteLine($"[SHOCK] Detection complete: showing {events.Count} of {totalBeforeCap} shock events (most significant)");
        }
        else
        {
            Console.WriteLine($"[SHOCK] Detection complete: {events.Count} shock events found");
        }
        return (events, totalBeforeCap);
    }

    /// <summary>
    /// Find the nearest weld to a timestamp.
    /// </summary>
    private DetectedWeld? FindNearestWeld(List<DetectedWeld> welds, DateTime timestamp)
    {
        // An empty list returns null, which leaves NearestWeldNumber unset.
        if (welds.Count == 0) return null;

        // Sorts every weld by absolute time distance for each call. On equal distances the earlier
        // entry in the list wins because the sort is stable.
        return welds.OrderBy(w => Math.Abs((w.Timestamp - timestamp).TotalSeconds)).FirstOrDefault();
    }

    /// <summary>
    /// Check if a time range correlates with a speed anomaly (raw speed deviating from smoothed speed).
    /// </summary>
    private bool CheckSpeedAnomaly(WeldBasedSpeedProfile profile, DateTime startTime, DateTime endTime)
    {
        // Needs at least three raw and three smoothed segments; otherwise no anomaly is reported.
        if (profile.SpeedSegments.Count < 3 || profile.SmoothedSpeedSegments.Count < 3)
            return false;

        // Find overlapping speed segments
        var segments = profile.SpeedSegments
            .Where(s => s.StartTime <= endTime && s.EndTime >= startTime)
            .ToList();

        // Overlap is inclusive at both ends, so a segment that merely touches the range counts.
        var smoothedSegments = profile.SmoothedSpeedSegments
            .Where(s => s.StartTime <= endTime && s.EndTime >= startTime)
            .ToList();

        // A range that falls between or outside all segments reports no anomaly.
        if (segments.Count == 0 || smoothedSegments.Count == 0)
            return false;

        // Check if raw speed deviates significantly from smoothed
        var maxRaw = segments.Max(s => s.WeldsPerSecond);
        // Compares the fastest raw rate in the range with the average smoothed rate over the same
        // range.
        var avgSmoothed = smoothedSegments.Average(s => s.WeldsPerSecond);

        if (avgSmoothed > 0)
        {
            // For example, raw maximum 0.8 against smoothed average 0.5 gives 1.6, which is above
            // 1.5, so an anomaly is reported.
            var ratio = maxRaw / avgSmoothed;
            return ratio > 1.5 || ratio < 0.67; // 50% deviation
        }

        return false;
    }

    /// <summary>
    /// Build description for a vibration event.
    /// </summary>
    private string BuildVibrationEventDescription(VibrationEvent evt)
    {
        // Builds a comma-separated description from the event type, peak and ratio, duration,
        // nearest weld and speed-anomaly flag.
        var parts = new List<string>();

        // Event type first
        switch (evt.EventType)
        {
            case VibrationEventType.ShockEvent:
                parts.Add("Short-duration shock/impact");
                break;
            case VibrationEventType.HighShock:
                parts.Add("High-magnitude shock event");
                break;
            case VibrationEventType.ElevatedVibration:
                parts.Add("Extended elevated vibration");
                break;
        }

        // MagnitudeRatio and Duration are read from the event's own properties.
        parts.Add($"peak {evt.PeakMagnitude:F2}g ({evt.MagnitudeRatio:F1}× baseline)");
        parts.Add($"duration {evt.Duration.TotalMilliseconds:F0}ms");

        if (evt.NearestWeldNumber.HasValue)
        {
            parts.Add($"near weld #{evt.NearestWeldNumber}");
        }

        if (evt.CorrelatesWithSpeedAnomaly)
        {
            parts.Add("correlates with speed anomaly");
        }

        return string.Join(", ", parts);
    }

    #region Pipeline Section Analysis

    /// <summary>
    /// Analyze the pipeline in sections (default 20 welds per section) to identify
    /// areas with elevated activity, shocks, and other conditions.
    /// </summary>
    public async Task AnalyzePipelineSectionsAsync(
        BinaryDataStorage storage,
        WeldDetectionResult result,
        List<Bend>? bends = null,
        List<Stoppage>? stoppages = null)
    {
        // Splits the unfiltered welds into fixed-size runs and fills each section with shock,
        // vibration, pressure, temperature, bend, speed, stoppage, feature, interval and
        // accelerometer figures. It then scores severity, compares each section's accelerometer
        // median with the overall median, marks rough sections and lowers the confidence of
        // features inside them. It reads result.Welds, VibrationEvents, SpeedProfile and
        // NotableFeatures, so those must already be set.
        if (!_config.EnablePipelineSectionAnalysis)
        {
            Console.WriteLine($"[SECTIONS] Pipeline section analysis is disabled");
            return;
        }

        // Welds are ordered by weld number. That matches time order because numbers were assigned
        // along the time-sorted list.
        var validWelds = result.Welds.Where(w => !w.IsFiltered).OrderBy(w => w.WeldNumber).ToList();
        // Fewer than 10 valid welds means no sections are built and the result's section fields
        // are left as they were.
        if (validWelds.Count < 10)
        {
            Console.WriteLine($"[SECTIONS] Insufficient welds for section analysis ({validWelds.Count})");
            return;
        }

        int weldsPerSection = _config.WeldsPerSection;
        // Rounds up. For example, 45 welds at 20 per section give 3 sections: 1–20, 21–40 and
        // 41–45.
        int totalSections = (int)Math.Ceiling((double)validWelds.Count / weldsPerSection);

        Console.WriteLine($"[SECTIONS] Analyzing {validWelds.Count} welds in {totalSections} sections ({weldsPerSection} welds/section)");

        // Get start and end times for the overall range
        var overallStartTime = validWelds.First().Timestamp;
        // Sections cover only the time from the first to the last valid weld.
        var overallEndTime = validWelds.Last().Timestamp;

        // Pre-load accelerometer magnitude data for the entire range for baseline/peak analysis
        double[]? accelMagnitudes = null;
        // These arrays stay null if loading fails or returns nothing, which skips the
        // accelerometer figures for every section.
        double[]? accelPeakMagnitudes = null;
        long[]? accelTimestamps = null;
        try
        {
            // Each axis is requested at 50,000 points across the whole span, independent of the
            // native sample rate.
            var accelXData = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerX,
                overallStartTime,
                overallEndTime,
                50000);
            var accelYData = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerY,
                overallStartTime,
                overallEndTime,
                50000);
            var accelZData = await storage.CalculateZoomDataAsync(
                SensorType.AccelerometerZ,
                overallStartTime,
                overallEndTime,
                50000);

            // All three axes must have data. The shortest length is used so every index is valid
            // in all of them.
            if (accelXData.Data.Count > 0 && accelYData.Data.Count > 0 && accelZData.Data.Count > 0)
            {
                int sampleCount = Math.Min(Math.Min(accelXData.Data.Count, accelYData.Data.Count), accelZData.Data.Count);
                accelMagnitudes = new double[sampleCount];
                accelPeakMagnitudes = new double[sampleCount];
                accelTimestamps = new long[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    // Average magnitude for baseline analysis
                    double avgX = (accelXData.Data.MinValues[i] + accelXData.Data.MaxValues[i]) / 2.0;
                    // The bucket midpoint for each axis feeds the baseline magnitude.
                    double avgY = (accelYData.Data.MinValues[i] + accelYData.Data.MaxValues[i]) / 2.0;
                    double avgZ = (accelZData.Data.MinValues[i] + accelZData.Data.MaxValues[i]) / 2.0;
                    accelMagnitudes[i] = Math.Sqrt(avgX * avgX + avgY * avgY + avgZ * avgZ);

                    // Peak magnitude for spike analysis (use the axis with larger absolute value)
                    double peakX = Math.Abs(accelXData.Data.MaxValues[i]) >= Math.Abs(accelXData.Data.MinValues[i])
                        ? accelXData.Data.MaxValues[i] : accelXData.Data.MinValues[i];
                    // For peaks, each axis keeps whichever extreme has the larger absolute value.
                    // For example, min −0.5 and max 0.3 give −0.5, which squares the same as +0.5.
                    double peakY = Math.Abs(accelYData.Data.MaxValues[i]) >= Math.Abs(accelYData.Data.MinValues[i])
                        ? accelYData.Data.MaxValues[i] : accelYData.Data.MinValues[i];
                    double peakZ = Math.Abs(accelZData.Data.MaxValues[i]) >= Math.Abs(accelZData.Data.MinValues[i])
                        ? accelZData.Data.MaxValues[i] : accelZData.Data.MinValues[i];
                    accelPeakMagnitudes[i] = Math.Sqrt(peakX * peakX + peakY * peakY + peakZ * peakZ);

                    // Timestamps come from the X axis only and are assumed to line up with Y and Z
                    // at the same index.
                    accelTimestamps[i] = accelXData.Data.Timestamps[i];
                }
                Console.WriteLine($"[SECTIONS] Loaded {sampleCount} accelerometer samples for baseline/peak analysis");
            }
        }
        catch (Exception ex)
        {
            // A load failure is logged and analysis continues without the accelerometer figures.
            Console.WriteLine($"[SECTIONS] Could not load accelerometer data for baseline analysis: {ex.Message}");
        }

        var sections = new List<PipelineSection>();
        // The running distance is used only when the profile has real units.
        double cumulativeLengthFeet = 0;

        for (int sectionIndex = 0; sectionIndex < totalSections; sectionIndex++)
        {
            int startIdx = sectionIndex * weldsPerSection;
            // The last section may be shorter than weldsPerSection.
            int endIdx = Math.Min(startIdx + weldsPerSection - 1, validWelds.Count - 1);

            // Skip and Take on the weld-number-ordered list give the welds for this section.
            var sectionWelds = validWelds.Skip(startIdx).Take(endIdx - startIdx + 1).ToList();
            if (sectionWelds.Count == 0) continue;

            // The start distance is the total length of all earlier sections, taken before this
            // section's length is added.
            var section = new PipelineSection
            {
                SectionNumber = sectionIndex + 1,
                StartWeldNumber = sectionWelds.First().WeldNumber,
                EndWeldNumber = sectionWelds.Last().WeldNumber,
                StartTime = sectionWelds.First().Timestamp,
                EndTime = sectionWelds.Last().Timestamp,
                StartDistanceFeet = result.SpeedProfile.HasRealUnits ? cumulativeLengthFeet : null
            };

            // Calculate section length
            double sectionLengthFeet = 0;
            // Each weld's distance covers the gap before it, so a section's first weld also brings
            // in the gap from the previous section's last weld.
            foreach (var weld in sectionWelds)
            {
                if (weld.DistanceFromPreviousWeldFeet.HasValue)
                    sectionLengthFeet += weld.DistanceFromPreviousWeldFeet.Value;
            }
            // Without real units the length is null, but the running total still grows, and it
            // stays 0 because no weld distances are set.
            section.LengthFeet = result.SpeedProfile.HasRealUnits ? sectionLengthFeet : null;
            // Adding after the start distance is set makes the next section start where this one
            // ends.
            cumulativeLengthFeet += sectionLengthFeet;

            // === SHOCK EVENT ANALYSIS ===
            // Get shock events that fall within this section's time range
            var sectionShocks = result.VibrationEvents
                .Where(e => (e.EventType == VibrationEventType.ShockEvent || e.EventType == VibrationEventType.HighShock) &&
                           e.StartTime >= section.StartTime && e.StartTime <= section.EndTime)
                .ToList();

            // Events are assigned by start time within the section's inclusive span from its first
            // to its last weld. An event that starts between two sections' welds is counted in
            // neither.
            section.ShockEventCount = sectionShocks.Count;
            section.HighShockCount = sectionShocks.Count(s => s.EventType == VibrationEventType.HighShock);

            if (sectionShocks.Count > 0)
            {
                // The raw peak is preferred. A zero raw value, as on events that never set it,
                // falls back to the high-pass peak.
                var magnitudes = sectionShocks.Select(s => s.RawPeakMagnitude > 0 ? s.RawPeakMagnitude : s.PeakMagnitude).ToList();
                section.MaxShockMagnitudeG = magnitudes.Max();
                section.AvgShockMagnitudeG = magnitudes.Average();
                // This calls the static list overload, which averages the middle pair for even
                // counts.
                section.MedianShockMagnitudeG = GetMedian(magnitudes);
            }

            // === VIBRATION ZONE ANALYSIS ===
            var sectionVibration = result.VibrationEvents
                .Where(e => e.EventType == VibrationEventType.ElevatedVibration &&
                           e.StartTime >= section.StartTime && e.StartTime <= section.EndTime)
                .ToList();

            // Vibration zones are matched by the same start-time rule as shocks.
            section.VibrationZoneCount = sectionVibration.Count;
            // Zone durations are summed even when a zone extends past the section's end time.
            section.TotalVibrationDurationSeconds = sectionVibration.Sum(v => v.Duration.TotalSeconds);

            if (sectionVibration.Count > 0)
            {
                // ElevationPercent is read from each event's property.
                section.MaxVibrationElevationPercent = sectionVibration.Max(v => v.ElevationPercent);
                section.AvgVibrationElevationPercent = sectionVibration.Average(v => v.ElevationPercent);
            }

            // === PRESSURE ANALYSIS ===
            var pressureValues = sectionWelds
                .Where(w => w.Pressure.HasValue)
                .Select(w => w.Pressure!.Value)
                .ToList();

            if (pressureValues.Count > 0)
            {
                // Pressure statistics come from the values on each weld set during enrichment, not
                // from the raw pressure stream. Welds without a value are skipped.
                section.AvgPressurePsi = pressureValues.Average();
                section.MaxPressurePsi = pressureValues.Max();
                section.MinPressurePsi = pressureValues.Min();
                section.MedianPressurePsi = GetMedian(pressureValues);
            }

            // === TEMPERATURE ANALYSIS ===
            var tempValues = sectionWelds
                .Where(w => w.Temperature.HasValue)
                .Select(w => w.Temperature!.Value)
                .ToList();

            if (tempValues.Count > 0)
            {
                section.AvgTemperatureF = tempValues.Average();
                section.MaxTemperatureF = tempValues.Max();
                section.MinTemperatureF = tempValues.Min();
                section.MedianTemperatureF = GetMedian(tempValues);
            }

            // === BEND ANALYSIS ===
            if (bends != null && bends.Count > 0)
            {
                // Bends are matched by start time within the section span, the same way events
                // are.
                var sectionBends = bends
                    .Where(b => b.StartTime >= section.StartTime && b.StartTime <= section.EndTime)
                    .ToList();

                section.BendCount = sectionBends.Count;

                if (sectionBends.Count > 0)
                {
                    // Total, maximum, minimum and average bend angle in degrees, over the bends in
                    // this section.
                    var angles = sectionBends.Select(b => b.AngleDegrees).ToList();
                    section.TotalBendAngleDegrees = angles.Sum();
                    section.MaxBendAngleDegrees = angles.Max();
                    section.MinBendAngleDegrees = angles.Min();
                    section.AvgBendAngleDegrees = angles.Average();

                    // Get clock positions
                    section.BendDirections = sectionBends
                        .Where(b => b.ClockPosition.HasValue)
                        .Select(b => $"{b.ClockPosition:F0}:00")
                        .Distinct()
                        .ToList();
                }
            }

            // === SPEED ANALYSIS ===
            var sectionSpeedSegments = result.SpeedProfile.SmoothedSpeedSegments
                .Where(s => s.StartTime >= section.StartTime && s.EndTime <= section.EndTime)
                .ToList();

            // Only smoothed segments lying wholly inside the section count, and mph figures need
            // real units.
            if (sectionSpeedSegments.Count > 0 && result.SpeedProfile.HasRealUnits)
            {
                // Speeds are averaged per segment, not weighted by segment duration.
                var speeds = sectionSpeedSegments.Where(s => s.SpeedMph.HasValue).Select(s => s.SpeedMph!.Value).ToList();
                if (speeds.Count > 0)
                {
                    section.AvgSpeedMph = speeds.Average();
                    section.MaxSpeedMph = speeds.Max();
                    section.MinSpeedMph = speeds.Min();
                }
            }

            // === STOPPAGE ANALYSIS ===
            if (stoppages != null && stoppages.Count > 0)
            {
                // Stoppages are matched by start time, so a stoppage that starts inside the
                // section counts with its full duration.
                var sectionStoppages = stoppages
                    .Where(s => s.StartTime >= section.StartTime && s.StartTime <= section.EndTime)
                    .ToList();

                section.StoppageCount = sectionStoppages.Count;
                section.TotalStoppageDurationSeconds = sectionStoppages.Sum(s => s.Duration.TotalSeconds);
            }

            // === FEATURE ANALYSIS ===
            var sectionFeatures = result.NotableFeatures
                .Where(f => f.WeldNumber >= section.StartWeldNumber && f.WeldNumber <= section.EndWeldNumber)
                .ToList();

            // Features are matched by weld number rather than time, so a feature at a boundary
            // weld belongs to the section that contains that number.
            section.NotableFeatureCount = sectionFeatures.Count;
            section.SpacingChangeCount = sectionFeatures.Count(f => f.FeatureType == NotableFeatureType.SpacingChange);
            section.AmplitudeChangeCount = sectionFeatures.Count(f => f.FeatureType == NotableFeatureType.AmplitudeChange);

            // === WELD INTERVAL VARIABILITY ===
            // Calculate coefficient of variation for weld intervals
            if (sectionWelds.Count >= 3)
            {
                // Intervals are recomputed from section weld timestamps. The gap into the first
                // weld comes from the previous section and is not counted here.
                var intervals = new List<double>();
                for (int i = 1; i < sectionWelds.Count; i++)
                {
                    var timeDiff = (sectionWelds[i].Timestamp - sectionWelds[i - 1].Timestamp).TotalSeconds;
                    if (timeDiff > 0) intervals.Add(timeDiff);
                }

                // At least three positive intervals are required, otherwise CV and spike figures
                // keep their defaults.
                if (intervals.Count >= 3)
                {
                    // Population coefficient of variation, the same formula as the overall quality
                    // metric.
                    var mean = intervals.Average();
                    var variance = intervals.Sum(x => Math.Pow(x - mean, 2)) / intervals.Count;
                    var stdDev = Math.Sqrt(variance);
                    section.WeldIntervalCV = mean > 0 ? stdDev / mean : null;

                    // Calculate spikes in weld intervals (unusually high or low intervals)
                    // These indicate missed detections or movement anomalies
                    var sortedIntervals = intervals.OrderBy(x => x).ToList();
                    // The median is the upper middle element for even counts.
                    var medianInterval = sortedIntervals[sortedIntervals.Count / 2];
                    var spikeThreshold = _config.RoughSectionSpikeMultiplier;

                    // The spike band is symmetric in ratio. For example, median 10 s with
                    // multiplier 2 counts gaps above 20 s or below 5 s.
                    var highSpikeThreshold = medianInterval * spikeThreshold;
                    var lowSpikeThreshold = medianInterval / spikeThreshold;

                    // Intervals strictly outside the band count as spikes, and SpikePercent is
                    // their share of all section intervals.
                    var spikeCount = intervals.Count(i => i > highSpikeThreshold || i < lowSpikeThreshold);
                    section.SpikeCount = spikeCount;
                    section.SpikePercent = intervals.Count > 0 ? (100.0 * spikeCount / intervals.Count) : 0;
                }
            }

            // === BASELINE/PEAK ACCELEROMETER ANALYSIS ===
            if (accelMagnitudes != null && accelTimestamps != null)
            {
                // Find magnitude data that falls within this section's time range
                var sectionStartTicks = section.StartTime.Ticks;
                // Samples are matched by ticks in an inclusive range, the same span as the
                // section's welds.
                var sectionEndTicks = section.EndTime.Ticks;
                var sectionAccelMagnitudes = new List<double>();
                var sectionPeakElevations = new List<double>();

                // The whole sample array is scanned once for each section.
                for (int i = 0; i < accelTimestamps.Length; i++)
                {
                    if (accelTimestamps[i] >= sectionStartTicks && accelTimestamps[i] <= sectionEndTicks)
                    {
                        sectionAccelMagnitudes.Add(accelMagnitudes[i]);
                        if (accelPeakMagnitudes != null)
                        {
                            sectionPeakElevations.Add(accelPeakMagnitudes[i]);
                        }
                    }
                }

                // More than 10 samples are required before any accelerometer figure is set.
                if (sectionAccelMagnitudes.Count > 10)
                {
                    // Calculate baseline metrics
                    section.MedianAccelerometerG = GetMedian(sectionAccelMagnitudes);
                    section.AvgAccelerometerG = sectionAccelMagnitudes.Average();
                    section.MaxAccelerometerG = sectionPeakElevations.Count > 0
                        ? sectionPeakElevations.Max()
                        : sectionAccelMagnitudes.Max();

                    // Calculate "noise floor" using 10th percentile (lowest 10% of readings)
                    var sortedMags = sectionAccelMagnitudes.OrderBy(x => x).ToList();
                    // Index-based percentiles without interpolation. For example, 50 samples give
                    // index 5 for the 10th and 45 for the 90th.
                    var p10Index = (int)(sortedMags.Count * 0.1);
                    var p90Index = (int)(sortedMags.Count * 0.9);
                    // The index is clamped, so the 90th of a short list never runs past the end.
                    section.P10AccelerometerG = sortedMags[Math.Min(p10Index, sortedMags.Count - 1)];
                    section.P90AccelerometerG = sortedMags[Math.Min(p90Index, sortedMags.Count - 1)];
                }
            }

            // === CLASSIFY SECTION SEVERITY ===
            ClassifySectionSeverity(section);

            // A first severity is set per section before baseline elevation is known, so it does
            // not yet include the baseline score.
            sections.Add(section);
            Console.WriteLine($"[SECTIONS] Section {section.SectionNumber}: welds {section.StartWeldNumber}-{section.EndWeldNumber}, " +
                $"{section.ShockEventCount} shocks, {section.VibrationZoneCount} vibe zones, " +
                $"severity={section.SeverityLabel}");
        }

        // Store results
        result.PipelineSections = sections;

        // === CALCULATE OVERALL MEDIAN ACCELEROMETER BASELINE ===
        var sectionMedians = sections
            .Where(s => s.MedianAccelerometerG.HasValue)
            .Select(s => s.MedianAccelerometerG!.Value)
            .ToList();

        // Stays null when no section has an accelerometer median, and then no elevation figures
        // are set.
        double? overallMedianAccelerometerG = null;
        if (sectionMedians.Count > 0)
        {
            // The overall baseline is the median of the section medians, so each section counts
            // equally regardless of how many samples it has.
            overallMedianAccelerometerG = GetMedian(sectionMedians);
            Console.WriteLine($"[SECTIONS] Overall median accelerometer: {overallMedianAccelerometerG:F3} g");

            // Calculate baseline elevation for each section relative to overall median
            int elevatedCount = 0;
            foreach (var section in sections)
            {
                // Comparing the nullable overall median with 0 is false when it is null, so no
                // elevation is computed in that case.
                if (section.MedianAccelerometerG.HasValue && overallMedianAccelerometerG > 0)
                {
                    // Percentage above the overall median. For example, section 0.16 g against
                    // overall 0.10 g gives +60%, which is flagged as elevated; 0.15 g gives
                    // exactly +50%, which is not.
                    section.BaselineElevationPercent =
                        (section.MedianAccelerometerG!.Value / overallMedianAccelerometerG.Value - 1.0) * 100.0;

                    // Very high baseline (>100% above overall)
                    if (section.BaselineElevationPercent > 100)
                    {
                        section.Flags.Add($"High baseline activity (+{section.BaselineElevationPercent:F0}%)");
                        elevatedCount++;
                    }
                    // Flag sections with significantly elevated baseline (>50% above overall median)
                    else if (section.BaselineElevationPercent > 50)
                    {
                        section.Flags.Add($"Elevated baseline (+{section.BaselineElevationPercent:F0}%)");
                        elevatedCount++;
                    }
                }
            }

            // Re-classify severity after baseline analysis
            foreach (var section in sections)
            {
                // ClassifySectionSeverity is run again now that BaselineElevationPercent is set,
                // so the baseline score goes into the final severity.
                ClassifySectionSeverity(section);
            }

            Console.WriteLine($"[SECTIONS] {elevatedCount} sections have elevated baseline activity");
        }

        // === ROUGH SECTION DETECTION ===
        // Identify sections where the data is unreliable due to:
        // - Very high baseline noise
        // - High coefficient of variation (irregular welds)
        // - Many detection spikes
        // - Multiple nearby change points
        int roughSectionCount = 0;
        // Rough-section rules run after baseline elevation is known. Comparisons against nullable
        // values are false when the value is null, so a missing figure never meets its criterion.
        foreach (var section in sections)
        {
            // Two baseline levels: above the very-high level is rough on its own; above the lower
            // level is rough only together with high CV, many spikes or clustered spacing changes.
            var hasHighBaseline = section.BaselineElevationPercent > _config.RoughSectionElevationThresholdPercent;
            var hasVeryHighBaseline = section.BaselineElevationPercent > _config.RoughSectionHighElevationThresholdPercent;
            var hasHighCV = section.WeldIntervalCV > _config.RoughSectionCVThreshold;
            var hasManySpikes = section.SpikePercent > _config.RoughSectionMinSpikePercent;
            // Only spacing-change features count toward clustering.
            var hasClusteredFeatures = section.SpacingChangeCount >= _config.RoughSectionMinClusteredFeatures;

            // Rough section criteria
            section.IsRoughSection = hasVeryHighBaseline ||
                                      (hasHighBaseline && hasHighCV) ||
                                      (hasHighBaseline && hasManySpikes) ||
                                      (hasHighBaseline && hasClusteredFeatures);

            // Reasons list each criterion that matched, including ones that are not enough on
            // their own.
            if (section.IsRoughSection)
            {
                roughSectionCount++;
                var reasons = new List<string>();
                if (hasVeryHighBaseline) reasons.Add($"very high baseline ({section.BaselineElevationPercent:F0}%)");
                if (hasHighCV) reasons.Add($"high CV ({section.WeldIntervalCV:F2})");
                if (hasManySpikes) reasons.Add($"high spike% ({section.SpikePercent:F1}%)");
                if (hasClusteredFeatures) reasons.Add($"clustered features ({section.SpacingChangeCount})");

                section.Flags.Add($"Rough section ({string.Join(", ", reasons)}) - interpret data cautiously");
                // Rough sections get Low reliability for both detection and speed.
                section.DetectionReliability = "Low";
                section.SpeedReliability = "Low";
            }
            else if (hasHighBaseline || hasHighCV || hasManySpikes)
            {
                // A single criterion without rough status gives Medium. Sections matching none
                // keep the model's default reliability values.
                section.DetectionReliability = "Medium";
                section.SpeedReliability = "Medium";
            }
        }

        // === FLAG NOTABLE FEATURES IN ROUGH SECTIONS ===
        int featuresInRoughSections = 0;
        // Each feature is tied to the first section whose weld-number range contains its weld.
        foreach (var feature in result.NotableFeatures)
        {
            // Find which section this feature belongs to
            var section = sections.FirstOrDefault(s =>
                feature.WeldNumber >= s.StartWeldNumber && feature.WeldNumber <= s.EndWeldNumber);

            if (section != null)
            {
                feature.SectionNumber = section.SectionNumber;
                // The same greater-than-50% elevation rule used for flagging marks features as
                // being in an elevated-baseline section.
                feature.InElevatedBaselineSection = section.BaselineElevationPercent > 50;
                feature.InRoughSection = section.IsRoughSection;

                if (section.IsRoughSection)
                {
                    featuresInRoughSections++;

                    // Reduce confidence for spacing changes in rough sections (likely false positives)
                    if (feature.FeatureType == NotableFeatureType.SpacingChange)
                    {
                        // In rough sections spacing changes are halved and amplitude changes
                        // multiplied by 0.7. For example, 0.9 becomes 0.45 or 0.63. Diameter
                        // changes keep their confidence.
                        feature.Confidence *= 0.5;  // Significantly reduce confidence
                        feature.ReliabilityNote = "In rough section - likely detection artifact";
                    }
                    else if (feature.FeatureType == NotableFeatureType.AmplitudeChange)
                    {
                        feature.Confidence *= 0.7;  // Moderately reduce confidence
                        feature.ReliabilityNote = "In rough section - may be affected by baseline noise";
                    }
                }
                else if (feature.InElevatedBaselineSection && feature.FeatureType == NotableFeatureType.SpacingChange)
                {
                    // Outside rough sections, only spacing changes in an elevated-baseline section
                    // are reduced, by a factor of 0.75.
                    feature.Confidence *= 0.75;  // Slightly reduce confidence
                    feature.ReliabilityNote = "In elevated baseline section";
                }
            }
        }

        Console.WriteLine($"[SECTIONS] {roughSectionCount} rough sections identified, {featuresInRoughSections} notable features in rough sections");

        // The summary is built from the final state of the sections, after the severity re-run and
        // the rough-section pass.
        result.SectionSummary = BuildSectionSummary(sections, weldsPerSection, overallMedianAccelerometerG,
            roughSectionCount, featuresInRoughSections);

        Console.WriteLine($"[SECTIONS] Analysis complete: {sections.Count} sections, " +
            $"{result.SectionSummary.HighSeverityCount + result.SectionSummary.SevereSeverityCount} problem sections");
    }

    /// <summary>
    /// Classify section severity based on shocks, vibration, and other factors.
    /// </summary>
    private void ClassifySectionSeverity(PipelineSection section)
    {
        // Flags are cleared first, so every call rebuilds this method's flags from the section's
        // current figures.
        section.Flags.Clear();

        // Calculate a "score" based on various factors
        int score = 0;

        // Shock events (most significant)
        if (section.HighShockCount >= 2)
        {
            // High shocks score up to 3. They are also counted in ShockEventCount, so the same
            // events add to the frequency score as well.
            score += 3;
            section.Flags.Add("Multiple high shocks");
        }
        else if (section.HighShockCount == 1)
        {
            score += 2;
            section.Flags.Add("High shock event");
        }

        // Frequency tiers: 10 or more shocks give 3, 5–9 give 2, 2–4 give 1.
        if (section.ShockEventCount >= 10)
        {
            score += 3;
            section.Flags.Add("High shock frequency");
        }
        else if (section.ShockEventCount >= 5)
        {
            score += 2;
            section.Flags.Add("Elevated shock activity");
        }
        else if (section.ShockEventCount >= 2)
        {
            score += 1;
        }

        // Vibration zones
        if (section.VibrationZoneCount >= 4)
        {
            // Zone tiers: 4 or more give 3, 2–3 give 2, and a single zone gives 1 without a flag.
            score += 3;
            section.Flags.Add("Multiple vibration zones");
        }
        else if (section.VibrationZoneCount >= 2)
        {
            score += 2;
            section.Flags.Add("Elevated vibration");
        }
        else if (section.VibrationZoneCount == 1)
        {
            score += 1;
        }

        // Max vibration elevation
        if (section.MaxVibrationElevationPercent > 150)
        {
            // Elevation tiers apply to the strongest zone: above 150% gives 2 and above 100% gives
            // 1.
            score += 2;
            section.Flags.Add($"Very high vibration ({section.MaxVibrationElevationPercent:F0}%)");
        }
        else if (section.MaxVibrationElevationPercent > 100)
        {
            score += 1;
        }

        // Pressure anomalies
        if (section.PressureRangePsi > 50)
        {
            // Pressure range and bend count add flags only; they do not change the score.
            section.Flags.Add($"Pressure variance >{section.PressureRangePsi:F0} psi");
        }

        // Bends
        if (section.BendCount >= 5)
        {
            section.Flags.Add($"{section.BendCount} bends");
        }

        // Baseline elevation factor - sustained high baseline indicates problem areas
        if (section.BaselineElevationPercent > 100)
        {
            // Baseline elevation above 100% gives 2 and above 50% gives 1, but only once it has
            // been computed in the second pass.
            score += 2;
        }
        else if (section.BaselineElevationPercent > 50)
        {
            score += 1;
        }

        // Classify based on score
        section.Severity = score switch
        {
            >= 5 => SectionSeverity.Severe,
            >= 3 => SectionSeverity.High,
            >= 1 => SectionSeverity.Moderate,
            _ => SectionSeverity.Low
        };
    }

    /// <summary>
    /// Build summary statistics from all section analysis.
    /// </summary>
    private PipelineSectionSummary BuildSectionSummary(
        List<PipelineSection> sections,
        int weldsPerSection,
        double? overallMedianAccel = null,
        int roughSectionCount = 0,
        int featuresInRoughSections = 0)
    {
        // Counts sections by severity, lists High and Severe sections as problems, and sums
        // lengths, events, bends and features. TotalLengthFeet treats a null section length as 0.
        var summary = new PipelineSectionSummary
        {
            TotalSections = sections.Count,
            WeldsPerSection = weldsPerSection,
            TotalLengthFeet = sections.Sum(s => s.LengthFeet ?? 0),
            LowSeverityCount = sections.Count(s => s.Severity == SectionSeverity.Low),
            ModerateSeverityCount = sections.Count(s => s.Severity == SectionSeverity.Moderate),
            HighSeverityCount = sections.Count(s => s.Severity == SectionSeverity.High),
            SevereSeverityCount = sections.Count(s => s.Severity == SectionSeverity.Severe),
            ProblemSectionNumbers = sections
                .Where(s => s.Severity == SectionSeverity.High || s.Severity == SectionSeverity.Severe)
                .Select(s => s.SectionNumber)
                .ToList(),
            TotalShockEvents = sections.Sum(s => s.ShockEventCount),
            TotalVibrationZones = sections.Sum(s => s.VibrationZoneCount),
            TotalBends = sections.Sum(s => s.BendCount),
            OverallMedianAccelerometerG = overallMedianAccel,
            ElevatedBaselineSectionCount = sections.Count(s => s.BaselineElevationPercent > 50),
            RoughSectionCount = roughSectionCount,
            TotalNotableFeatures = sections.Sum(s => s.NotableFeatureCount),
            NotableFeaturesInRoughSections = featuresInRoughSections
        };

        // Determine overall condition
        if (summary.SevereSeverityCount > 0)
        {
            // Conditions are checked in order: any Severe section overrides everything, then any
            // High section, then the share of Moderate sections.
            summary.OverallCondition = summary.SevereSeverityCount == 1
                ? "Requires Attention - 1 severe section identified"
                : $"Requires Attention - {summary.SevereSeverityCount} severe sections identified";
        }
        else if (summary.HighSeverityCount > 0)
        {
            // The singular and plural texts differ only in wording; both report the High count.
            summary.OverallCondition = summary.HighSeverityCount == 1
                ? "Monitor - 1 high-activity section"
                : $"Monitor - {summary.HighSeverityCount} high-activity sections";
        }
        else if (summary.ModerateSeverityCount > sections.Count * 0.3)
        {
            // Needs more than 30% of sections to be Moderate. For example, 4 of 10 gives 4 > 3, so
            // this condition is chosen; 3 of 10 is not enough.
            summary.OverallCondition = "Moderate - Some elevated activity detected";
        }
        else
        {
            summary.OverallCondition = "Good - Pipeline operating normally";
        }

        return summary;
    }

    /// <summary>
    /// Calculate median of a list of values.
    /// </summary>
    private static double GetMedian(List<double> values)
    {
        // An empty list returns 0. Callers only pass lists they have already checked to be
        // non-empty.
        if (values.Count == 0) return 0;

        // Sorting a copy leaves the caller's list order unchanged.
        var sorted = values.OrderBy(v => v).ToList();
        int mid = sorted.Count / 2;

        if (sorted.Count % 2 != 0)
            return sorted[mid];

        // An even count averages the two middle values. For example, {2, 4, 6, 8} gives 5.
        return (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    #endregion
}
