using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Detects and analyzes pipeline bends from gyroscope data
    /// </summary>
    public class BendDetector
    {
        private readonly ILogger<BendDetector> _logger;

        /// <summary>
        /// Result of the last gyro bias calibration performed during detection.
        /// Null if no calibration was performed.
        /// </summary>
        public GyroBiasCalibration? LastCalibration { get; private set; }

        public BendDetector(ILogger<BendDetector> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Detect bends in pipeline from filtered gyroscope data
        /// </summary>
        /// <param name="storage">Binary data storage containing sensor data</param>
        /// <param name="startTime">Analysis start time</param>
        /// <param name="endTime">Analysis end time</param>
        /// <param name="config">Detection configuration</param>
        /// <param name="progress">Progress reporting</param>
        /// <returns>List of detected bends with properties</returns>
        public async Task<List<Bend>> DetectBendsAsync(
            BinaryDataStorage storage,
            DateTime startTime,
            DateTime endTime,
            BendDetectionConfig? config = null,
            IProgress<int>? progress = null)
        {
            // A null config falls back to the default settings.
            config ??= new BendDetectionConfig();
            var bends = new List<Bend>();

            try
            {
                _logger.LogInformation("Starting bend detection...");
                Console.WriteLine("[BEND-DETECT] Starting bend detection...");
                Console.WriteLine($"[BEND-DETECT] Analysis range: {startTime} to {endTime}");
                progress?.Report(5);

                // Load filtered gyroscope data using CalculateZoomDataAsync (actual timestamps!)
                // This gives us truly 1:1 data with real timestamps
                Console.WriteLine("[BEND-DETECT] Loading filtered gyroscope data with timestamps...");
                
                ZoomResult? pressureResult = null;
                ZoomResult? temperatureResult = null;

                ZoomResult gyroXResult, gyroYResult, gyroZResult;
                try
                {
                    // Request all the raw data available (no downsampling)
                    // Using int.MaxValue to get all available data points
                    int targetPoints = int.MaxValue;
                    
                    gyroXResult = await storage.CalculateZoomDataAsync(
                        SensorType.GyroscopeXFiltered, startTime, endTime, targetPoints);
                    progress?.Report(12);

                    gyroYResult = await storage.CalculateZoomDataAsync(
                        SensorType.GyroscopeYFiltered, startTime, endTime, targetPoints);
                    progress?.Report(20);

                    gyroZResult = await storage.CalculateZoomDataAsync(
                        SensorType.GyroscopeZFiltered, startTime, endTime, targetPoints);
                    progress?.Report(28);

                    Console.WriteLine($"[BEND-DETECT] Loaded filtered gyroscope: X={gyroXResult.Data.Count}, Y={gyroYResult.Data.Count}, Z={gyroZResult.Data.Count} points");

                    // Load pressure data if available
                    try
                    {
                        // Pressure is optional. If the low-range read throws, high range is tried
                        // next, and if both fail the bends get no pressure fields.
                        pressureResult = await storage.CalculateZoomDataAsync(
                            SensorType.PressureLowRange, startTime, endTime, targetPoints);
                        Console.WriteLine($"[BEND-DETECT] Loaded pressure data (low range): {pressureResult.Data.Count} points");
                    }
                    catch
                    {
                        // Try high range pressure sensor
                        try
                        {
                            pressureResult = await storage.CalculateZoomDataAsync(
                                SensorType.PressureHighRange, startTime, endTime, targetPoints);
                            Console.WriteLine($"[BEND-DETECT] Loaded pressure data (high range): {pressureResult.Data.Count} points");
                        }
                        catch
                        {
                            Console.WriteLine("[BEND-DETECT] No pressure data available - skipping pressure statistics");
                        }
                    }

                    // Load temperature data if available
                    try
                    {
                        temperatureResult = await storage.CalculateZoomDataAsync(
                            SensorType.Temperature, startTime, endTime, targetPoints);
                        Console.WriteLine($"[BEND-DETECT] Loaded temperature data: {temperatureResult.Data.Count} points");
                    }
                    catch
                    {
                        Console.WriteLine("[BEND-DETECT] No temperature data available - skipping temperature statistics");
                    }

                    progress?.Report(35);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load filtered gyroscope data");
                    Console.WriteLine($"[BEND-DETECT] ERROR: Failed to load filtered gyroscope data: {ex.Message}");
                    Console.WriteLine("[BEND-DETECT] Ensure filtered gyroscope data has been generated.");
                    // If the gyro load fails, an empty list is returned instead of throwing.
                    return bends;
                }

                // Only the X count is checked. Y and Z are indexed by the same positions and are
                // assumed to share X's timestamps.
                if (gyroXResult.Data.Count < 10)
                {
                    _logger.LogWarning("Insufficient filtered gyroscope data for bend detection");
                    Console.WriteLine("[BEND-DETECT] WARNING: Insufficient data for bend detection");
                    return bends;
                }

                // Extract timestamps and values (all 3 should have same timestamps since generated by same algorithm)
                var timestamps = gyroXResult.Data.Timestamps;
                // X's timestamps serve all three axes.
                var sampleCount = timestamps.Length;
                // MinValues is read as the sample value for each axis. The bias step below
                // subtracts from these same arrays in place, so everything after it sees corrected
                // rates.
                var gyroX = gyroXResult.Data.MinValues; // Filtered data, use MinValues
                var gyroY = gyroYResult.Data.MinValues;
                var gyroZ = gyroZResult.Data.MinValues;

                // Perform gyro bias calibration if enabled
                LastCalibration = null;
                if (config.ApplyGyroBiasCalibration)
                {
                    // Calibration runs on the uncorrected rates and must finish before the
                    // magnitude is built. Otherwise the stationary search and the bend thresholds
                    // would act on biased data.
                    LastCalibration = await CalculateGyroBiasCalibration(
                        gyroX, gyroY, gyroZ, timestamps, config);
                    
                    if (LastCalibration.WasApplied)
                    {
                        Console.WriteLine($"[BEND-DETECT] Applying gyro bias correction: X={LastCalibration.AppliedBiasX:F3}°/s, Y={LastCalibration.AppliedBiasY:F3}°/s, Z={LastCalibration.AppliedBiasZ:F3}°/s");
                        
                        // Subtract bias from gyro data
                        for (int i = 0; i < sampleCount; i++)
                        {
                            // The same constant offset is removed from every sample on each axis.
                            // It is one scalar per axis, not a drift that changes over time.
                            gyroX[i] -= (float)LastCalibration.AppliedBiasX;
                            gyroY[i] -= (float)LastCalibration.AppliedBiasY;
                            gyroZ[i] -= (float)LastCalibration.AppliedBiasZ;
                        }
                    }
                }

                _logger.LogInformation("Loaded {Count} filtered gyroscope samples with timestamps", sampleCount);
                Console.WriteLine($"[BEND-DETECT] Loaded {sampleCount:N0} filtered gyroscope samples with timestamps");

                var firstTimestamp = new DateTime(timestamps[0]);
                var lastTimestamp = new DateTime(timestamps[sampleCount - 1]);
                Console.WriteLine($"[BEND-DETECT] Actual data range: {firstTimestamp:HH:mm:ss.fff} to {lastTimestamp:HH:mm:ss.fff}");

                // Calculate angular velocity magnitude
                // Filtered data is already 1:1 with original, representing actual angular velocity in deg/s
                Console.WriteLine("[BEND-DETECT] Calculating angular velocity magnitude...");
                // The magnitude is built after bias removal. A residual offset of, say, 0.3°/s on
                // one axis would otherwise add to every sample and could hold a region above the
                // exit threshold.
                var angularVelocityMagnitude = new double[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    double gx = gyroX[i];
                    double gy = gyroY[i];
                    double gz = gyroZ[i];
                    angularVelocityMagnitude[i] = Math.Sqrt(gx * gx + gy * gy + gz * gz);
                }

                progress?.Report(45);
                
                var maxMagnitude = angularVelocityMagnitude.Max();
                var avgMagnitude = angularVelocityMagnitude.Average();
                Console.WriteLine($"[BEND-DETECT] Config: AngularVelocityThreshold={config.AngularVelocityThreshold}°/s, MinDuration={config.MinimumDurationSeconds}s, MinAngle={config.MinimumBendAngle}°");
                Console.WriteLine($"[BEND-DETECT] Data stats: MaxMagnitude={maxMagnitude:F2}°/s, AvgMagnitude={avgMagnitude:F2}°/s");

                // Find bend regions using hysteresis (prevents double-detection of same bend)
                Console.WriteLine($"[BEND-DETECT] Finding bend regions (threshold: {config.AngularVelocityThreshold} deg/s)...");
                var bendRegions = FindBendRegions(angularVelocityMagnitude, timestamps, config);
                Console.WriteLine($"[BEND-DETECT] Found {bendRegions.Count} bend regions (hysteresis eliminates need for merge step)");

                progress?.Report(65);

                // Use detected regions directly (no merge needed with hysteresis)
                var mergedRegions = bendRegions;

                // Calculate bend properties for each region
                Console.WriteLine("[BEND-DETECT] Calculating bend angles and properties...");
                int bendNumber = 1;
                foreach (var region in mergedRegions)
                {
                    var bend = CalculateBendProperties(
                        region, gyroX, gyroY, gyroZ,
                        angularVelocityMagnitude, timestamps,
                        config, bendNumber);

                    // Bends under the minimum angle are discarded here, before numbering. The
                    // bendNumber passed in is therefore provisional until line 219.
                    if (bend != null && bend.AngleDegrees >= config.MinimumBendAngle)
                    {
                        // Filter out X-axis rotations (pig spinning around its own axis)
                        // These have high angular velocity but represent rotation not pipeline bends
                        if (config.IgnoreXAxisRotation && bend.PrimaryAxis == BendAxis.X)
                        {
                            Console.WriteLine($"[BEND-DETECT] Skipping X-axis rotation at {bend.StartTime:HH:mm:ss.fff} ({bend.AngleDegrees:F1}°) - pig spinning, not a bend");
                            // Don't increment bendNumber for filtered bends
                            continue;
                        }

                        // Numbers are consecutive only across the bends that are kept, so dropped
                        // and skipped regions leave no gaps.
                        bend.BendNumber = bendNumber++;
                        
                        // Calculate pressure statistics if available
                        CalculatePressureStatistics(bend, pressureResult);
                        
                        // Calculate temperature statistics if available
                        CalculateTemperatureStatistics(bend, temperatureResult);
                        
                        // Calculate orientation at bend location and classify bend type
                        await CalculateOrientationAndClassifyBend(storage, bend);
                        
                        bends.Add(bend);
                        var pressureInfo = bend.AveragePressure.HasValue 
                            ? $", Pressure: {bend.AveragePressure:F0} psi (min: {bend.MinPressure:F0}, max: {bend.MaxPressure:F0})" 
                            : "";
                        Console.WriteLine($"[BEND-DETECT] Bend #{bend.BendNumber}: {bend.AngleClass} ({bend.AngleDegrees:F1}°) at {bend.StartTime:HH:mm:ss.fff}{pressureInfo}");
                    }
                }

                progress?.Report(85);

                // Classify bend angles
                ClassifyBendAngles(bends);

                progress?.Report(100);

                _logger.LogInformation("Bend detection complete. Found {Count} bends", bends.Count);
                Console.WriteLine($"[BEND-DETECT] Detection complete. Found {bends.Count} bends");
                
                // Print summary
                var grouped = bends.GroupBy(b => b.AngleClass).OrderBy(g => g.Key);
                foreach (var group in grouped)
                {
                    Console.WriteLine($"[BEND-DETECT]   {group.Key}: {group.Count()} bends");
                }

                return bends;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bend detection: {Message}", ex.Message);
                Console.WriteLine($"[BEND-DETECT] ERROR: {ex.Message}");
                // Any later failure returns whatever bends were collected up to that point.
                return bends;
            }
        }

        /// <summary>
        /// Find continuous regions where angular velocity exceeds threshold using HYSTERESIS.
        /// 
        /// Hysteresis prevents pig oscillation from creating multiple false bend detections.
        /// Uses two thresholds:
        /// - Entry threshold: Must exceed to START a bend detection
        /// - Exit threshold (entry reduced by the hysteresis percentage): Must drop below to END a bend detection
        /// 
        /// This means once a bend is detected, oscillation between the exit and entry
        /// thresholds won't trigger a new bend or split the existing one - it takes an actual
        /// significant angular velocity drop (below the exit threshold) to end the bend.
        /// </summary>
        private List<(int Start, int End)> FindBendRegions(
            double[] angularVelocity,
            long[] timestamps,
            BendDetectionConfig config)
        {
            var regions = new List<(int Start, int End)>();
            // Seconds are converted to DateTime ticks. For example, 0.5 s is 5,000,000 ticks.
            var minDurationTicks = (long)(config.MinimumDurationSeconds * TimeSpan.TicksPerSecond);

            // Hysteresis thresholds
            var entryThreshold = config.AngularVelocityThreshold;  // User threshold for entry
            // Example: a threshold of 10°/s with HysteresisPercent 0.2 gives an exit of 8°/s. A
            // region opens above 10 and closes only when a sample falls below 8.
            var exitThreshold = config.AngularVelocityThreshold * (1.0 - config.HysteresisPercent);
            
            Console.WriteLine($"[BEND-DETECT] Using hysteresis: entry={entryThreshold:F2}°/s, exit={exitThreshold:F2}°/s ({config.HysteresisPercent*100:F0}% hysteresis)");

            int? regionStart = null;

            for (int i = 0; i < angularVelocity.Length; i++)
            {
                if (regionStart == null)
                {
                    // Not in a bend - check if we exceed entry threshold
                    if (angularVelocity[i] > entryThreshold)
                    {
                        regionStart = i;
                    }
                }
                else
                {
                    // In a bend - check if we drop below exit threshold
                    if (angularVelocity[i] < exitThreshold)
                    {
                        // Check if region meets minimum duration
                        var duration = timestamps[i - 1] - timestamps[regionStart.Value];
                        // Regions shorter than the minimum duration are dropped without any trace,
                        // and the search simply restarts.
                        if (duration >= minDurationTicks)
                        {
                            regions.Add((regionStart.Value, i - 1));
                        }

                        regionStart = null;
                    }
                    // else: We're in a bend and still above exit threshold - keep going
                    // This is the hysteresis behavior: oscillation between exit and entry
                    // thresholds won't end the bend or start a new one
                }
            }

            // Handle case where data ends during a bend
            if (regionStart != null)
            {
                // A region still open when the data runs out is closed at the last sample, under
                // the same duration rule.
                var duration = timestamps[angularVelocity.Length - 1] - timestamps[regionStart.Value];
                if (duration >= minDurationTicks)
                {
                    regions.Add((regionStart.Value, angularVelocity.Length - 1));
                }
            }

            return regions;
        }

        /// <summary>
        /// Calculate properties for a bend region
        /// </summary>
        private Bend? CalculateBendProperties(
            (int Start, int End) region,
            float[] gyroX, float[] gyroY, float[] gyroZ,
            double[] angularVelocityMagnitude,
            long[] timestamps,
            BendDetectionConfig config,
            int bendNumber)
        {
            var startIdx = region.Start;
            var endIdx = region.End;
            var sampleCount = endIdx - startIdx + 1;

            // A region needs at least two samples to make one integration step.
            if (sampleCount < 2)
                return null;

            var startTime = new DateTime(timestamps[startIdx]);
            var endTime = new DateTime(timestamps[endIdx]);

            // Calculate angle by integrating angular velocity over time
            double angleX = 0, angleY = 0, angleZ = 0;
            double totalMagnitude = 0;
            double peakVelocity = 0;
            double sumVelocity = 0;

            // The loop stops one sample short of endIdx because each step reads i + 1. The
            // magnitude term, peak and sum use only the left sample, so the sample at endIdx never
            // counts toward them.
            for (int i = startIdx; i < endIdx; i++)
            {
                // dt comes from the real timestamps, so uneven sample spacing is handled. Ticks
                // are 100 ns, so 2,000,000 ticks gives dt = 0.2 s.
                double dt = (timestamps[i + 1] - timestamps[i]) / (double)TimeSpan.TicksPerSecond;
                
                // Trapezoidal integration
                double avgX = (gyroX[i] + gyroX[i + 1]) / 2.0;
                double avgY = (gyroY[i] + gyroY[i + 1]) / 2.0;
                double avgZ = (gyroZ[i] + gyroZ[i + 1]) / 2.0;

                angleX += avgX * dt;
                angleY += avgY * dt;
                angleZ += avgZ * dt;

                // Track magnitude and peak
                double magnitude = angularVelocityMagnitude[i];
                totalMagnitude += magnitude * dt;
                if (magnitude > peakVelocity)
                    peakVelocity = magnitude;
                sumVelocity += magnitude;
            }

            // Calculate magnitude of angles
            var totalAngle = totalMagnitude; // Total rotation angle
            
            // Determine primary axis and direction
            var absX = Math.Abs(angleX);
            var absY = Math.Abs(angleY);
            var absZ = Math.Abs(angleZ);

            BendAxis primaryAxis;
            BendDirection direction;

            // On ties the order of checks favours X, then Y, then Z.
            if (absX >= absY && absX >= absZ)
            {
                primaryAxis = BendAxis.X;
                // A positive integrated angle on the chosen axis maps to Left and a negative one
                // to Right. The same rule applies to all three axes.
                direction = angleX > 0 ? BendDirection.Left : BendDirection.Right;
            }
            else if (absY >= absX && absY >= absZ)
            {
                primaryAxis = BendAxis.Y;
                direction = angleY > 0 ? BendDirection.Left : BendDirection.Right;
            }
            else
            {
                primaryAxis = BendAxis.Z;
                direction = angleZ > 0 ? BendDirection.Left : BendDirection.Right;
            }

            // Calculate average angular velocity
            double avgVelocity = sumVelocity / sampleCount;

            // Calculate bend radius if pigging speed is provided
            double? radiusMeters = null;
            double? radiusDiameters = null;

            // The radius is produced only when a speed is configured and the average rate is
            // positive. The diameter form also needs a positive pipe diameter.
            if (config.EstimatedPigSpeedMps.HasValue && avgVelocity > 0)
            {
                // Radius = speed / angular_velocity (converted to appropriate units)
                // Angular velocity in deg/s, convert to rad/s
                double angularVelocityRad = avgVelocity * Math.PI / 180.0;
                radiusMeters = config.EstimatedPigSpeedMps.Value / angularVelocityRad;

                if (config.PipelineDiameterMeters.HasValue && config.PipelineDiameterMeters.Value > 0)
                {
                    radiusDiameters = radiusMeters / config.PipelineDiameterMeters.Value;
                }
            }

            var bend = new Bend
            {
                BendNumber = bendNumber,
                StartTime = startTime,
                EndTime = endTime,
                AngleDegrees = Math.Abs(totalAngle),
                PeakAngularVelocity = peakVelocity,
                AverageAngularVelocity = avgVelocity,
                Direction = direction,
                PrimaryAxis = primaryAxis,
                RadiusMeters = radiusMeters,
                RadiusDiameters = radiusDiameters,
                Confidence = 1.0
            };

            return bend;
        }

        /// <summary>
        /// Calculate pressure statistics for a bend region
        /// </summary>
        private void CalculatePressureStatistics(Bend bend, ZoomResult? pressureResult)
        {
            // The time range is inclusive at both ends. Bends with no pressure samples inside it
            // keep null pressure fields.
            if (pressureResult == null || pressureResult.Data.Count == 0)
                return;

            try
            {
                var timestamps = pressureResult.Data.Timestamps;
                var pressures = pressureResult.Data.MinValues; // Pressure is point data

                // Find pressure readings within bend time range
                var startTicks = bend.StartTime.Ticks;
                var endTicks = bend.EndTime.Ticks;
                
                double sumPressure = 0;
                // These sentinels are written out only when count > 0.
                double minPressure = double.MaxValue;
                double maxPressure = double.MinValue;
                int count = 0;

                for (int i = 0; i < timestamps.Length; i++)
                {
                    if (timestamps[i] >= startTicks && timestamps[i] <= endTicks)
                    {
                        var p = pressures[i];
                        sumPressure += p;
                        count++;
                        
                        if (p < minPressure) minPressure = p;
                        if (p > maxPressure) maxPressure = p;
                    }
                }

                if (count > 0)
                {
                    bend.AveragePressure = sumPressure / count;
                    bend.MinPressure = minPressure;
                    bend.MaxPressure = maxPressure;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BEND-DETECT] Warning: Failed to calculate pressure stats for bend #{bend.BendNumber}: {ex.Message}");
            }
        }

        /// <summary>
        /// Calculate temperature statistics for a bend region
        /// </summary>
        private void CalculateTemperatureStatistics(Bend bend, ZoomResult? temperatureResult)
        {
            // Temperature follows the same inclusive window and null rule as pressure.
            if (temperatureResult == null || temperatureResult.Data.Count == 0)
                return;

            try
            {
                var timestamps = temperatureResult.Data.Timestamps;
                var temperatures = temperatureResult.Data.MinValues; // Temperature is point data

                // Find temperature readings within bend time range
                var startTicks = bend.StartTime.Ticks;
                var endTicks = bend.EndTime.Ticks;
                
                double sumTemp = 0;
                int count = 0;

                for (int i = 0; i < timestamps.Length; i++)
                {
                    if (timestamps[i] >= startTicks && timestamps[i] <= endTicks)
                    {
                        sumTemp += temperatures[i];
                        count++;
                    }
                }

                if (count > 0)
                {
                    bend.AverageTemperature = sumTemp / count;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BEND-DETECT] Warning: Failed to calculate temperature for bend #{bend.BendNumber}: {ex.Message}");
            }
        }

        /// <summary>
        /// Calculate orientation (tilt and clock position) at bend location and classify bend as Horizontal or Vertical
        /// Uses accelerometer data to determine pig orientation
        /// </summary>
        private async Task CalculateOrientationAndClassifyBend(BinaryDataStorage storage, Bend bend)
        {
            // The ratio is the tilt change divided by the bend angle. Example: a 30° bend with a
            // 15° change in tilt gives 0.5, which is classed as vertical.
            const double tiltChangeThresholdForVertical = 0.5;

            try
            {
                // Use tilt angle at the start and end of the bend to determine bend plane
                // Vertical bend: Large tilt change relative to the bend angle
                // Horizontal bend: Small tilt change relative to the bend angle
                
                // Calculate tilt angle at bend start and end
                var tiltAtStart = await CalculateTiltAtTime(storage, bend.StartTime);
                var tiltAtEnd = await CalculateTiltAtTime(storage, bend.EndTime);
                
                // Also calculate at middle for display purposes
                var middleTime = bend.StartTime.AddSeconds(bend.Duration.TotalSeconds / 2.0);
                var (tiltAngle, clockPosition) = await CalculateOrientationAtTime(storage, middleTime);
                bend.TiltAngle = tiltAngle;
                bend.ClockPosition = clockPosition;

                // Both tilts must be known and the angle must be non-zero to avoid dividing by
                // zero. Otherwise PrimaryAxis keeps its gyro-derived value.
                if (tiltAtStart.HasValue && tiltAtEnd.HasValue && bend.AngleDegrees > 0)
                {
                    // Calculate tilt change during bend
                    double tiltChange = Math.Abs(tiltAtEnd.Value - tiltAtStart.Value);
                    
                    // Calculate ratio: tilt change per degree of bend
                    var tiltChangeRatio = tiltChange / bend.AngleDegrees;
                    
                    if (tiltChangeRatio >= tiltChangeThresholdForVertical)
                    {
                        // Large tilt change = bend is in the VERTICAL plane
                        // Pig tilts up or down as it goes through the bend (hill up/down)
                        // This is what we call a VERTICAL (elevation) bend
                        bend.PrimaryAxis = BendAxis.Y;
                        Console.WriteLine($"[BEND-DETECT] Bend #{bend.BendNumber}: Tilt ratio {tiltChangeRatio:F2} ({tiltChange:F1}°/{bend.AngleDegrees:F1}°) >= {tiltChangeThresholdForVertical} = VERTICAL");
                    }
                    else
                    {
                        // Small tilt change = bend is in the HORIZONTAL plane
                        // Pig stays level as it goes through the bend (left or right)
                        // This is what we call a HORIZONTAL (azimuth) bend
                        bend.PrimaryAxis = BendAxis.Z;
                        Console.WriteLine($"[BEND-DETECT] Bend #{bend.BendNumber}: Tilt ratio {tiltChangeRatio:F2} ({tiltChange:F1}°/{bend.AngleDegrees:F1}°) < {tiltChangeThresholdForVertical} = HORIZONTAL");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BEND-DETECT] Warning: Failed to calculate orientation for bend #{bend.BendNumber}: {ex.Message}");
                // Keep original classification if orientation calculation fails
            }
        }

        /// <summary>
        /// Calculate tilt angle (elevation) at a specific time
        /// </summary>
        private async Task<double?> CalculateTiltAtTime(BinaryDataStorage storage, DateTime time)
        {
            try
            {
                // A ±0.25 s window is used, with at most 50 points requested per axis.
                var windowStart = time.AddSeconds(-0.25);
                var windowEnd = time.AddSeconds(0.25);

                var accelXResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerX, windowStart, windowEnd, 50);
                var accelYResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerY, windowStart, windowEnd, 50);
                var accelZResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerZ, windowStart, windowEnd, 50);

                if (accelXResult.Data.Count == 0 || accelYResult.Data.Count == 0 || accelZResult.Data.Count == 0)
                    return null;

                // Each bucket is reduced to the midpoint of its min and max, and the buckets are
                // then averaged.
                var accelX = accelXResult.Data.MinValues.Zip(accelXResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();
                var accelY = accelYResult.Data.MinValues.Zip(accelYResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();
                var accelZ = accelZResult.Data.MinValues.Zip(accelZResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();

                // Calculate tilt (elevation from horizontal plane)
                var magnitudeYZ = Math.Sqrt(accelY * accelY + accelZ * accelZ);
                
                // Calculate pitch (angle of the X axis against the YZ plane)
                var pitch = Math.Atan2(accelX, magnitudeYZ);
                
                // Convert to degrees
                return pitch * 180.0 / Math.PI;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calculate orientation (tilt and clock position) at a specific time
        /// </summary>
        private async Task<(double? TiltAngle, double? ClockPosition)> CalculateOrientationAtTime(BinaryDataStorage storage, DateTime time)
        {
            try
            {
                // Get accelerometer data at this specific time
                var windowStart = time.AddSeconds(-0.25); // 250ms either side of the given time
                var windowEnd = time.AddSeconds(0.25);

                var accelXResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerX, windowStart, windowEnd, 50);
                var accelYResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerY, windowStart, windowEnd, 50);
                var accelZResult = await storage.CalculateZoomDataAsync(
                    SensorType.AccelerometerZ, windowStart, windowEnd, 50);

                if (accelXResult.Data.Count == 0 || accelYResult.Data.Count == 0 || accelZResult.Data.Count == 0)
                    return (null, null);

                // Average the samples to get representative acceleration
                var accelX = accelXResult.Data.MinValues.Zip(accelXResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();
                var accelY = accelYResult.Data.MinValues.Zip(accelYResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();
                var accelZ = accelZResult.Data.MinValues.Zip(accelZResult.Data.MaxValues, (min, max) => (min + max) / 2.0f).Average();

                // Calculate tilt angle
                var magnitudeYZ = Math.Sqrt(accelY * accelY + accelZ * accelZ);
                var tiltAngle = Math.Atan2(accelX, magnitudeYZ) * 180.0 / Math.PI;

                // Calculate clock position
                var clockPosition = -Math.Atan2(accelY, accelZ) * 180.0 / Math.PI;

                return (tiltAngle, clockPosition);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Classify bend angles based on degrees
        /// </summary>
        private void ClassifyBendAngles(List<Bend> bends)
        {
            foreach (var bend in bends)
            {
                bend.AngleClass = ClassifyAngle(bend.AngleDegrees);
            }
        }

        /// <summary>
        /// Classify angle into standard degree categories
        /// </summary>
        private static BendAngleClass ClassifyAngle(double angleDegrees)
        {
            // Round to nearest 15 degrees for classification
            var roundedAngle = (int)Math.Round(angleDegrees / 15.0) * 15;

            return roundedAngle switch
            {
                <= 0 => BendAngleClass.Unknown,
                <= 15 => BendAngleClass.Degree15,
                <= 30 => BendAngleClass.Degree30,
                <= 45 => BendAngleClass.Degree45,
                <= 60 => BendAngleClass.Degree60,
                <= 75 => BendAngleClass.Degree75,
                <= 90 => BendAngleClass.Degree90,
                _ => BendAngleClass.Greater90
            };
        }

        /// <summary>
        /// Calculate gyro bias from stationary periods at start and/or end of recording.
        /// Used when the pig is at the launcher (start) or receiver (end) with no movement.
        /// </summary>
        private async Task<GyroBiasCalibration> CalculateGyroBiasCalibration(
            float[] gyroX, float[] gyroY, float[] gyroZ,
            long[] timestamps,
            BendDetectionConfig config)
        {
            var calibration = new GyroBiasCalibration();

            // Convert minimum stationary duration to ticks
            var minStationaryTicks = (long)(config.CalibrationMinStationarySeconds * TimeSpan.TicksPerSecond);
            
            // Threshold for considering data "stationary" - use half the detection threshold
            var stationaryThreshold = config.AngularVelocityThreshold / 2.0;

            Console.WriteLine($"[BEND-DETECT] Calibration: Looking for stationary periods (>{config.CalibrationMinStationarySeconds}s, velocity <{stationaryThreshold:F2}°/s)");

            // Find stationary period at start (launcher)
            var startStationary = FindStationaryPeriodFromStart(
                gyroX, gyroY, gyroZ, timestamps, 
                stationaryThreshold, minStationaryTicks);
            
            if (startStationary != null)
            {
                var (startIdx, endIdx) = startStationary.Value;
                var (biasX, biasY, biasZ) = CalculateMeanBias(gyroX, gyroY, gyroZ, startIdx, endIdx);
                
                calibration.StartBiasX = biasX;
                calibration.StartBiasY = biasY;
                calibration.StartBiasZ = biasZ;
                calibration.StartCalibrationPeriodStart = new DateTime(timestamps[startIdx]);
                calibration.StartCalibrationPeriodEnd = new DateTime(timestamps[endIdx]);
                
                var durationSeconds = (timestamps[endIdx] - timestamps[startIdx]) / (double)TimeSpan.TicksPerSecond;
                Console.WriteLine($"[BEND-DETECT] Start calibration period found: {calibration.StartCalibrationPeriodStart:HH:mm:ss} to {calibration.StartCalibrationPeriodEnd:HH:mm:ss} ({durationSeconds:F1}s)");
                Console.WriteLine($"[BEND-DETECT]   Start bias: X={biasX:F4}°/s, Y={biasY:F4}°/s, Z={biasZ:F4}°/s");
            }
            else
            {
                Console.WriteLine("[BEND-DETECT] No suitable start calibration period found");
            }

            // Find stationary period at end (receiver)
            var endStationary = FindStationaryPeriodFromEnd(
                gyroX, gyroY, gyroZ, timestamps, 
                stationaryThreshold, minStationaryTicks);
            
            if (endStationary != null)
            {
                var (startIdx, endIdx) = endStationary.Value;
                var (biasX, biasY, biasZ) = CalculateMeanBias(gyroX, gyroY, gyroZ, startIdx, endIdx);
                
                calibration.EndBiasX = biasX;
                calibration.EndBiasY = biasY;
                calibration.EndBiasZ = biasZ;
                calibration.EndCalibrationPeriodStart = new DateTime(timestamps[startIdx]);
                calibration.EndCalibrationPeriodEnd = new DateTime(timestamps[endIdx]);
                
                var durationSeconds = (timestamps[endIdx] - timestamps[startIdx]) / (double)TimeSpan.TicksPerSecond;
                Console.WriteLine($"[BEND-DETECT] End calibration period found: {calibration.EndCalibrationPeriodStart:HH:mm:ss} to {calibration.EndCalibrationPeriodEnd:HH:mm:ss} ({durationSeconds:F1}s)");
                Console.WriteLine($"[BEND-DETECT]   End bias: X={biasX:F4}°/s, Y={biasY:F4}°/s, Z={biasZ:F4}°/s");
            }
            else
            {
                Console.WriteLine("[BEND-DETECT] No suitable end calibration period found");
            }

            // Determine which bias to apply (averaged, start only, or end only)
            if (calibration.StartBiasX.HasValue && calibration.EndBiasX.HasValue)
            {
                // Both available - use averaged value
                calibration.AppliedBiasX = (calibration.StartBiasX.Value + calibration.EndBiasX.Value) / 2.0;
                calibration.AppliedBiasY = (calibration.StartBiasY!.Value + calibration.EndBiasY!.Value) / 2.0;
                calibration.AppliedBiasZ = (calibration.StartBiasZ!.Value + calibration.EndBiasZ!.Value) / 2.0;
                calibration.WasApplied = true;
                calibration.StatusMessage = "Calibrated from launcher and receiver";
                Console.WriteLine("[BEND-DETECT] Using averaged bias from start and end");
            }
            else if (calibration.StartBiasX.HasValue)
            {
                // Only start available
                calibration.AppliedBiasX = calibration.StartBiasX.Value;
                calibration.AppliedBiasY = calibration.StartBiasY!.Value;
                calibration.AppliedBiasZ = calibration.StartBiasZ!.Value;
                calibration.WasApplied = true;
                calibration.StatusMessage = "Calibrated from launcher only";
                Console.WriteLine("[BEND-DETECT] Using bias from start calibration only");
            }
            else if (calibration.EndBiasX.HasValue)
            {
                // Only end available
                calibration.AppliedBiasX = calibration.EndBiasX.Value;
                calibration.AppliedBiasY = calibration.EndBiasY!.Value;
                calibration.AppliedBiasZ = calibration.EndBiasZ!.Value;
                calibration.WasApplied = true;
                calibration.StatusMessage = "Calibrated from receiver only";
                Console.WriteLine("[BEND-DETECT] Using bias from end calibration only");
            }
            else
            {
                calibration.WasApplied = false;
                calibration.StatusMessage = "No stationary periods found for calibration";
                Console.WriteLine("[BEND-DETECT] WARNING: No calibration applied - no suitable stationary periods found");
            }

            // The method does no asynchronous work, so the result is already complete.
            return await Task.FromResult(calibration);
        }

        /// <summary>
        /// Find a stationary period starting from the beginning of data.
        /// Returns the indices of the stationary portion, or null if not found.
        /// </summary>
        private (int StartIdx, int EndIdx)? FindStationaryPeriodFromStart(
            float[] gyroX, float[] gyroY, float[] gyroZ,
            long[] timestamps,
            double threshold, long minDurationTicks)
        {
            // The state starts as stationary, so sample 0 opens a still period. The search returns
            // the first still run that is long enough, even if some motion comes before it.
            int inStationaryStart = 0;
            int lastStationaryIdx = 0;
            bool inStationaryPeriod = true;

            for (int i = 0; i < gyroX.Length; i++)
            {
                var velocity = Math.Sqrt(gyroX[i] * gyroX[i] + gyroY[i] * gyroY[i] + gyroZ[i] * gyroZ[i]);
                
                if (velocity < threshold)
                {
                    if (!inStationaryPeriod)
                    {
                        // Starting potential stationary period
                        inStationaryPeriod = true;
                        inStationaryStart = i;
                    }
                    lastStationaryIdx = i;
                }
                else
                {
                    // A moving sample 0 has no still run before it to measure.
                    if (inStationaryPeriod && i > 0)
                    {
                        // End of stationary period
                        var duration = timestamps[lastStationaryIdx] - timestamps[inStationaryStart];
                        if (duration >= minDurationTicks)
                        {
                            return (inStationaryStart, lastStationaryIdx);
                        }
                    }
                    inStationaryPeriod = false;
                }
            }

            // Check if we ended in a stationary period
            if (inStationaryPeriod && lastStationaryIdx > inStationaryStart)
            {
                var duration = timestamps[lastStationaryIdx] - timestamps[inStationaryStart];
                if (duration >= minDurationTicks)
                {
                    return (inStationaryStart, lastStationaryIdx);
                }
            }

            return null;
        }

        /// <summary>
        /// Find a stationary period ending at the end of data.
        /// Returns the indices of the stationary portion, or null if not found.
        /// </summary>
        private (int StartIdx, int EndIdx)? FindStationaryPeriodFromEnd(
            float[] gyroX, float[] gyroY, float[] gyroZ,
            long[] timestamps,
            double threshold, long minDurationTicks)
        {
            // This mirrors the start search, walking backwards. inStationaryEnd holds the lower
            // index and lastStationaryIdx the higher one.
            int inStationaryEnd = gyroX.Length - 1;
            int lastStationaryIdx = gyroX.Length - 1;
            bool inStationaryPeriod = true;

            for (int i = gyroX.Length - 1; i >= 0; i--)
            {
                var velocity = Math.Sqrt(gyroX[i] * gyroX[i] + gyroY[i] * gyroY[i] + gyroZ[i] * gyroZ[i]);
                
                if (velocity < threshold)
                {
                    if (!inStationaryPeriod)
                    {
                        // Starting potential stationary period (working backwards)
                        inStationaryPeriod = true;
                        lastStationaryIdx = i;
                    }
                    inStationaryEnd = i;
                }
                else
                {
                    if (inStationaryPeriod && i < gyroX.Length - 1)
                    {
                        // End of stationary period
                        var duration = timestamps[lastStationaryIdx] - timestamps[inStationaryEnd];
                        if (duration >= minDurationTicks)
                        {
                            // The tuple is returned in ascending index order, the same as the
                            // start search.
                            return (inStationaryEnd, lastStationaryIdx);
                        }
                    }
                    inStationaryPeriod = false;
                }
            }

            // Check if we ended in a stationary period
            if (inStationaryPeriod && lastStationaryIdx > inStationaryEnd)
            {
                var duration = timestamps[lastStationaryIdx] - timestamps[inStationaryEnd];
                if (duration >= minDurationTicks)
                {
                    return (inStationaryEnd, lastStationaryIdx);
                }
            }

            return null;
        }

        /// <summary>
        /// Calculate mean bias (DC offset) for a stationary period.
        /// </summary>
        private (double BiasX, double BiasY, double BiasZ) CalculateMeanBias(
            float[] gyroX, float[] gyroY, float[] gyroZ,
            int startIdx, int endIdx)
        {
            double sumX = 0, sumY = 0, sumZ = 0;
            // The callers pass endIdx >= startIdx, so count is at least 1.
            int count = endIdx - startIdx + 1;

            for (int i = startIdx; i <= endIdx; i++)
            {
                sumX += gyroX[i];
                sumY += gyroY[i];
                sumZ += gyroZ[i];
            }

            return (sumX / count, sumY / count, sumZ / count);
        }
    }
}
