/*
 * Records the state of one auto-tune iteration: its scores, detection counts, regional fractions,
 * the weld and bend parameter values tried, and flags marking the best iterations. The two static
 * helpers turn detection figures into the text labels stored in DetectionBias and BendBias.
 */
using System.Text.Json.Serialization;

namespace PigViewAnalytics.Core.Analysis;

public class AutoTuneIterationSnapshot
{
    public int Iteration { get; set; }
    public double Score { get; set; }
    public double WeldScore { get; set; }
    public double BendScore { get; set; }
    public int WeldCount { get; set; }
    public int BendCount { get; set; }
    public double RegionalUnderDetection { get; set; }
    public double RegionalOverDetection { get; set; }
    public int MidRunStoppageCount { get; set; }
    public double WeldMinPeakThreshold { get; set; }
    public double WeldThresholdMultiplier { get; set; }
    public double WeldHighPassHz { get; set; }
    public double WeldMinInterval { get; set; }
    public double AngularVelocityThreshold { get; set; }
    public double MinBendDuration { get; set; }
    public bool IsBestIteration { get; set; }
    public bool IsBestWeldIteration { get; set; }
    public bool IsBestBendIteration { get; set; }

    /// <summary>
    /// Each fraction counts only when it is strictly above 0.05. For example, under = 0.06 and over
    /// = 0.03 gives "Under-detecting", while both at exactly 0.05 gives "Balanced".
    /// </summary>
    public static string ClassifyBias(double underFraction, double overFraction)
    {
        var under = underFraction > 0.05;
        var over = overFraction > 0.05;
        if (under && over) return "Mixed";
        if (under) return "Under-detecting";
        if (over) return "Over-detecting";
        return "Balanced";
    }
    public string DetectionBias { get; set; } = "Balanced";
    public string BendBias { get; set; } = "N/A";

    /// <summary>
    /// The duration is floored at 0.1 h so that very short data cannot divide by near zero. For
    /// example, 3 bends in 3 minutes uses 0.1 h, giving 30 per hour and "Over-detecting". 30 bends
    /// over 4 h gives 7.5 per hour, which is "Likely over".
    /// </summary>
    public static string ClassifyBendBias(ReportData report, bool bendAnalysisEnabled)
    {
        if (!bendAnalysisEnabled) return "N/A";
        if (report.BendCount == 0) return "Under-detecting";
        
        // Normalize by total data duration to get bends per hour
        var totalHours = Math.Max(0.1, report.DataDuration.TotalHours);
        var bendsPerHour = report.BendCount / totalHours;
        
        // High absolute bend count OR high frequency indicates over-detection
        if (report.BendCount > 200 || bendsPerHour > 20.0) 
            return "Over-detecting";
            
        if (bendsPerHour > 10.0)
            return "Over-detecting";
        if (bendsPerHour > 5.0)
            return "Likely over";
            
        return "Balanced";
    }
}
