using System;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Represents a detected weld with timing and quality information
    /// </summary>
    public class DetectedWeld
    {
        /// <summary>
        /// Each new instance gets its own GUID string, so two welds built separately never share an
        /// Id even when every other field matches.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public int WeldNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public long SampleIndex { get; set; }

        public double PeakMagnitude { get; set; }
        /// <summary>
        /// Defaults to full confidence until a detector sets a lower value.
        /// </summary>
        public double Confidence { get; set; } = 1.0;

        // Timing information
        public double? TimeSincePreviousWeld { get; set; }
        public double? DistanceFromPreviousWeldFeet { get; set; }
        public double? SpeedMph { get; set; }
        public double? RelativeSpeed { get; set; }

        // Sensor data at this weld
        public double? Pressure { get; set; }
        public double? Temperature { get; set; }

        // Segment assignment (after user marks stoppages)
        public int SegmentIndex { get; set; }

        // Filter status
        public bool IsFiltered { get; set; }
        public string? Notes { get; set; }

        public override string ToString()
        {
            // Example output: "Weld #12: 14:03:07.250 (Peak: 1.234g)". The time is shown without
            // its date.
            return $"Weld #{WeldNumber}: {Timestamp:HH:mm:ss.fff} (Peak: {PeakMagnitude:F3}g)";
        }
    }
}
