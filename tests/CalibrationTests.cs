/*
 * Checks geometry calibration files: default files written to the global folder and found by
 * device type, a saved polynomial calibration loaded back and converted to other units, and
 * malformed files rejected with specific messages. GeometryCalibrationManager keeps a cache, so
 * the tests clear it before loading a file they have just written.
 */
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Services;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>Geometry calibration files and their use.</summary>
[Collection("user settings")]
public class CalibrationTests
{
    [Fact]
    public async Task DefaultFilesAreFoundByDeviceTypeAndApplied()
    {
        // The defaults are written under XDG_CONFIG_HOME, which the test environment sets, so the
        // tests never touch a real user folder.
        GeometryCalibrationManager.CreateDefaultCalibrations();
        var files = GeometryCalibrationManager.GetAvailableGlobalCalibrations();
        Assert.Contains("default_linear", files.Keys);
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, GeometryCalibrationManager.GetGlobalCalibrationsPath());

        // The "GENERIC" device type resolves to the linear default, y = 0.01x.
        var linear = (await GeometryCalibrationManager.GetCalibrationByDeviceTypeAsync("GENERIC"))!;
        Assert.Equal(CalibrationType.Linear, linear.TypeEnum);
        Assert.Equal(20.48, linear.ApplyCalibration(2048), 10);
        // An input of 2048 gives 20.48, but 5000 gives 40.95, which is the value the equation
        // gives at 4095; an input of -1 gives NaN.
        Assert.Equal(40.95, linear.ApplyCalibration(5000), 10);
        Assert.True(double.IsNaN(linear.ApplyCalibration(-1)));
        Assert.Equal("y = 0.01x", linear.GetEquationString());

        // The lookup "advan" finds the "Advanced" calibration, even though it is only part of the
        // name and in a different letter case.
        var polynomial = (await GeometryCalibrationManager.GetCalibrationByDeviceTypeAsync("advan"))!;
        Assert.Equal("Advanced", polynomial.DeviceType);
        // The cubic at 1000 works out as 2 + 8 - 2 + 0.5 = 8.5.
        Assert.Equal(2.0 + 0.008 * 1000 - 0.000002 * 1e6 + 0.0000000005 * 1e9, polynomial.ApplyCalibration(1000), 10);
        // A device type that matches nothing falls back to the default linear calibration.
        Assert.Equal("Default Linear Calibration", (await GeometryCalibrationManager.GetCalibrationByDeviceTypeAsync("unknown device"))!.Description);

        Assert.True(GeometryCalibrationManager.DetectGeometrySensor(0x13F));
        Assert.False(GeometryCalibrationManager.DetectGeometrySensor(0x17F));
    }

    [Fact]
    public async Task SavedCalibrationLoadsValidatesAndConvertsUnits()
    {
        // y = 1 + 0.002x + 0.000001x² gives 2.25 at 500 and 4 at 1000, which is the MaxOutput of
        // the range.
        var calibration = new GeometryCalibration
        {
            DeviceType = "Caliper 8in", Units = "in",
            Calibration = new CalibrationConfig { Type = "polynomial", Degree = 2, Coefficients = [1.0, 0.002, 0.000001],
                ValidRange = new CalibrationRange { MinInput = 0, MaxInput = 1000, MinOutput = 1, MaxOutput = 4 } }
        };
        var path = Path.Combine(TempDir(), "cal", "caliper.json");
        Assert.True(await GeometryCalibrationManager.SaveCalibrationToFileAsync(calibration, path));
        // The range is saved under the snake_case key "valid_range".
        Assert.Contains("\"valid_range\"", File.ReadAllText(path));
        // Clearing the cache makes the load below read the file from disk, not the cached copy.
        GeometryCalibrationManager.ClearCache();

        var loaded = (await GeometryCalibrationManager.LoadCalibrationFromFileAsync(path))!;
        Assert.Equal(GeometryUnits.Inches, loaded.UnitsEnum);
        Assert.Equal(calibration.ApplyCalibration(500), loaded.ApplyCalibration(500));
        Assert.Equal((true, (string?)null), await GeometryCalibrationManager.ValidateCalibrationFileAsync(path));

        var millimetres = GeometryCalibrationManager.ConvertCalibrationUnits(loaded, GeometryUnits.Millimeters);
        Assert.Equal("millimeters", millimetres.Units);
        Assert.Equal(2, millimetres.Calibration.Degree);
        // The converted curve keeps its shape, in millimetres.
        Assert.Equal(loaded.ApplyCalibration(500) * 25.4, millimetres.ApplyCalibration(500), 9);
        Assert.Equal(loaded.ApplyCalibration(1000) * 25.4, millimetres.ApplyCalibration(1000), 9);
        // The range's MaxOutput scales too: 4 in × 25.4 = 101.6 mm.
        Assert.Equal(101.6, millimetres.Calibration.ValidRange.MaxOutput, 9);
        // Converting to the calibration's own units returns the same instance, not a copy.
        Assert.Same(loaded, GeometryCalibrationManager.ConvertCalibrationUnits(loaded, GeometryUnits.Inches));
        Assert.Equal(5.08, GeometryCalibration.ConvertUnits(2, GeometryUnits.Inches, GeometryUnits.Centimeters), 9);
    }

    [Fact]
    public async Task BadCalibrationFilesAreRejected()
    {
        var folder = TempDir();
        // This writes the JSON to a file in the temp folder and returns only the validator's error
        // message, which is null when the file passes.
        async Task<string?> Validate(string name, string json)
        {
            var path = Path.Combine(folder, name);
            await File.WriteAllTextAsync(path, json);
            return (await GeometryCalibrationManager.ValidateCalibrationFileAsync(path)).ErrorMessage;
        }

        // Truncated JSON, an empty coefficient list, an input range whose minimum equals its
        // maximum, and an output range whose minimum exceeds its maximum each give their own
        // message.
        Assert.Equal("Failed to load calibration file", await Validate("broken.json", "{ \"calibration\": "));
        Assert.Equal("No calibration coefficients defined", await Validate("empty.json", "{ \"calibration\": { \"coefficients\": [] } }"));
        Assert.Equal("Invalid input range", await Validate("input.json",
            "{ \"calibration\": { \"coefficients\": [0, 1], \"valid_range\": { \"min_input\": 10, \"max_input\": 10, \"min_output\": 0, \"max_output\": 1 } } }"));
        Assert.Equal("Invalid output range", await Validate("output.json",
            "{ \"calibration\": { \"coefficients\": [0, 1], \"valid_range\": { \"min_input\": 0, \"max_input\": 10, \"min_output\": 5, \"max_output\": 1 } } }"));
        // Loading a file that does not exist returns null rather than throwing.
        Assert.Null(await GeometryCalibrationManager.LoadCalibrationFromFileAsync(Path.Combine(folder, "missing.json")));
    }
}
