/*
 * Pins PriceCalculator's arithmetic with worked amounts. It also pins the run id's rules: which
 * spellings of a run folder give the same id, and which inputs change it.
 */
using PigViewAnalytics.Core.Services;

namespace PigViewAnalytics.Tests;

/// <summary>Price estimate and run id.</summary>
public class PricingTests
{
    [Fact]
    public void PriceAppliesMinimumHoursThenMinimumChargeThenTheDiscount()
    {
        // 1.5 h is billed as 2 h at 10 an hour, giving 20. The minimum charge raises that to 35,
        // and the third argument takes 10% off, leaving 31.50.
        var short_ = PriceCalculator.Calculate(1.5m, 10m, 10m);
        Assert.Equal((2m, 20m, 35m, 31.50m), (short_.BillableHours, short_.BasePrice, short_.PriceBeforeDiscount, short_.FinalPrice));
        Assert.True(short_.MinimumApplied && short_.MinimumHoursApplied);
        Assert.Equal("$31.50", short_.FormattedPrice);

        // 6 h at 12.5 an hour is 75, above both minimums, with no discount.
        var long_ = PriceCalculator.Calculate(6m, 12.5m);
        Assert.Equal(75m, long_.FinalPrice);
        Assert.False(long_.MinimumApplied || long_.MinimumHoursApplied || long_.IsFree);

        var free = PriceCalculator.Calculate(6m, 12.5m, 100m);
        Assert.True(free.IsFree);
        Assert.Equal("FREE", free.FormattedPrice);

        // The upgrade charges the gap between the two rates over 3 h: 75 minus 30 is 45, and 20%
        // off gives 36.
        var upgrade = PriceCalculator.CalculateUpgrade(3m, 10m, 25m, 20m);
        Assert.Equal((30m, 75m, 45m, 36m), (upgrade.UpgradeFromPrice, upgrade.UpgradeToPrice, upgrade.PriceBeforeDiscount, upgrade.FinalPrice));
        Assert.True(upgrade.IsUpgrade);
        // Moving to the cheaper rate costs nothing rather than giving a negative price.
        var downgrade = PriceCalculator.CalculateUpgrade(3m, 25m, 10m);
        Assert.Equal(0m, downgrade.FinalPrice);
        Assert.True(downgrade.IsFree);
    }

    [Fact]
    public void RunIdIsTheSameForOneRunWhateverThePathSpelling()
    {
        var start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var id = RunIdGenerator.Generate(@"C:\Runs\Line4\", start, start.AddHours(1));

        Assert.True(RunIdGenerator.IsValidRunId(id));
        // Case, slash direction and a trailing separator leave the id unchanged. A different end
        // time, or the overload with a string second argument, gives another id.
        Assert.Equal(id, RunIdGenerator.Generate("c:/runs/line4", start, start.AddHours(1)));
        Assert.NotEqual(id, RunIdGenerator.Generate("c:/runs/line4", start, start.AddHours(2)));
        Assert.NotEqual(id, RunIdGenerator.Generate("c:/runs/line4", "Line4", start));
        Assert.Equal(id[..16], RunIdGenerator.GenerateShort("C:/Runs/Line4", start, start.AddHours(1)));
        Assert.Equal($"{id[..8]}...{id[^8..]}", RunIdGenerator.FormatForDisplay(id));
        // The id fails validation in upper case and with its last character cut off.
        Assert.False(RunIdGenerator.IsValidRunId(id.ToUpperInvariant()));
        Assert.False(RunIdGenerator.IsValidRunId(id[..63]));
    }
}
