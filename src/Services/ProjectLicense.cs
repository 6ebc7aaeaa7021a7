using System;
using System.Collections.Generic;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Project licensing and purchase information.
    /// </summary>
    public class ProjectLicense
    {
        /// <summary>
        /// Unique project identifier.
        /// </summary>
        public string ProjectId { get; set; } = "";

        /// <summary>
        /// Whether this project has been paid for.
        /// </summary>
        public bool IsPaid { get; set; }

        /// <summary>
        /// Display name of the purchased tier.
        /// </summary>
        public string? Tier { get; set; }

        /// <summary>
        /// ID of the purchased tier.
        /// </summary>
        public int? TierId { get; set; }

        /// <summary>
        /// Date and time when the purchase was made.
        /// </summary>
        public DateTime? PurchaseDate { get; set; }

        /// <summary>
        /// Amount paid for this project.
        /// </summary>
        public decimal? AmountPaid { get; set; }

        /// <summary>
        /// History of previous analysis runs on this project.
        /// </summary>
        public List<AnalysisRunInfo> PreviousRuns { get; set; } = [];

        /// <summary>
        /// Whether this project has any previous analysis runs.
        /// </summary>
        public bool HasPreviousAnalysis => PreviousRuns.Count > 0;

        /// <summary>
        /// Most recent analysis run.
        /// </summary>
        public AnalysisRunInfo? MostRecentRun
        {
            // The last list entry is taken as the most recent, so runs must be appended in date
            // order.
            get
            {
                if (PreviousRuns.Count == 0) return null;
                return PreviousRuns[^1];
            }
        }
    }

    /// <summary>
    /// Information about a previous analysis run.
    /// </summary>
    public class AnalysisRunInfo
    {
        /// <summary>
        /// Date and time of the run.
        /// </summary>
        public DateTime RunDate { get; set; }

        /// <summary>
        /// Spike detection threshold used in the run.
        /// </summary>
        public double SpikeThreshold { get; set; }

        /// <summary>
        /// Minimum duration in seconds used in the run.
        /// </summary>
        public double MinDurationSeconds { get; set; }

        /// <summary>
        /// Number of stoppages found.
        /// </summary>
        public int StoppagesFound { get; set; }

        /// <summary>
        /// Analysis tier used in the run.
        /// </summary>
        public string Tier { get; set; } = "Standard";
    }
}
