/*
 * Derives speed from weld timing and turns the smoothed speeds into a cumulative distance track.
 * The smoothed list, together with HasRealUnits and JointLengthFeet, drives a lazily built list of
 * distance segments that every distance query reads. That list is cached on first access and is
 * not rebuilt when those inputs change, so callers must call InvalidateIntegratedDistance after
 * editing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Speed profile derived from weld spacing rather than accelerometer.
/// </summary>
public class WeldBasedSpeedProfile
{
    // Raw speed estimates per interval
    public List<SpeedEstimate> SpeedSegments { get; set; } = new();

    // Smoothed speed estimates (used for distance integration)
    public List<SpeedEstimate> SmoothedSpeedSegments { get; set; } = new();

    // Overall speed range
    public double? MaxSpeedMph { get; set; }
    public double? MinSpeedMph { get; set; }
    public double? AverageSpeedMph { get; set; }

    public double MaxWeldsPerSecond { get; set; }

    // Interval timing stats
    public double? MinIntervalSeconds { get; set; }
    public double? MaxIntervalSeconds { get; set; }
    public double? AverageIntervalSeconds { get; set; }

    // Stoppage detection parameters
    public double StoppageDetectionMultiplier { get; set; } = 3.0;

    // Whether we have real units (feet, mph) or only ratios
    public bool HasRealUnits { get; set; }
    /// <summary>
    /// Required together with HasRealUnits for distance integration; when it is null, the
    /// integrated segment list is empty.
    /// </summary>
    public double? JointLengthFeet { get; set; }

    /// <summary>
    /// Get the raw speed at a specific time.
    /// </summary>
    public SpeedEstimate? GetSpeedAtTime(DateTime timestamp)
    {
        // Returns the first segment whose inclusive time range contains the timestamp, so at a
        // shared boundary the earlier segment wins; returns null when no segment covers the time.
        return SpeedSegments.FirstOrDefault(s =>
            timestamp >= s.StartTime && timestamp <= s.EndTime);
    }

    /// <summary>
    /// Get the smoothed speed at a specific time (used for integration).
    /// </summary>
    public SpeedEstimate? GetSmoothedSpeedAtTime(DateTime timestamp)
    {
        return SmoothedSpeedSegments.FirstOrDefault(s =>
            timestamp >= s.StartTime && timestamp <= s.EndTime);
    }

    #region Integrated Distance

    private List<IntegratedDistanceSegment>? _integratedSegments;

    /// <summary>
    /// Integrated distance segments derived by integrating smoothed speed over time.
    /// Computed lazily and cached until invalidated.
    /// </summary>
    public List<IntegratedDistanceSegment> IntegratedDistanceSegments
    {
        get
        {
            // The build happens on first read. An empty result is cached too, so the build is not
            // retried until the cache is invalidated.
            if (_integratedSegments == null)
                _integratedSegments = BuildIntegratedDistanceSegments();
            return _integratedSegments;
        }
    }

    /// <summary>
    /// Total integrated distance in feet. Only valid when HasRealUnits is true.
    /// </summary>
    public double? TotalIntegratedDistanceFeet
    {
        get
        {
            // Returns null without real units or segments, so callers can tell an unknown distance
            // apart from a real zero.
            if (!HasRealUnits || IntegratedDistanceSegments.Count == 0)
                return null;
            return IntegratedDistanceSegments.LastOrDefault()?.CumulativeDistanceFeet ?? 0;
        }
    }

    /// <summary>
    /// Total integrated distance in miles. Only valid when HasRealUnits is true.
    /// </summary>
    public double? TotalIntegratedDistanceMiles
        => TotalIntegratedDistanceFeet / 5280.0;

    /// <summary>
    /// Get integrated distance at a specific timestamp.
    /// Interpolates within the current segment if timestamp falls between segment boundaries.
    /// </summary>
    public double? GetDistanceAtTime(DateTime timestamp)
    {
        if (!HasRealUnits || IntegratedDistanceSegments.Count == 0)
            return null;

        var segment = IntegratedDistanceSegments.FirstOrDefault(s =>
            timestamp >= s.StartTime && timestamp <= s.EndTime);

        if (segment == null)
        {
            // Times before the first segment clamp to 0 and times after the last segment clamp to
            // the total, but a time falling in a gap between segments returns null.
            if (timestamp < IntegratedDistanceSegments.First().StartTime)
                return 0.0;
            if (timestamp > IntegratedDistanceSegments.Last().EndTime)
                return TotalIntegratedDistanceFeet;
            return null;
        }

        var segmentDuration = segment.Duration.TotalSeconds;
        // Interpolates linearly inside the segment, and a zero-length segment yields its start
        // distance. Example: a previous cumulative of 400 ft and a segment of 80 ft over 20 s,
        // queried 5 s in, gives 400 + 80 × 0.25 = 420 ft.
        var fraction = segmentDuration > 0
            ? (timestamp - segment.StartTime).TotalSeconds / segmentDuration
            : 0.0;
        var previousCumulative = segment.CumulativeDistanceFeet - segment.SegmentDistanceFeet;
        return previousCumulative + segment.SegmentDistanceFeet * fraction;
    }

    /// <summary>
    /// Get integrated distance at a specific weld number.
    /// Uses the segment that covers that weld.
    /// </summary>
    public double? GetDistanceAtWeld(int weldNumber)
    {
        if (!HasRealUnits || IntegratedDistanceSegments.Count == 0)
            return null;

        // Takes the first segment whose end weld is at or past the requested weld and returns its
        // end cumulative distance, with no interpolation. Welds beyond the last segment get the
        // total.
        var segment = IntegratedDistanceSegments.FirstOrDefault(s =>
            s.EndWeldNumber >= weldNumber);

        if (segment == null)
            return TotalIntegratedDistanceFeet;

        return segment.CumulativeDistanceFeet;
    }

    /// <summary>
    /// Invalidate the cached integrated distance segments.
    /// Call when speed segments are modified post-detection.
    /// </summary>
    public void InvalidateIntegratedDistance()
    {
        // Only clears the cache; the next read of the segments or any distance query rebuilds them
        // from current settings.
        _integratedSegments = null;
    }

    private List<IntegratedDistanceSegment> BuildIntegratedDistanceSegments()
    {
        var segments = new List<IntegratedDistanceSegment>();

        // Returns an empty list when units are unknown, the joint length is missing or there are
        // no smoothed segments; every distance query then returns null.
        if (!HasRealUnits || !JointLengthFeet.HasValue || SmoothedSpeedSegments.Count == 0)
            return segments;

        var jointLength = JointLengthFeet.Value;
        double cumulativeDistance = 0;

        for (int i = 0; i < SmoothedSpeedSegments.Count; i++)
        {
            var current = SmoothedSpeedSegments[i];
            // The first segment has no predecessor, so its own speed stands in as the previous
            // speed.
            var previous = i > 0 ? SmoothedSpeedSegments[i - 1] : null;

            var durationSeconds = current.Duration.TotalSeconds;
            // A missing speed counts as 0 mph. Converting to ft/s multiplies by 5280/3600, so 30
            // mph becomes 44 ft/s.
            var speedMph = current.SpeedMph ?? 0;
            var speedFtPerSec = speedMph * 5280.0 / 3600.0;

            var previousSpeedMph = previous?.SpeedMph ?? speedMph;
            var previousSpeedFtPerSec = previousSpeedMph * 5280.0 / 3600.0;

            // Time that one joint would take at the previous speed; 40 ft at 44 ft/s takes about
            // 0.91 s. The 10 s fallback applies only when the previous speed is zero.
            var expectedTimeAtPrevSpeed = previousSpeedFtPerSec > 0
                ? jointLength / previousSpeedFtPerSec : 10.0;

            // Detect stoppage: interval > multiplier × expected AND longer than 10 seconds
            var isStoppage = durationSeconds > StoppageDetectionMultiplier * expectedTimeAtPrevSpeed
                             && durationSeconds > 10.0
                             && previousSpeedFtPerSec > 0;

            // A stoppage needs the interval to exceed StoppageDetectionMultiplier times the
            // expected joint time, to last over 10 s, and to follow a positive speed. With 0.91 s
            // expected and a multiplier of 3, a 30 s interval qualifies.
            if (isStoppage)
            {
                // Each ramp is capped at the expected joint time and at a third of the interval,
                // so the stop keeps at least a third. Example: a 30 s interval with 0.91 s
                // expected gives 0.91 s of deceleration, 0.91 s of acceleration and 28.18 s
                // stopped.
                var decelDuration = Math.Min(expectedTimeAtPrevSpeed, durationSeconds / 3.0);
                var accelDuration = Math.Min(expectedTimeAtPrevSpeed, durationSeconds / 3.0);
                var stoppageDuration = durationSeconds - decelDuration - accelDuration;
                // The ramps are linear to and from zero, so each covers half the speed times the
                // ramp time; 44 ft/s over 0.91 s is about 20 ft. The interval then adds only the
                // two ramp distances.
                var decelDistance = (previousSpeedFtPerSec / 2.0) * decelDuration;
                var accelDistance = (speedFtPerSec / 2.0) * accelDuration;

                // Deceleration segment
                var decelSeg = new IntegratedDistanceSegment
                {
                    StartTime = current.StartTime,
                    EndTime = current.StartTime.AddSeconds(decelDuration),
                    StartWeldNumber = current.StartWeldNumber,
                    EndWeldNumber = current.StartWeldNumber,
                    SegmentType = SpeedSegmentType.Deceleration,
                    StartSpeedMph = previousSpeedMph,
                    EndSpeedMph = 0,
                    AverageSpeedMph = previousSpeedMph / 2.0,
                    SegmentDistanceFeet = decelDistance,
                    CumulativeDistanceFeet = cumulativeDistance + decelDistance
                };
                segments.Add(decelSeg);
                cumulativeDistance = decelSeg.CumulativeDistanceFeet;

                // Stopped segment
                var stoppageEnd = decelSeg.EndTime.AddSeconds(stoppageDuration);
                if (stoppageDuration > 0)
                {
                    var stopSeg = new IntegratedDistanceSegment
                    {
                        StartTime = decelSeg.EndTime,
                        EndTime = stoppageEnd,
                        StartWeldNumber = current.StartWeldNumber,
                        EndWeldNumber = current.StartWeldNumber,
                        SegmentType = SpeedSegmentType.Stopped,
                        StartSpeedMph = 0,
                        EndSpeedMph = 0,
                        AverageSpeedMph = 0,
                        SegmentDistanceFeet = 0,
                        CumulativeDistanceFeet = cumulativeDistance
                    };
                    segments.Add(stopSeg);
                }

                // Acceleration segment
                var accelEnd = stoppageDuration > 0 ? stoppageEnd : decelSeg.EndTime;
                // The acceleration piece runs to the interval's real end, so the pieces together
                // cover the original time range and the weld range closes at EndWeldNumber.
                var accelSeg = new IntegratedDistanceSegment
                {
                    StartTime = accelEnd,
                    EndTime = current.EndTime,
                    StartWeldNumber = current.StartWeldNumber,
                    EndWeldNumber = current.EndWeldNumber,
                    SegmentType = SpeedSegmentType.Acceleration,
                    StartSpeedMph = 0,
                    EndSpeedMph = speedMph,
                    AverageSpeedMph = speedMph / 2.0,
                    SegmentDistanceFeet = accelDistance,
                    CumulativeDistanceFeet = cumulativeDistance + accelDistance
                };
                segments.Add(accelSeg);
                cumulativeDistance = accelSeg.CumulativeDistanceFeet;
            }
            else
            {
                // Intervals that are not stoppages use constant speed times duration; 44 ft/s for
                // 20 s adds 880 ft.
                var totalDistance = speedFtPerSec * durationSeconds;
                var integratedSeg = new IntegratedDistanceSegment
                {
                    StartTime = current.StartTime,
                    EndTime = current.EndTime,
                    StartWeldNumber = current.StartWeldNumber,
                    EndWeldNumber = current.EndWeldNumber,
                    SegmentType = SpeedSegmentType.Normal,
                    StartSpeedMph = speedMph,
                    EndSpeedMph = speedMph,
                    AverageSpeedMph = speedMph,
                    SegmentDistanceFeet = totalDistance,
                    CumulativeDistanceFeet = cumulativeDistance + totalDistance
                };
                segments.Add(integratedSeg);
                cumulativeDistance = integratedSeg.CumulativeDistanceFeet;
            }
        }

        // Writes the segment count, the number of stopped pieces and the total distance to the
        // console on each rebuild.
        Console.WriteLine($"[SPEED-PROFILE] Built {segments.Count} integrated distance segments " +
                          $"(stoppages: {segments.Count(s => s.SegmentType == SpeedSegmentType.Stopped)}, " +
                          $"total distance: {cumulativeDistance:F0} ft / {cumulativeDistance / 5280.0:F2} mi)");

        return segments;
    }

    #endregion
}
