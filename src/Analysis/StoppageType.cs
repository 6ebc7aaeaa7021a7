namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Classification of a stoppage within the run.
/// </summary>
public enum StoppageType
{
    Unknown,
    Launcher,
    Stoppage,
    Receiver,
    PostReceive
}
