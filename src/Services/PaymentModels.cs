namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Request to create a payment intent.
    /// </summary>
    public class CreatePaymentRequest
    {
        /// <summary>
        /// The analysis run ID to create payment for.
        /// </summary>
        public string RunId { get; set; } = "";

        /// <summary>
        /// ID of the pricing tier.
        /// </summary>
        public int TierId { get; set; }

        /// <summary>
        /// Amount of data in hours.
        /// </summary>
        public decimal DataHours { get; set; }

        /// <summary>
        /// Optional promo code.
        /// </summary>
        public string? PromoCode { get; set; }

        /// <summary>
        /// Optional customer email for receipts.
        /// </summary>
        public string? CustomerEmail { get; set; }
    }

    /// <summary>
    /// Response from creating a payment intent.
    /// </summary>
    public class PaymentIntentResponse
    {
        /// <summary>
        /// Stripe checkout session URL.
        /// </summary>
        public string CheckoutUrl { get; set; } = "";

        /// <summary>
        /// Stripe session ID.
        /// </summary>
        public string SessionId { get; set; } = "";

        /// <summary>
        /// Stripe PaymentIntent ID.
        /// </summary>
        public string PaymentIntentId { get; set; } = "";

        /// <summary>
        /// Client secret for Stripe Elements (optional).
        /// </summary>
        public string ClientSecret { get; set; } = "";

        /// <summary>
        /// Final amount to charge after discounts.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Original amount before discounts.
        /// </summary>
        public decimal OriginalAmount { get; set; }

        /// <summary>
        /// Total discount applied.
        /// </summary>
        public decimal DiscountApplied { get; set; }

        /// <summary>
        /// Currency code.
        /// </summary>
        public string Currency { get; set; } = "usd";
    }
}
