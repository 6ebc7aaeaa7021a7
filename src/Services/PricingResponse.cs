using System.Collections.Generic;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Response containing pricing configuration.
    /// </summary>
    public class PricingResponse
    {
        /// <summary>
        /// Available pricing tiers.
        /// </summary>
        public List<PricingTierInfo> Tiers { get; set; } = [];

        /// <summary>
        /// Minimum data hours that can be billed.
        /// </summary>
        public decimal MinimumBillableHours { get; set; } = 2.0m;

        /// <summary>
        /// Minimum charge for any billing.
        /// </summary>
        public decimal MinimumCharge { get; set; } = 35.0m;

        /// <summary>
        /// Currency code (e.g., "USD").
        /// </summary>
        public string Currency { get; set; } = "USD";
    }

    /// <summary>
    /// Information about a pricing tier.
    /// </summary>
    public class PricingTierInfo
    {
        /// <summary>
        /// Unique identifier for the tier.
        /// </summary>
        public int TierId { get; set; }

        /// <summary>
        /// Display name of the tier.
        /// </summary>
        public string TierName { get; set; } = "";

        /// <summary>
        /// Description of the tier.
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// Price per hour of data.
        /// </summary>
        public decimal PricePerHour { get; set; }

        /// <summary>
        /// List of features included in this tier.
        /// </summary>
        public List<string> Features { get; set; } = [];

        /// <summary>
        /// Display color (hex format).
        /// </summary>
        public string DisplayColor { get; set; } = "#4CAF50";
    }
}
