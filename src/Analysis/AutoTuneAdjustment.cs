/*
 * Holds one tuning change as text: the parameter name, its old and new values, and the reason
 * given.
 */
namespace PigViewAnalytics.Core.Analysis;

public class AutoTuneAdjustment
{
    public string ParameterName { get; set; } = "";
    public string OldValue { get; set; } = "";
    public string NewValue { get; set; } = "";
    public string Reason { get; set; } = "";
}
