/*
 * Defines how report plots are drawn for a time window, a single detected event or the speed
 * profile. Each call returns images keyed by plot name at the requested pixel size.
 */
namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Renders the report's plots as JPEG images, keyed by the plot's name ("accel", "pressure", ...).
/// </summary>
public interface IPlotRenderer
{
    Task<Dictionary<string, byte[]>> RenderOverviewPlotsAsync(DateTime startTime, DateTime endTime, int width, int height, CancellationToken cancellationToken);

    /// <summary>
    /// This is the only method with a single image result, null when there is nothing to draw, and
    /// the only one whose cancellation token is optional.
    /// </summary>
    Task<byte[]?> RenderPressurePlotAsync(DateTime startTime, DateTime endTime, int width, int height, CancellationToken cancellationToken = default);

    Task<Dictionary<string, byte[]>> RenderStoppagePlotsAsync(Stoppage stoppage, int width, int height,
        bool includeAccelerometer, bool includePressure, bool includeGyroscope, bool includeTemperature, CancellationToken cancellationToken);

    Task<Dictionary<string, byte[]>> RenderBendPlotsAsync(Bend bend, int width, int height,
        bool includeAccelerometer, bool includePressure, bool includeGyroscope, bool includeTemperature, CancellationToken cancellationToken);

    Task<Dictionary<string, byte[]>> RenderFeaturePlotsAsync(NotableFeature feature, int width, int height, CancellationToken cancellationToken);

    Task<Dictionary<string, byte[]>> RenderVibrationEventPlotsAsync(VibrationEvent vibrationEvent, int width, int height, CancellationToken cancellationToken);

    /// <summary>
    /// The stoppage list comes alongside the speed profile so that stoppages can be shown within
    /// the same window.
    /// </summary>
    Task<Dictionary<string, byte[]>> RenderSpeedProfilePlotsAsync(WeldBasedSpeedProfile speedProfile, DateTime startTime, DateTime endTime,
        int width, int height, List<Stoppage> stoppages, CancellationToken cancellationToken);
}
