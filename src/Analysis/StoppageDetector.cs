/*
 * Finds the stretches of an inspection run where the pig sat still, then labels them.
 * DetectStoppagesAsync loads raw and filtered three-axis accelerometer data over the same range at
 * the same resolution. It takes the per-sample distance between the two and keeps runs of samples
 * below the configured threshold that last long enough, merging runs separated by short gaps. Each
 * resulting Stoppage is numbered in time order, filled in with average pressure and temperature,
 * and classified as launcher, receiver or other using pressure and a 20-minute spacing rule. Last,
 * it gets tilt and clock angles from raw accelerometer data at a moment that depends on that
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Analysis
{
    public class StoppageDetector
    {
        private readonly ILogger<StoppageDetector> _logger;
        /// <summary>
        /// Supplies SpikeThreshold, MinimumDurationSeconds and MergeGapSeconds, and is only read
        /// after construction.
        /// </summary>
        private readonly StoppageDetectionConfig _config;

        public StoppageDetector(ILogger<StoppageDetector> logger, StoppageDetectionConfig? config = null)
        {
            _logger = logger;
            // Without a config, the defaults of StoppageDetectionConfig apply.
            _config = config ?? new StoppageDetectionConfig();
        }

        /// <summary>
        /// Returns stoppages in time order, numbered from 1. Returns an empty list when fewer than
        /// 10 samples come back for either X channel. Any other failure is logged and rethrown, so
        /// callers get either a full result or an exception.
        /// </summary>
        public async Task<List<Stoppage>> DetectStoppagesAsync(
            BinaryDataStorage storage,
            DateTime startTime,
            DateTime endTime)
        {
            System.Console.WriteLine($"[STOPPAGE] Starting stoppage detection from {startTime} to {endTime}");
            System.Console.WriteLine($"[STOPPAGE] Config: SpikeThreshold={_config.SpikeThreshold}g, MinDuration={_config.MinimumDurationSeconds}s");
            _logger.LogInformation("Starting stoppage detection from {Start} to {End}", startTime, endTime);
            _logger.LogInformation("Config: SpikeThreshold={Threshold}g, MinDuration={Duration}s",
                _config.SpikeThreshold, _config.MinimumDurationSeconds);

            var stoppages = new List<Stoppage>();

            try
            {
                // The same resolution is used for all six channels so that raw and filtered
                // buckets normally share timestamps and can be compared index by index.
                var targetPoints = 200000;

                // Load RAW accelerometer data (use same resolution as speed estimate for consistent timestamps)
                System.Console.WriteLine($"[STOPPAGE] Loading raw accelerometer data...");
                var rawXResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerX, startTime, endTime, targetPoints);
                var rawYResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerY, startTime, endTime, targetPoints);
                var rawZResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerZ, startTime, endTime, targetPoints);

                System.Console.WriteLine($"[STOPPAGE] Loaded raw accel: {rawXResult.Data.Count} points");

                // Load FILTERED accelerometer data using same resolution for consistent timestamps
                System.Console.WriteLine($"[STOPPAGE] Loading filtered accelerometer data...");
                ZoomResult filtXResult;
                ZoomResult filtYResult;
                ZoomResult filtZResult;

                // A missing filtered channel becomes an InvalidOperationException with a
                // user-facing message. The outer catch then logs it and rethrows it unchanged.
                try
                {
                    filtXResult = await storage.CalculateZoomDataAsync(
                        SensorType.AccelerometerXFiltered, startTime, endTime, targetPoints);
                    filtYResult = await storage.CalculateZoomDataAsync(
                        SensorType.AccelerometerYFiltered, startTime, endTime, targetPoints);
                    filtZResult = await storage.CalculateZoomDataAsync(
                        SensorType.AccelerometerZFiltered, startTime, endTime, targetPoints);

                    System.Console.WriteLine($"[STOPPAGE] Loaded filtered accel: {filtXResult.Data.Count} points");
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[STOPPAGE] ERROR: Filtered accelerometer data not available: {ex.Message}");
                    throw new InvalidOperationException("Filtered accelerometer data not available. Please ensure the project was created with orientation processing enabled.", ex);
                }

                // Only the X channels are counted here. The Y and Z arrays are read below using
                // the raw X count as their length, so each axis must return at least that many
                // buckets.
                if (rawXResult.Data.Count < 10 || filtXResult.Data.Count < 10)
                {
                    _logger.LogWarning("Insufficient data for stoppage detection");
                    return stoppages;
                }

                // Use raw data timestamps as the reference
                var timestamps = rawXResult.Data.Timestamps;
                var count = timestamps.Length;

                // Extract Min Values (valleys represent peak negative acceleration)
                var rawXValues = rawXResult.Data.MinValues;
                // Each bucket's minimum is used for raw and filtered data alike, so the deviation
                // compares valley with valley.
                var rawYValues = rawYResult.Data.MinValues;
                var rawZValues = rawZResult.Data.MinValues;

                var filtXValues = filtXResult.Data.MinValues;
                var filtYValues = filtYResult.Data.MinValues;
                var filtZValues = filtZResult.Data.MinValues;

                // Ensure filtered data has same length as raw (they should if using same timestamps)
                if (filtXResult.Data.Count != rawXResult.Data.Count)
                {
                    // Need to resample filtered data to match raw timestamps
                    System.Console.WriteLine($"[STOPPAGE] Interpolating filtered data to match raw timestamps...");
                    // Filtered values are step-held onto the raw timestamps, so from here on every
                    // array is indexed by the raw sample index.
                    filtXValues = InterpolateToTimestamps(filtXValues, filtXResult.Data.Timestamps, timestamps);
                    filtYValues = InterpolateToTimestamps(filtYValues, filtYResult.Data.Timestamps, timestamps);
                    filtZValues = InterpolateToTimestamps(filtZValues, filtZResult.Data.Timestamps, timestamps);
                }

                // Calculate deviation magnitude: sqrt((rawX-filtX)² + (rawY-filtY)² + (rawZ-filtZ)²)
                System.Console.WriteLine($"[STOPPAGE] Calculating deviation magnitude (raw - filtered)...");
                // This is the Euclidean distance between the raw and filtered vectors in each
                // bucket, and a value near zero is read as no motion. Example: axis differences of
                // 0.03, 0.04 and 0 give 0.05 g.
                var deviations = new double[count];
                for (int i = 0; i < count; i++)
                {
                    double dx = rawXValues[i] - filtXValues[i];
                    double dy = rawYValues[i] - filtYValues[i];
                    double dz = rawZValues[i] - filtZValues[i];
                    deviations[i] = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                // These statistics are only reported and take no part in detection.
                var minDev = deviations.Min();
                var maxDev = deviations.Max();
                var avgDev = deviations.Average();
                System.Console.WriteLine($"[STOPPAGE] Deviation stats - Min: {minDev:F4}g, Max: {maxDev:F4}g, Avg: {avgDev:F4}g");
                _logger.LogInformation("Deviation stats - Min: {Min:F4}g, Max: {Max:F4}g, Avg: {Avg:F4}g",
                    minDev, maxDev, avgDev);

                // Find low deviation periods (below threshold for minimum duration)
                System.Console.WriteLine($"[STOPPAGE] Finding periods below {_config.SpikeThreshold}g for >{_config.MinimumDurationSeconds}s...");
                // A sample strictly below SpikeThreshold counts as still. FindLowDeviationPeriods
                // decides where each period starts and ends.
                var lowDeviationPeriods = FindLowDeviationPeriods(timestamps, deviations, _config.SpikeThreshold, _config.MinimumDurationSeconds);
                System.Console.WriteLine($"[STOPPAGE] Found {lowDeviationPeriods.Count} stoppage periods");
                _logger.LogInformation("Found {Count} stoppage periods", lowDeviationPeriods.Count);

                // Merge nearby periods
                var mergedPeriods = MergeNearbyPeriods(lowDeviationPeriods, _config.MergeGapSeconds);
                // Merging depends on the periods being in time order, and the single forward scan
                // produces them in that order.
                System.Console.WriteLine($"[STOPPAGE] After merging: {mergedPeriods.Count} stoppage periods");

                // Create stoppage objects
                int number = 1;
                // Numbers are assigned after merging, so they run 1, 2, 3 with no gaps.
                foreach (var period in mergedPeriods)
                {
                    // AccelerometerVariance stores the largest deviation seen in the period, not a
                    // statistical variance.
                    var stoppage = new Stoppage
                    {
                        StartTime = period.StartTime,
                        EndTime = period.EndTime,
                        StoppageNumber = number++,
                        AccelerometerVariance = period.MaxDeviation,
                        Confidence = CalculateConfidence(period.MaxDeviation, _config.SpikeThreshold)
                    };

                    stoppages.Add(stoppage);
                    System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber}: {stoppage.StartTime:HH:mm:ss} - {stoppage.EndTime:HH:mm:ss} ({stoppage.Duration.TotalSeconds:F0}s), MaxDev={period.MaxDeviation:F4}g");
                }

                // Enrich with pressure and temperature data
                if (stoppages.Count > 0)
                {
                    // Order matters here. Classification reads the AveragePressure set by
                    // enrichment, and orientation chooses its window from Classification.
                    System.Console.WriteLine($"[STOPPAGE] Enriching stoppages with pressure/temperature data...");
                    await EnrichStoppagesWithSensorDataAsync(storage, stoppages);

                    System.Console.WriteLine($"[STOPPAGE] Classifying stoppages...");
                    ClassifyStoppages(stoppages);

                    System.Console.WriteLine($"[STOPPAGE] Calculating pig orientation for each stoppage...");
                    await CalculateOrientationsAsync(storage, stoppages);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[STOPPAGE] ERROR: {ex.Message}");
                _logger.LogError(ex, "Error during stoppage detection: {Message}", ex.Message);
                // Rethrows the original exception with its stack trace after logging it.
                throw;
            }

            System.Console.WriteLine($"[STOPPAGE] Detection complete. Found {stoppages.Count} stoppages");
            return stoppages;
        }

        /// <summary>
        /// Resample source data to match target timestamps (nearest preceding value)
        /// </summary>
        private float[] InterpolateToTimestamps(float[] sourceData, long[] sourceTimestamps, long[] targetTimestamps)
        {
            var result = new float[targetTimestamps.Length];
            // Makes one forward pass over both arrays, so both timestamp arrays must be ascending.
            // Each target takes the value of the last source sample at or before it, and targets
            // before the first source sample get the first value. Example: with source times 0, 10
            // and 20, target 15 gets the value at 10 and target 25 gets the value at 20.
            int sourceIdx = 0;

            for (int i = 0; i < targetTimestamps.Length; i++)
            {
                var targetTs = targetTimestamps[i];

                // Find surrounding source points
                while (sourceIdx < sourceTimestamps.Length - 1 &&
                       sourceTimestamps[sourceIdx + 1] <= targetTs)
                {
                    sourceIdx++;
                }

                // Use nearest value
                result[i] = sourceData[Math.Min(sourceIdx, sourceData.Length - 1)];
            }

            return result;
        }

        /// <summary>
        /// Find periods where deviation is below threshold (inactivity detection)
        /// </summary>
        private List<StoppagePeriod> FindLowDeviationPeriods(
            long[] timestamps,
            double[] deviations,
            double threshold,
            double minimumDurationSeconds)
        {
            // A period starts at the first sample below the threshold and ends at the last such
            // sample before one at or above it. Duration is measured between those two timestamps,
            // so a lone sample has zero length. Example at 1 s spacing: samples 3 through 10 below
            // and sample 11 above give 7 s, kept when MinimumDurationSeconds is 7 or less.
            var periods = new List<StoppagePeriod>();
            var count = timestamps.Length;

            int? periodStart = null;
            // Tracks the largest deviation in the current run and is reset whenever a new run
            // starts.
            double maxInPeriod = 0;

            for (int i = 0; i < count; i++)
            {
                if (deviations[i] < threshold) // Low deviation = stationary
                {
                    if (periodStart == null)
                    {
                        periodStart = i;
                        maxInPeriod = deviations[i];
                    }
                    else
                    {
                        maxInPeriod = Math.Max(maxInPeriod, deviations[i]);
                    }
                }
                else
                {
                    if (periodStart != null)
                    {
                        // Timestamps are DateTime ticks.
                        var startTime = new DateTime(timestamps[periodStart.Value]);
                        var endTime = new DateTime(timestamps[i - 1]);
                        var duration = endTime - startTime;

                        if (duration.TotalSeconds >= minimumDurationSeconds)
                        {
                            periods.Add(new StoppagePeriod
                            {
                                StartTime = startTime,
                                EndTime = endTime,
                                MaxDeviation = maxInPeriod
                            });
                        }

                        // Cleared whether or not the run was long enough, so runs that are too
                        // short are simply dropped.
                        periodStart = null;
                    }
                }
            }

            // Close any open period at the end
            if (periodStart != null)
            {
                // A still run reaching the last sample ends at that sample, because no louder
                // sample closes it.
                var startTime = new DateTime(timestamps[periodStart.Value]);
                var endTime = new DateTime(timestamps[count - 1]);
                var duration = endTime - startTime;

                if (duration.TotalSeconds >= minimumDurationSeconds)
                {
                    periods.Add(new StoppagePeriod
                    {
                        StartTime = startTime,
                        EndTime = endTime,
                        MaxDeviation = maxInPeriod
                    });
                }
            }

            return periods;
        }

        /// <summary>
        /// Merge stoppage periods that are close together (within maxGapSeconds)
        /// </summary>
        private List<StoppagePeriod> MergeNearbyPeriods(List<StoppagePeriod> periods, double maxGapSeconds)
        {
            // A list of zero or one period is returned as it is.
            if (periods.Count <= 1)
                return periods;

            var merged = new List<StoppagePeriod>();
            var current = periods[0];

            for (int i = 1; i < periods.Count; i++)
            {
                var next = periods[i];
                // The gap runs from the end of the current period to the start of the next.
                // Example: 10:00:00–10:01:00 and 10:01:20–10:02:00 with MergeGapSeconds 30 have a
                // 20 s gap and become 10:00:00–10:02:00. The merged span includes the gap, but
                // MaxDeviation covers only the periods themselves.
                var gap = (next.StartTime - current.EndTime).TotalSeconds;

                if (gap <= maxGapSeconds)
                {
                    // Merge periods
                    current = new StoppagePeriod
                    {
                        StartTime = current.StartTime,
                        EndTime = next.EndTime,
                        MaxDeviation = Math.Max(current.MaxDeviation, next.MaxDeviation)
                    };
                }
                else
                {
                    // current may already hold several merged periods, and it is flushed only when
                    // the next gap is too large.
                    merged.Add(current);
                    current = next;
                }
            }

            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Maps the period's peak deviation to 1 − ratio/2, clamped to 0.5–1.0. Kept samples are
        /// below the threshold, so the ratio is under 1 and the result stays above 0.5. Example:
        /// 0.02 g against 0.1 g gives a ratio of 0.2 and a confidence of 0.9.
        /// </summary>
        private double CalculateConfidence(double maxDeviation, double threshold)
        {
            // Higher confidence when deviation is well below threshold (extremely stationary)
            var ratio = maxDeviation / threshold;
            return Math.Min(1.0, Math.Max(0.5, 1.0 - (ratio * 0.5)));
        }

        private async Task EnrichStoppagesWithSensorDataAsync(BinaryDataStorage storage, List<Stoppage> stoppages)
        {
            // Each stoppage is queried separately, with 100 buckets over its own span.
            foreach (var stoppage in stoppages)
            {
                // The high-range sensor is tried only when the low-range query throws. An empty
                // low-range result leaves AveragePressure null and makes no second attempt.
                try
                {
                    // Try low range pressure first
                    var pressureResult = await storage.CalculateZoomDataAsync(
                        SensorType.PressureLowRange,
                        stoppage.StartTime,
                        stoppage.EndTime,
                        targetPoints: 100);

                    if (pressureResult.Data.Count > 0)
                    {
                        // Averages the bucket minimums, not their midpoints.
                        stoppage.AveragePressure = pressureResult.Data.MinValues.Average();
                    }
                }
                catch
                {
                    try
                    {
                        var pressureResult = await storage.CalculateZoomDataAsync(
                            SensorType.PressureHighRange,
                            stoppage.StartTime,
                            stoppage.EndTime,
                            targetPoints: 100);

                        if (pressureResult.Data.Count > 0)
                        {
                            stoppage.AveragePressure = pressureResult.Data.MinValues.Average();
                        }
                    }
                    catch { /* Pressure data not available */ }
                }

                // Temperature is fetched independently of pressure, and a failure leaves
                // AverageTemperature null.
                try
                {
                    var tempResult = await storage.CalculateZoomDataAsync(
                        SensorType.Temperature,
                        stoppage.StartTime,
                        stoppage.EndTime,
                        targetPoints: 100);

                    if (tempResult.Data.Count > 0)
                    {
                        stoppage.AverageTemperature = tempResult.Data.MinValues.Average();
                    }
                }
                catch { /* Temperature data not available */ }
            }
        }

        /// <summary>
        /// Calculate pig orientation (tilt angle and clock position) at the key moment of each stoppage:
        /// - Launchers: at the END of the stoppage (just after launch)
        /// - Receivers: at the START of the stoppage (just before receive)
        /// Uses the raw accelerometer readings, not the filtered ones
        /// </summary>
        private async Task CalculateOrientationsAsync(BinaryDataStorage storage, List<Stoppage> stoppages)
        {
            // Stoppages are processed one after another, each with its own three queries.
            System.Console.WriteLine($"[ORIENTATION] Starting orientation calculation for {stoppages.Count} stoppages");

            foreach (var stoppage in stoppages)
            {
                System.Console.WriteLine($"[ORIENTATION] Processing stoppage #{stoppage.StoppageNumber} ({stoppage.Classification})");
                await CalculateOrientationAtKeyMoment(storage, stoppage);
            }

            System.Console.WriteLine($"[ORIENTATION] Orientation calculation complete");
        }

        /// <summary>
        /// Calculate tilt and clock at the key moment for the stoppage type
        /// </summary>
        private async Task CalculateOrientationAtKeyMoment(BinaryDataStorage storage, Stoppage stoppage)
        {
            // Any failure is caught and logged, leaving TiltAngle and ClockPosition as they were,
            // so one bad window does not stop the remaining stoppages.
            try
            {
                DateTime keyMoment;

                switch (stoppage.Classification)
                {
                    case StoppageType.Launcher:
                        // Launcher: key moment is just AFTER launch (at the END of stoppage)
                        keyMoment = stoppage.EndTime;
                        break;

                    case StoppageType.Receiver:
                        // Receiver: key moment is just BEFORE receive (at the START of stoppage)
                        keyMoment = stoppage.StartTime;
                        break;

                    default:
                        // For other types, use the middle of the stoppage
                        keyMoment = stoppage.StartTime.AddSeconds(stoppage.Duration.TotalSeconds / 2);
                        break;
                }

                // Extract ±0.5 seconds around the key moment
                var windowStart = keyMoment.AddSeconds(-0.5);
                // This is a 1-second window centred on the key moment. For launchers and
                // receivers, half of the window lies outside the stoppage.
                var windowEnd = keyMoment.AddSeconds(0.5);

                // Get ACCELEROMETER data, NOT filtered accelerometer!
                var accelXResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerX, windowStart, windowEnd, targetPoints: 100);

                var accelYResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerY, windowStart, windowEnd, targetPoints: 100);

                var accelZResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerZ, windowStart, windowEnd, targetPoints: 100);

                // If any axis comes back empty, no orientation is set for this stoppage.
                if (accelXResult.Data.Count == 0 ||
                    accelYResult.Data.Count == 0 ||
                    accelZResult.Data.Count == 0)
                {
                    System.Console.WriteLine($"[STOPPAGE] No accelerometer data available for orientation calculation at {keyMoment}");
                    return;
                }

                // Calculate average accelerometer values for the window
                // Use the midpoint of MIN and MAX values
                double avgX = accelXResult.Data.MinValues.Zip(accelXResult.Data.MaxValues, (min, max) => (min + max) / 2f).Average();
                // Each bucket contributes the midpoint of its minimum and maximum, and the mean of
                // those midpoints gives one value per axis for the window.
                double avgY = accelYResult.Data.MinValues.Zip(accelYResult.Data.MaxValues, (min, max) => (min + max) / 2f).Average();
                double avgZ = accelZResult.Data.MinValues.Zip(accelZResult.Data.MaxValues, (min, max) => (min + max) / 2f).Average();

                // Tilt: angle of X against the Y/Z plane
                var magnitude = Math.Sqrt(avgY * avgY + avgZ * avgZ);
                // Tilt ranges from −90° to 90° because the magnitude is never negative. Example:
                // X=0.5, Y=0 and Z=0.866 give about 30°.
                var tiltAngle = Math.Atan2(avgX, magnitude) * 180.0 / Math.PI;

                // Clock: negated angle of Y against Z
                var clockPosition = -Math.Atan2(avgY, avgZ) * 180.0 / Math.PI;

                // Update stoppage with orientation data
                stoppage.TiltAngle = tiltAngle;
                // Clock ranges from −180° to 180°. With Y=0 and Z=1 it is 0°, and with Y=1 and Z=0
                // it is −90°.
                stoppage.ClockPosition = clockPosition;

                System.Console.WriteLine($"[STOPPAGE] Orientation for #{stoppage.StoppageNumber} at {keyMoment:HH:mm:ss}: Tilt={tiltAngle:F1}°, Clock={clockPosition:F1}°");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[STOPPAGE] Error calculating orientation: {ex.Message}");
                // Don't fail the whole process if orientation fails
            }
        }

        /// <summary>
        /// Pressure-based rules run when any stoppage has a pressure value. If none has one, or
        /// none is above 30 psi, ClassifyByPosition is used instead.
        /// </summary>
        private void ClassifyStoppages(List<Stoppage> stoppages)
        {
            if (stoppages.Count == 0)
                return;

            // If we have pressure data, use it to identify actual launcher/receiver
            // Launcher: HIGH-pressure stoppage (actual launcher has pressure >30 psi)
            // Receiver: Last valid stoppage (after launcher, pressure >1 psi or falls back to last)
            // Post-Receive: Stoppages after receiver with pressure <1 psi (likely measurement artifact after trap closed)
            if (stoppages.Any(s => s.AveragePressure.HasValue))
            {
                System.Console.WriteLine($"[STOPPAGE] Using pressure-based classification");

                // Filter out artifact stoppages with very low pressure (<30 psi) at the beginning
                // These are just stoppages before the launcher is opened, not actual launcher stoppages
                var highPressureStoppages = stoppages
                    .Where(s => s.AveragePressure.HasValue && s.AveragePressure.Value > 30.0)
                    .OrderBy(s => s.StartTime)
                    .ToList();

                if (highPressureStoppages.Count == 0)
                {
                    System.Console.WriteLine($"[STOPPAGE] No high-pressure stoppages found, falling back to position-based");
                    ClassifyByPosition(stoppages);
                    return;
                }

                // The launcher is the earliest-starting stoppage above 30 psi.
                var firstHighPressure = highPressureStoppages.First();

                // Find LAST stoppage with valid pressure as potential receiver
                // Iterate from the latest stoppage backwards and stop at the first match
                Stoppage? lastStoppage = null;
                // A sorted copy makes the backwards scan go from latest start to earliest,
                // whatever the input order.
                var stoppagesByTime = stoppages.OrderBy(s => s.StartTime).ToList();

                for (int i = stoppagesByTime.Count - 1; i >= 0; i--)
                {
                    var candidate = stoppagesByTime[i];
                    if (candidate == firstHighPressure)
                        continue;

                    // Ensure at least 20 minutes between launcher and receiver (safety check)
                    var timeSinceLauncher = candidate.StartTime - firstHighPressure.EndTime;
                    var minutesSinceLauncher = timeSinceLauncher.TotalMinutes;
                    
                    // A candidate starting before the launcher ends has negative minutes and is
                    // always rejected here, so a receiver can only come after the launcher.
                    if (minutesSinceLauncher < 20)
                    {
                        System.Console.WriteLine($"[STOPPAGE] Rejecting #{candidate.StoppageNumber} as receiver " +
                                          $"(only {minutesSinceLauncher:F1} min after launcher, minimum is {20.0} min)");
                        continue; // Too close to launcher, try next
                    }
                    
                    // Prefer one with pressure >1.0
                    if (candidate.AveragePressure.HasValue && candidate.AveragePressure.Value > 1.0)
                    {
                        lastStoppage = candidate;
                        System.Console.WriteLine($"[STOPPAGE] Receiver found (had pressure): #{candidate.StoppageNumber} " +
                                          $"({minutesSinceLauncher:F1} min after launcher, pressure={candidate.AveragePressure:F1} psi)");
                        break;
                    }
                    else
                    {
                        // A candidate 20 or more minutes out with 1 psi or less, or with no
                        // pressure, is passed over, and the scan moves on to earlier stoppages.
                        System.Console.WriteLine($"[STOPPAGE] Skipping #{candidate.StoppageNumber} - no pressure data (likely post-receive)");
                    }
                }

                // If no receiver with pressure found, fall back to last valid stoppage
                if (lastStoppage == null)
                {
                    System.Console.WriteLine($"[STOPPAGE] No stoppage with pressure found, falling back to last valid stoppage...");
                    
                    // This second pass drops the pressure condition. Example: the launcher ends at
                    // 08:00 and other stoppages start at 08:10, 09:30 (0.4 psi) and 09:45 (no
                    // pressure). The first pass skips 09:45 and 09:30 and rejects 08:10 (10 min).
                    // This pass then picks 09:45.
                    for (int i = stoppagesByTime.Count - 1; i >= 0; i--)
                    {
                        var candidate = stoppagesByTime[i];
                        if (candidate == firstHighPressure)
                            continue;

                        var timeSinceLauncher = candidate.StartTime - firstHighPressure.EndTime;
                        var minutesSinceLauncher = timeSinceLauncher.TotalMinutes;
                        
                        if (minutesSinceLauncher >= 20)
                        {
                            lastStoppage = candidate;
                            System.Console.WriteLine($"[STOPPAGE] Receiver fallback: #{candidate.StoppageNumber} " +
                                              $"({minutesSinceLauncher:F1} min after launcher, pressure={candidate.AveragePressure?.ToString("F1") ?? "N/A"} psi)");
                            break;
                        }
                    }
                    
                    if (lastStoppage == null)
                    {
                        System.Console.WriteLine($"[STOPPAGE] WARNING: No valid receiver found (all stoppages within {20.0} min of launcher)");
                    }
                }

                // Classify all stoppages
                foreach (var stoppage in stoppages)
                {
                    if (stoppage == firstHighPressure)
                    {
                        stoppage.Classification = StoppageType.Launcher;
                        System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as LAUNCHER (pressure={stoppage.AveragePressure:F1} psi)");
                    }
                    else if (stoppage == lastStoppage)
                    {
                        stoppage.Classification = StoppageType.Receiver;
                        System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as RECEIVER (pressure={stoppage.AveragePressure:F1} psi)");
                    }
                    else
                    {
                        // Check if it's another high pressure stoppage (misclassified launcher)
                        if (stoppage.AveragePressure.HasValue && stoppage.AveragePressure.Value > 30.0)
                        {
                            // The check above 30 psi comes before the post-receive check, so a
                            // high-pressure stoppage after the receiver is still labelled
                            // Stoppage.
                            stoppage.Classification = StoppageType.Stoppage;
                            System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as STOPPAGE (pressure={stoppage.AveragePressure:F1} psi)");
                        }
                        // Check if it's a post-receive stoppage (LOW pressure AFTER receiver detected)
                        else if (lastStoppage != null && stoppage.StartTime > lastStoppage.StartTime)
                        {
                            // Example: with the receiver at 09:45, a 0.2 psi stoppage at 10:00
                            // becomes PostReceive, and a 0.4 psi stoppage at 09:30 falls through
                            // to Unknown. With no receiver found, every low-pressure non-launcher
                            // ends up Unknown.
                            stoppage.Classification = StoppageType.PostReceive;
                            System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as POST-RECEIVE (pressure={stoppage.AveragePressure:F1} psi)");
                        }
                        else
                        {
                            // Everything else is mid-run or unknown
                            stoppage.Classification = StoppageType.Unknown;
                            System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as UNKNOWN (pressure={stoppage.AveragePressure:F1} psi)");
                        }
                    }
                }
            }
            else
            {
                // Fallback to position-based classification
                ClassifyByPosition(stoppages);
            }
        }

        /// <summary>
        /// Treats list order as time order, which holds for the list built by DetectStoppagesAsync.
        /// Both callers reach this method only with at least one stoppage, so indexing [0] is
        /// valid.
        /// </summary>
        private void ClassifyByPosition(List<Stoppage> stoppages)
        {
            System.Console.WriteLine($"[STOPPAGE] Using position-based classification (no pressure data)");

            // First stoppage is LAUNCHER
            stoppages[0].Classification = StoppageType.Launcher;
            System.Console.WriteLine($"[STOPPAGE] #{stoppages[0].StoppageNumber} classified as LAUNCHER (first stoppage)");

            if (stoppages.Count > 1)
            {
                // Find the LAST stoppage that's 20+ minutes after launcher
                Stoppage? lastStoppage = null;
                // The loop stops before index 0, so the launcher cannot also become the receiver.
                // Example: the launcher ends at 08:00 and others start at 08:05, 08:40 and 08:50,
                // so 08:50 becomes the receiver.
                for (int i = stoppages.Count - 1; i > 0; i--)
                {
                    var timeSinceLauncher = stoppages[i].StartTime - stoppages[0].EndTime;
                    if (timeSinceLauncher.TotalMinutes >= 20)
                    {
                        lastStoppage = stoppages[i];
                        break;
                    }
                }

                if (lastStoppage != null)
                {
                    lastStoppage.Classification = StoppageType.Receiver;
                    System.Console.WriteLine($"[STOPPAGE] #{lastStoppage.StoppageNumber} classified as RECEIVER (last valid stoppage)");
                }
                else
                {
                    System.Console.WriteLine($"[STOPPAGE] WARNING: No valid receiver found (all stoppages within {20.0} min of launcher)");
                }

                // Classify middle stoppages as STOPPAGE (mid-run)
                foreach (var stoppage in stoppages.Skip(1))
                {
                    // Only stoppages still marked Unknown are changed, so the receiver keeps its
                    // label.
                    if (stoppage.Classification == StoppageType.Unknown)
                    {
                        stoppage.Classification = StoppageType.Stoppage;
                        System.Console.WriteLine($"[STOPPAGE] #{stoppage.StoppageNumber} classified as STOPPAGE (mid-run)");
                    }
                }
            }
        }

        /// <summary>
        /// One still run from the scan, before it becomes a Stoppage. MaxDeviation is the largest
        /// deviation among its samples, or among the runs merged into it.
        /// </summary>
        private class StoppagePeriod
        {
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public double MaxDeviation { get; set; }
        }
    }
}
