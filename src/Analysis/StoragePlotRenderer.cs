/*
 * Renders the report's plots from a project's binary storage as JPEG images. Event methods widen
 * the event span by a fixed margin on each side and pass a set of channel groups to
 * RenderSetAsync. RenderSetAsync renders each wanted group through RenderChannelsAsync, which
 * pulls zoom data per channel and hands the finished plot to Finish. The speed profile is drawn
 * separately, as step lines over shaded stoppages.
 */
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Storage;
using ScottPlot;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Draws the report's plots from a project's binary channels with ScottPlot, as JPEG images.
/// Each event plot shows the channel over the event's own span with a margin on both sides.
/// </summary>
public class StoragePlotRenderer : IPlotRenderer
{
    /// <summary>
    /// Each table pairs a stored channel with its legend name; a group's table becomes one plot.
    /// </summary>
    private static readonly (SensorType, string)[] Accelerometer =
        { (SensorType.AccelerometerX, "X"), (SensorType.AccelerometerY, "Y"), (SensorType.AccelerometerZ, "Z") };
    private static readonly (SensorType, string)[] Gyroscope =
        { (SensorType.GyroscopeX, "X"), (SensorType.GyroscopeY, "Y"), (SensorType.GyroscopeZ, "Z") };
    private static readonly (SensorType, string)[] Pressure = { (SensorType.Pressure, "Pressure") };
    private static readonly (SensorType, string)[] Temperature = { (SensorType.Temperature, "Temperature") };

    private readonly BinaryDataStorage _storage;

