namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Kind of a vibration event: a shock, a high shock or a zone of elevated vibration.
/// </summary>
public enum VibrationEventType
{
    Normal,
    ShockEvent,
    HighShock,
    ElevatedVibration
}
