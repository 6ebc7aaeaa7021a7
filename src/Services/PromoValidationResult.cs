namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Result of promo code validation.
    /// </summary>
    public class PromoValidationResult
    {
        /// <summary>
        /// Whether the promo code is valid.
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        /// User-friendly message about the promo code.
        /// </summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// Discount percentage (0-100). For 100%, IsFreeRun is true.
        /// </summary>
        public decimal DiscountPercent { get; set; }

        /// <summary>
        /// Whether this promo code provides a completely free analysis run.
        /// </summary>
        public bool IsFreeRun { get; set; }

        /// <summary>
        /// Number of uses remaining on the promo code (null = unlimited).
        /// </summary>
        public int? RemainingUses { get; set; }
    }
}