    public StoragePlotRenderer(BinaryDataStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// The overview keys its temperature plot "temperature", while every event plot uses "temp".
    /// </summary>
    public async Task<Dictionary<string, byte[]>> RenderOverviewPlotsAsync(DateTime startTime, DateTime endTime, int width, int height, CancellationToken cancellationToken)
    {
        return await RenderSetAsync("Run overview", startTime, endTime, width, height, true, true, true, true, "temperature", cancellationToken);
    }

    public async Task<byte[]?> RenderPressurePlotAsync(DateTime startTime, DateTime endTime, int width, int height, CancellationToken cancellationToken = default)
    {
        // The pressure plot ignores its cancellation token. It returns null when the window holds
        // no pressure data.
        return await RenderChannelsAsync("Pressure", $"Pressure ({_storage.GetPressureUnit()})", startTime, endTime, width, height, Pressure);
    }

    public async Task<Dictionary<string, byte[]>> RenderStoppagePlotsAsync(Stoppage stoppage, int width, int height,
        bool includeAccelerometer, bool includePressure, bool includeGyroscope, bool includeTemperature, CancellationToken cancellationToken)
    {
        // Margins differ by event: 30 s around stoppages and features, 10 s around bends and 5 s
        // around vibration events.
        var margin = TimeSpan.FromSeconds(30);
        return await RenderSetAsync($"Stoppage #{stoppage.StoppageNumber}", stoppage.StartTime - margin, stoppage.EndTime + margin,
            width, height, includeAccelerometer, includePressure, includeGyroscope, includeTemperature, "temp", cancellationToken);
    }

    public async Task<Dictionary<string, byte[]>> RenderBendPlotsAsync(Bend bend, int width, int height,
        bool includeAccelerometer, bool includePressure, bool includeGyroscope, bool includeTemperature, CancellationToken cancellationToken)
    {
        var margin = TimeSpan.FromSeconds(10);
        return await RenderSetAsync($"Bend #{bend.BendNumber}", bend.StartTime - margin, bend.EndTime + margin,
            width, height, includeAccelerometer, includePressure, includeGyroscope, includeTemperature, "temp", cancellationToken);
    }

    public async Task<Dictionary<string, byte[]>> RenderFeaturePlotsAsync(NotableFeature feature, int width, int height, CancellationToken cancellationToken)
    {
        var margin = TimeSpan.FromSeconds(30);
        // A feature has a single timestamp, so its window is 60 s wide and only accelerometer and
        // pressure plots are requested.
        return await RenderSetAsync($"Feature #{feature.FeatureNumber}", feature.Timestamp - margin, feature.Timestamp + margin,
            width, height, true, true, false, false, "temp", cancellationToken);
    }

    public async Task<Dictionary<string, byte[]>> RenderVibrationEventPlotsAsync(VibrationEvent vibrationEvent, int width, int height, CancellationToken cancellationToken)
    {
        var margin = TimeSpan.FromSeconds(5);
        // Vibration events get accelerometer and gyroscope plots only.
        return await RenderSetAsync($"Vibration event #{vibrationEvent.EventNumber}", vibrationEvent.StartTime - margin, vibrationEvent.EndTime + margin,
            width, height, true, false, true, false, "temp", cancellationToken);
    }

    public Task<Dictionary<string, byte[]>> RenderSpeedProfilePlotsAsync(WeldBasedSpeedProfile speedProfile, DateTime startTime, DateTime endTime,
        int width, int height, List<Stoppage> stoppages, CancellationToken cancellationToken)
    {
        var plots = new Dictionary<string, byte[]>();
        // With no speed segments, the result is an empty dictionary with no "speed" key.
        if (speedProfile.SpeedSegments.Count == 0)
            return Task.FromResult(plots);

        var plot = new Plot();
        // Only stoppages that overlap the window are shaded, so a stoppage partly outside the
        // window still appears.
        foreach (var stoppage in stoppages.Where(s => s.EndTime >= startTime && s.StartTime <= endTime))
            plot.Add.HorizontalSpan(stoppage.StartTime.ToOADate(), stoppage.EndTime.ToOADate(), Colors.Orange.WithAlpha(0.3));
        AddStaircase(plot, speedProfile.SpeedSegments, speedProfile.HasRealUnits, "Weld interval speed");
        AddStaircase(plot, speedProfile.SmoothedSpeedSegments, speedProfile.HasRealUnits, "Smoothed");
        plot.ShowLegend();
        plots["speed"] = Finish(plot, "Speed profile (stoppages shaded)", speedProfile.HasRealUnits ? "Speed (mph)" : "Relative speed",
            startTime, endTime, width, height);
        return Task.FromResult(plots);
    }

    private static void AddStaircase(Plot plot, List<SpeedEstimate> segments, bool realUnits, string name)
    {
        if (segments.Count == 0)
            return;
        // Each segment adds its start and end points at the same speed, which draws flat steps
        // joined by vertical jumps. For example, 10:00–10:05 at 3 mph and 10:05–10:10 at 4 mph
        // give the points (10:00, 3), (10:05, 3), (10:05, 4) and (10:10, 4).
        var xs = segments.SelectMany(s => new[] { s.StartTime.ToOADate(), s.EndTime.ToOADate() }).ToArray();
        // Without real units, relative speed is drawn instead; a segment that lacks a mph value is
        // drawn at 0.
        var ys = segments.SelectMany(s => Enumerable.Repeat(realUnits ? s.SpeedMph ?? 0 : s.RelativeSpeed, 2)).ToArray();
        plot.Add.ScatterLine(xs, ys).LegendText = name;
    }

    private async Task<Dictionary<string, byte[]>> RenderSetAsync(string title, DateTime startTime, DateTime endTime, int width, int height,
        bool accelerometer, bool pressure, bool gyroscope, bool temperature, string temperatureKey, CancellationToken cancellationToken)
    {
        var plots = new Dictionary<string, byte[]>();
        // Each entry holds the include flag, the dictionary key, the title word, the axis label
        // and the channel table.
        var wanted = new List<(bool, string, string, string, (SensorType, string)[])>
        {
            (accelerometer, "accel", "accelerometer", "Acceleration (g)", Accelerometer),
            (pressure, "pressure", "pressure", $"Pressure ({_storage.GetPressureUnit()})", Pressure),
            (gyroscope, "gyro", "gyroscope", "Angular rate (°/s)", Gyroscope),
            (temperature, temperatureKey, "temperature", $"Temperature ({_storage.GetTemperatureUnit()})", Temperature)
        };
        foreach (var (_, key, name, yLabel, channels) in wanted.Where(w => w.Item1))
        {
            // Cancellation is checked before each group, so a group that has already started
            // finishes first.
            cancellationToken.ThrowIfCancellationRequested();
            var image = await RenderChannelsAsync($"{title} - {name}", yLabel, startTime, endTime, width, height, channels);
            // A group with no data in the window is left out, so callers must not expect every
            // requested key.
            if (image != null)
                plots[key] = image;
        }
        return plots;
    }

    /// <summary>
    /// One line per channel; a decimated channel is drawn as its min/max envelope. Null when no
    /// channel has data in the window.
    /// </summary>
    private async Task<byte[]?> RenderChannelsAsync(string title, string yLabel, DateTime startTime, DateTime endTime, int width, int height,
        (SensorType Sensor, string Name)[] channels)
    {
        var plot = new Plot();
        var drawn = 0;
        foreach (var (sensor, name) in channels)
        {
            // The requested point count follows the image width, with at least 100 points.
            var data = (await _storage.CalculateZoomDataAsync(sensor, startTime, endTime, Math.Max(100, width))).Data;
            if (data.Count == 0)
                continue;
            // Timestamps are ticks converted to OLE Automation dates. A decimated bucket repeats
            // its timestamp with its minimum and then its maximum, so the line sweeps vertically
            // through the envelope. Undecimated data uses MaxValues as the sample value.
            var xs = data.Timestamps.SelectMany(t => data.IsDecimated ? new[] { t, t } : new[] { t })
                .Select(t => new DateTime(t).ToOADate()).ToArray();
            var ys = Enumerable.Range(0, data.Count)
                .SelectMany(i => data.IsDecimated ? new double[] { data.MinValues[i], data.MaxValues[i] } : new double[] { data.MaxValues[i] }).ToArray();
            plot.Add.ScatterLine(xs, ys).LegendText = name;
            drawn++;
        }
        if (drawn == 0)
            return null;
        // A legend appears only when several channels were drawn.
        if (drawn > 1)
            plot.ShowLegend();
        return Finish(plot, title, yLabel, startTime, endTime, width, height);
    }

    private static byte[] Finish(Plot plot, string title, string yLabel, DateTime startTime, DateTime endTime, int width, int height)
    {
        plot.Axes.DateTimeTicksBottom();
        // The x range is fixed to the requested window even when the data covers less of it, so
        // plots of the same window line up.
        plot.Axes.SetLimitsX(startTime.ToOADate(), endTime.ToOADate());
        plot.Title(title);
        plot.XLabel("Time");
        plot.YLabel(yLabel);
        return plot.GetImageBytes(width, height, ImageFormat.Jpeg);
    }
}
