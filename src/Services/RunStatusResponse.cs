using System;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Response containing the payment status of an analysis run.
    /// </summary>
    public class RunStatusResponse
    {
        /// <summary>
        /// Unique identifier of the analysis run.
        /// </summary>
        public string RunId { get; set; } = "";

        /// <summary>
        /// Whether the analysis run has been paid for.
        /// </summary>
        public bool IsPaid { get; set; }

        /// <summary>
        /// ID of the pricing tier used for this run.
        /// </summary>
        public int? TierId { get; set; }

        /// <summary>
        /// Name of the pricing tier.
        /// </summary>
        public string? TierName { get; set; }

        /// <summary>
        /// Date and time when the analysis run was paid.
        /// </summary>
        public DateTime? PaidAt { get; set; }

        /// <summary>
        /// Amount paid for the analysis run.
        /// </summary>
        public decimal? AmountPaid { get; set; }
    }
}
