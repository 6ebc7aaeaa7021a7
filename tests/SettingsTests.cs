/*
 * Checks how analysis settings, presets, wizard settings and app settings are saved, loaded and
 * fall back when files are missing or unreadable. The tests write to the shared per-user settings
 * files, so the xUnit collection keeps them from running in parallel with each other. The app
 * settings test restores default app settings in a finally block so later runs start clean.
 */
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Settings;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>Analysis settings, presets and wizard settings; app settings and the API key.</summary>
[Collection("user settings")]
public class SettingsTests
{
    [Fact]
    public void ProjectSettingsWinOverTheLastUsedOnesAndPresetsRoundTrip()
    {
        var project = TempDir();
        // The project file holds 0.2 and the last-used file 0.3, so the returned value shows which
        // source won.
        Assert.True(AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { SpikeThreshold = 0.2 }, project));
        AnalysisConfigPersistence.Save(new AnalysisConfigSettings { SpikeThreshold = 0.3 });

        var (settings, source) = AnalysisConfigPersistence.LoadForProject(project);
        Assert.Equal(("Project settings", 0.2), (source, settings.SpikeThreshold));
        // A fresh folder with no project file falls back to the last-used settings saved just
        // above.
        var (fallback, fallbackSource) = AnalysisConfigPersistence.LoadForProject(TempDir());
        Assert.Equal(("Last used settings", 0.3), (fallbackSource, fallback.SpikeThreshold));

        Assert.True(AnalysisConfigPersistence.SavePreset(new AnalysisConfigSettings { WeldMinimumPeakThreshold = 2.5 }, "Line 4/North"));
        var preset = AnalysisConfigPersistence.GetAvailablePresets().Single(p => p.Name == "Line 4/North");
        Assert.False(preset.IsBuiltIn);
        // The slash in the preset name becomes an underscore in the file name, while the preset
        // keeps its original Name.
        Assert.EndsWith("Line 4_North.json", preset.FilePath);
        Assert.Equal(2.5, AnalysisConfigPersistence.LoadPreset(preset.FilePath!)!.WeldMinimumPeakThreshold);
        Assert.True(AnalysisConfigPersistence.DeletePreset(preset.FilePath!));
        // Deleting a preset that is already gone returns false instead of throwing.
        Assert.False(AnalysisConfigPersistence.DeletePreset(preset.FilePath!));

