/*
 * Computes a license price from usage hours: the hours are raised to a minimum billable amount,
 * multiplied by an hourly rate, raised to a minimum charge, then cut by a percentage discount. The
 * upgrade variant charges only the difference between two hourly rates over the same billable
 * hours, floored at zero, and applies no minimum charge. Both return a PriceCalculation that keeps
 * each intermediate figure along with flags and display strings.
 */
using System;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Centralized price calculation
    /// </summary>
    public static class PriceCalculator
    {
        /// <summary>
        /// Calculate license price based on usage data
        /// </summary>
        public static PriceCalculation Calculate(
            decimal dataHours,
            decimal pricePerHour,
            decimal discountPercent = 0m,
            decimal minimumBillableHours = 2.0m,
            decimal minimumCharge = 35.00m)
        {
            // Apply minimum billable hours
            var billableHours = Math.Max(dataHours, minimumBillableHours);
            
            // Base price calculation
            var basePrice = billableHours * pricePerHour;
            
            // Apply minimum charge
            var priceBeforeDiscount = Math.Max(basePrice, minimumCharge);
            
            // Apply discount
            var discountAmount = priceBeforeDiscount * (discountPercent / 100m);
            // Example: 1.5 hours at 10 per hour with 20% off gives 2 billable hours, base 20,
            // raised to 35, discount 7, final 28.
            var finalPrice = priceBeforeDiscount - discountAmount;
            
            // MinimumApplied is true exactly when the minimum charge raised the price, and
            // MinimumHoursApplied when the hours were raised; a discount of 100 or more marks the
            // result free.
            return new PriceCalculation
            {
                DataHours = dataHours,
                BillableHours = billableHours,
                PricePerHour = pricePerHour,
                BasePrice = basePrice,
                PriceBeforeDiscount = priceBeforeDiscount,
                DiscountPercent = discountPercent,
                DiscountAmount = discountAmount,
                FinalPrice = finalPrice,
                IsFree = finalPrice <= 0 || discountPercent >= 100,
                MinimumApplied = basePrice < minimumCharge,
                MinimumHoursApplied = dataHours < minimumBillableHours
            };
        }

        /// <summary>
        /// Calculate upgrade price (only difference in price)
        /// </summary>
        public static PriceCalculation CalculateUpgrade(
            decimal dataHours,
            decimal currentTierPricePerHour,
            decimal newTierPricePerHour,
            decimal discountPercent = 0m,
            decimal minimumBillableHours = 2.0m)
        {
            // The minimum billable hours still apply here, but no minimum charge does.
            var billableHours = Math.Max(dataHours, minimumBillableHours);
            
            // What old tier would have cost
            var oldPrice = billableHours * currentTierPricePerHour;
            
            // What new tier costs
            var newPrice = billableHours * newTierPricePerHour;
            
            // The upgrade price is the difference, minimum $0
            var upgradePrice = Math.Max(0, newPrice - oldPrice);
            
            // Apply discount
            var discountAmount = upgradePrice * (discountPercent / 100m);
            // Example: 3 hours moving from 10 to 15 per hour gives 30 and 45, an upgrade of 15,
            // and 13.50 after 10% off; a lower new rate gives 0 and a free result.
            var finalPrice = upgradePrice - discountAmount;
            
            // PricePerHour holds the rate difference here, and MinimumApplied and
            // MinimumHoursApplied keep their default of false.
            return new PriceCalculation
            {
                DataHours = dataHours,
                BillableHours = billableHours,
                PricePerHour = newTierPricePerHour - currentTierPricePerHour,
                BasePrice = upgradePrice,
                PriceBeforeDiscount = upgradePrice,
                DiscountPercent = discountPercent,
                DiscountAmount = discountAmount,
                FinalPrice = finalPrice,
                IsFree = finalPrice <= 0 || discountPercent >= 100,
                IsUpgrade = true,
                UpgradeFromPrice = oldPrice,
                UpgradeToPrice = newPrice
            };
        }
    }

    /// <summary>
    /// Holds the figures of one calculation so callers can show how the final price was reached.
    /// </summary>
    public class PriceCalculation
    {
        public decimal DataHours { get; set; }
        public decimal BillableHours { get; set; }
        public decimal PricePerHour { get; set; }
        public decimal BasePrice { get; set; }        // Before minimum/discount
        public decimal PriceBeforeDiscount { get; set; }  // After minimum, before discount
        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalPrice { get; set; }       // What client pays
        public bool IsFree { get; set; }
        public bool MinimumApplied { get; set; }
        public bool MinimumHoursApplied { get; set; }
        public bool IsUpgrade { get; set; }
        public decimal UpgradeFromPrice { get; set; }
        public decimal UpgradeToPrice { get; set; }

        /// <summary>
        /// Free results show a word instead of an amount; other prices are shown with two decimal
        /// places.
        /// </summary>
        public string FormattedPrice => IsFree ? "FREE" : $"${FinalPrice:F2}";
        /// <summary>
        /// Empty when there is no discount; otherwise, for example, 20% off 35 reads "-$7.00 (20%
        /// off)".
        /// </summary>
        public string FormattedDiscount => DiscountPercent > 0 ? $"-${DiscountAmount:F2} ({DiscountPercent:F0}% off)" : "";
    }
}
