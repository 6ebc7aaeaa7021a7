/*
 * Holds the speed figures for one stretch of a run between two weld numbers and times, with
 * optional average pressure and temperature for that stretch.
 */
using System;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Represents an estimated speed for a segment of the inspection run
    /// </summary>
    public class SpeedEstimate
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public TimeSpan Duration => EndTime - StartTime;

        public int StartWeldNumber { get; set; }
        public int EndWeldNumber { get; set; }

        public double? SpeedMph { get; set; }
        public double? SpeedFps { get; set; }
        public double RelativeSpeed { get; set; }
        public double WeldsPerSecond { get; set; }

        /// <summary>
        /// Duration and IntervalSeconds are derived and skipped by System.Text.Json.
        /// IntervalSeconds is the time per weld, e.g. 0.5 welds/s gives 2 s, and it is 0 when the
        /// rate is zero or negative.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double IntervalSeconds => WeldsPerSecond > 0 ? 1.0 / WeldsPerSecond : 0;

        // Sensor data averages
        public double? AveragePressure { get; set; }
        public double? AverageTemperature { get; set; }
    }
}