        Assert.Equal(4, AnalysisConfigPersistence.GetAvailablePresets().Count(p => p.IsBuiltIn));
        Assert.Equal(30, AnalysisConfigPersistence.LoadBuiltInPreset("Liquid Pipeline (Mounted)")!.MinimumDurationSeconds);
        // Built-in presets are looked up by exact, case-sensitive name, so the lower-case spelling
        // returns null.
        Assert.Null(AnalysisConfigPersistence.LoadBuiltInPreset("liquid pipeline (mounted)"));
    }

    [Fact]
    public void UnreadableSettingsFilesFallBack()
    {
        var project = TempDir();
        File.WriteAllText(Path.Combine(project, "analysis_config.json"), "{ not json");
        AnalysisConfigPersistence.Save(new AnalysisConfigSettings { SpikeThreshold = 0.3 });
        // An unparsable project file does not throw; the last-used settings are returned instead.
        Assert.Equal("Last used settings", AnalysisConfigPersistence.LoadForProject(project).Source);

        File.WriteAllText(AnalysisConfigPersistence.GetSettingsFilePath(), "null");
        // A last-used file holding JSON null loads as defaults, where the spike threshold is 0.1.
        Assert.Equal(0.1, AnalysisConfigPersistence.Load().SpikeThreshold);

        File.WriteAllText(Path.Combine(project, "analysis_wizard.json"), "[1, 2]");
        // A JSON array where an object is expected, and a folder with no wizard file, both load as
        // null.
        Assert.Null(AnalysisWizardSettings.LoadForProject(project));
        Assert.Null(AnalysisWizardSettings.LoadForProject(TempDir()));
        Assert.Null(AnalysisConfigPersistence.LoadPreset(Path.Combine(project, "missing.json")));
    }

    [Fact]
    public void WizardPresetScalesWithSpeedAndTheWizardSettingsRoundTrip()
    {
        // An unknown mounting type gets the secure-mount (Mounted) preset, and the description
        // says so.
        var preset = AnalysisWizardPresets.GetPresetFor(PipelineMedium.Gas, DeviceMountingType.Unknown, expectedSpeedMph: 10, jointLengthFeet: 40);

        Assert.Equal("Gas Pipeline (Mounted)", preset.PresetName);
        Assert.EndsWith("(mounting unknown — using secure mount defaults)", preset.Description);
        // 10 mph is 14.67 ft/s: a 40 ft joint every 2.73 s, a 2 ft x 2 pig passes in 0.27 s.
        Assert.Equal(0.27, preset.WeldMinimumIntervalSeconds);
        Assert.Equal(20, preset.MinimumDurationSeconds);
        Assert.Equal(0.5, preset.MinimumBendDuration);
        Assert.Equal(70.7, preset.VibrationThresholdPercent);
        Assert.Equal(40, preset.ExpectedJointLengthFeet);
        Assert.Equal(2.73, AnalysisWizardPresets.GetExpectedWeldIntervalSeconds(10, 40)!.Value, 2);
        // A speed of zero gives no weld interval instead of dividing by zero.
        Assert.Null(AnalysisWizardPresets.GetExpectedWeldIntervalSeconds(0, 40));

        var clamped = new AnalysisConfigSettings { SpikeThreshold = 1.0, WeldMinimumPeakThreshold = 0.4 };
        AnalysisWizardPresets.EnsureSpikeThresholdConsistency(clamped);
        // A spike threshold of 1.0 is lowered to 0.3, below the weld peak threshold of 0.4.
        Assert.Equal(0.3, clamped.SpikeThreshold);

        var project = TempDir();
        AnalysisWizardSettings.SaveForProject(new AnalysisWizardSettings { Medium = PipelineMedium.Liquid, Mounting = DeviceMountingType.Loose,
            ExpectedSpeedMph = 4, GaugePlateStatus = GaugePlateStatus.MinorDeflection }, project);
        // The gauge plate status is stored as its camel-case enum name, compared without regard to
        // case.
        Assert.Contains("\"minorDeflection\"", File.ReadAllText(Path.Combine(project, "analysis_wizard.json")), StringComparison.OrdinalIgnoreCase);
        var loaded = AnalysisWizardSettings.LoadForProject(project)!;
        // The preset key joins medium and mounting with an underscore.
        Assert.Equal(("Liquid_Loose", 4.0, GaugePlateStatus.MinorDeflection), (loaded.GetPresetKey(), loaded.ExpectedSpeedMph!.Value, loaded.GaugePlateStatus));
        Assert.StartsWith("IMPORTANT CONTEXT", loaded.GetMountingContextForAI());
    }

    [Fact]
    public void AppSettingsAndTheApiKeyRoundTripThroughTheFallbackEncoding()
    {
        try
        {
            Assert.True(AppSettingsPersistence.Save(new AppSettings { EnableAISummariesByDefault = true }));
            Assert.False(AppSettingsPersistence.HasApiKey());
            var console = Console.Out;
            var output = new StringWriter();
            // Console output is redirected only around SetApiKey to capture its warning, and the
            // original writer is restored even if the call fails.
            Console.SetOut(output);
            try { Assert.True(AppSettingsPersistence.SetApiKey("sk-test-1234567890")); }
            finally { Console.SetOut(console); }
            Assert.Contains("API key included, are stored obfuscated, not encrypted", output.ToString());

            Assert.True(AppSettingsPersistence.HasApiKey());
            Assert.Equal("sk-test-1234567890", AppSettingsPersistence.GetApiKey());
            Assert.True(AppSettingsPersistence.Load().EnableAISummariesByDefault);
            var stored = File.ReadAllBytes(AppSettingsPersistence.GetSettingsFilePath());
            // The saved settings file must not contain the key in readable UTF-8 text, yet
            // GetApiKey still returns it.
            Assert.DoesNotContain("sk-test", System.Text.Encoding.UTF8.GetString(stored));

            // Three arbitrary bytes make the file unreadable, and Load then returns defaults with
            // no API key instead of throwing.
            File.WriteAllBytes(AppSettingsPersistence.GetSettingsFilePath(), new byte[] { 7, 7, 7 });
            Assert.False(AppSettingsPersistence.Load().EnableAISummariesByDefault);
            Assert.False(AppSettingsPersistence.HasApiKey());
        }
        finally
        {
            // The defaults are written back even when an assertion fails, so the saved key and
            // flag do not leak into other tests.
            AppSettingsPersistence.Save(new AppSettings());
        }
    }
}
