/*
 * Generates one 23-minute run, imports it, switches auto-tuning off for its project and analyses
 * it once through PigViewStart in a fixture that every class in the "user settings" collection
 * shares. The tests then read the fixture's report, export result, HTML and console text instead
 * of analysing again. Tests that change state, such as the app settings or a second export,
 * restore it or write to their own output so later tests still see the first analysis. The
 * collection runs its classes one after another because several of them write the same settings
 * files.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using PigViewAnalytics.App;
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Services;
using PigViewAnalytics.Core.Settings;
using PigViewAnalytics.Stubs;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>
/// A generated 23-minute run (launcher, mid-run stop, receiver, four bends, about 400 welds, two
/// impacts), imported and analysed once by the start's own steps.
/// </summary>
public class AnalysedRun : IAsyncLifetime
{
    /// <summary>
    /// xUnit runs InitializeAsync before any test reads these fields, so the null-forgiving
    /// defaults are never observed.
    /// </summary>
    public BinaryProjectManager Manager = null!;
    public ServiceProvider Services = null!;
    public ReportData Report = null!;
    public ReportExportResult Export = null!;
    public string Html = "";
    public string Output = "";

    public async Task InitializeAsync()
    {
        var file = Generate(Path.Combine(TempDir(), "run.dat"), "--minutes", "23");
        Manager = await ImportAsync(file);
        // This must come before AnalyseAsync, which reads the project's settings; without it the
        // start would tune, and the test that expects no "Auto-tuning" line would fail.
        AnalysisConfigPersistence.SaveForProject(new AnalysisConfigSettings { EnableAutoTuning = false }, Manager.CurrentBinaryProject!.ProjectDirectory);
        Services = TestSupport.Services();
        // The start writes its progress lines here, so tests can assert on the printed stoppage
        // summary and on whether tuning ran.
        var output = new StringWriter();
        (Report, Export) = await PigViewStart.AnalyseAsync(Manager, Services, output);
        Output = output.ToString();
        // The HTML is read once here, and every link and plot test searches this same text.
        Html = File.ReadAllText(Export.ReportPath);
    }

    /// <summary>
    /// The shared service provider is disposed only after every test in the collection has
    /// finished.
    /// </summary>
    public Task DisposeAsync() => Services.DisposeAsync().AsTask();
}

/// <summary>
/// Tests that write the user's settings files, or share the analysed run, run one after another.
/// </summary>
[CollectionDefinition("user settings", DisableParallelization = true)]
public class UserSettingsCollection : ICollectionFixture<AnalysedRun> { }

/// <summary>Analysis, report export, AI summaries, speed channel, quality warnings.</summary>
[Collection("user settings")]
public class AnalysisTests
{
    private readonly AnalysedRun run;

    /// <summary>
    /// xUnit injects the same AnalysedRun instance into each class of the collection, so the run is
    /// not imported or analysed again per test.
    /// </summary>
    public AnalysisTests(AnalysedRun run)
    {
        this.run = run;
    }

    [Fact]
    public void AnalysisFindsTheStopsBendsAndWeldsOfTheRun()
    {
        var report = run.Report;
        Assert.Empty(report.Errors);
        // The classifications must appear in this exact order: launcher first, the mid-run stop
        // second, receiver last.
        Assert.Equal(new[] { StoppageType.Launcher, StoppageType.Stoppage, StoppageType.Receiver }, report.Stoppages.Select(s => s.Classification));
        // The mid-run stop is 75 s long and sits in the middle of the travel.
        Assert.InRange(report.Stoppages[1].Duration.TotalSeconds, 65, 85);
        Assert.InRange(report.BendCount, 3, 5);
        Assert.InRange(report.WeldCount, 150, 450);
        Assert.Contains(report.VibrationEvents, v => v.EventType == VibrationEventType.HighShock);
        // The run id must be exactly 64 lowercase hexadecimal characters.
        Assert.Matches(@"^[0-9a-f]{64}$", report.RunId);
        Assert.Contains("Stoppages: 3 (1 Launcher, 1 Stoppage, 1 Receiver)", run.Output);
        // Tuning is switched off in this project's settings, so the start analyses once.
        Assert.DoesNotContain("Auto-tuning", run.Output);
    }

    [Fact]
    public void SectionsCountTheBendsAndStoppagesFoundBeforeTheWelds()
    {
        var sections = run.Report.PipelineSections;
        Assert.NotEmpty(sections);
        // A bend counts when its start falls inside a section, inclusive at both ends, so the sum
        // of the sections' own BendCount must equal this number.
        var bendsInSections = run.Report.Bends.Count(b => sections.Any(s => b.StartTime >= s.StartTime && b.StartTime <= s.EndTime));
        Assert.True(bendsInSections > 0);
        Assert.Equal(bendsInSections, sections.Sum(s => s.BendCount));
        // Of the three stoppages, the sections count only one between them.
        Assert.Equal(1, sections.Sum(s => s.StoppageCount));
    }

    [Fact]
    public void ExportWritesTheHtmlItsPlotsAndTheJsonData()
    {
        Assert.True(run.Export.Success, run.Export.ErrorMessage);
        var folder = Path.GetDirectoryName(run.Export.ReportPath)!;
        // This collects the distinct relative plot paths that the HTML references, so a plot used
        // twice is checked only once.
        var plots = Regex.Matches(run.Html, "src=\"(assets/plots/[^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        foreach (var plot in new[] { "overview_accel.jpg", "overview_pressure.jpg", "overview_speed.jpg", "stoppage_002_accel.jpg", "bend_001_gyro.jpg" })
        {
            Assert.Contains("assets/plots/" + plot, plots);
            var bytes = File.ReadAllBytes(Path.Combine(folder, "assets", "plots", plot));
            // Each file must be larger than 5000 bytes and begin with FF D8, the JPEG
            // start-of-image marker.
            Assert.True(bytes.Length > 5000 && bytes[0] == 0xFF && bytes[1] == 0xD8, plot);
        }
        Assert.True(File.Exists(Path.Combine(folder, "assets", "style.css")));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "data", "report.json")));
        // The property is looked up without regard to case, so the test holds whatever casing the
        // serializer uses for "stoppages".
        Assert.Equal(3, json.RootElement.EnumerateObject().First(p => p.Name.Equals("stoppages", StringComparison.OrdinalIgnoreCase)).Value.GetArrayLength());
    }

    [Fact]
    public void StoppageAndSummaryLinksHaveTheirTargets()
    {
        var ids = Regex.Matches(run.Html, "id=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        // Only in-page links to stoppage, executive or pig-performance anchors are checked, and
        // each one must match an element id.
        var links = Regex.Matches(run.Html, "href=\"#((stoppage|executive|pig-performance)[^\"]*)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Contains("stoppage-detail-2", links);
        Assert.Contains("executive-summary", links);
        Assert.Contains("pig-performance-summary", links);
        Assert.All(links, link => Assert.Contains(link, ids));
    }

    [Fact]
    public void ChartNumbersStayValidUnderACommaDecimalCulture()
    {
        // This starts from a clone of the invariant culture and changes only the decimal
        // separator; the finally block restores the thread's culture even if an assertion fails.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = comma;
        try
        {
            var html = new HtmlReportBuilder().BuildReport(run.Report, PigViewStart.BuildOptions(run.Manager.CurrentBinaryProject!, new AnalysisConfigSettings(), new AnalysisWizardSettings()));
            // This picks out the lines that carry numbers into the charts: data arrays, label
            // mappings, SVG rotate transforms and circle coordinates.
            var lines = Regex.Matches(html, @"^.*(Data = \[|labels\.map\(\(\) =>|transform=""rotate|<circle cx=""\d).*$", RegexOptions.Multiline).Select(m => m.Value).ToList();
            Assert.Contains(lines, l => l.Contains("rotate("));
            Assert.Contains(lines, l => l.Contains("labels.map"));
            // Decimal commas, not the [5,5] dash pattern.
            Assert.All(lines, l => Assert.DoesNotMatch(@"\d,\d(?!\])", l));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public async Task SpeedChannelIsWrittenAndReadBackAsPigSpeed()
    {
        var storage = run.Manager.GetBinaryDataStorage()!;
        var mid = run.Report.Stoppages[1];
        // This window runs from two to three minutes after the mid-run stop ends, while the pig is
        // moving, and is reduced to 500 points.
        var travel = await storage.CalculateZoomDataAsync(SensorType.PigSpeed, mid.EndTime.AddMinutes(2), mid.EndTime.AddMinutes(3), 500);
        // Trimming ten seconds off each end keeps the window clear of the speed ramps at the edges
        // of the stop.
        var stopped = await storage.CalculateZoomDataAsync(SensorType.PigSpeed, mid.StartTime.AddSeconds(10), mid.EndTime.AddSeconds(-10), 500);

        Assert.NotEmpty(travel.Data.MaxValues);
        Assert.All(travel.Data.MaxValues, v => Assert.True(v > 0));
        Assert.All(stopped.Data.MaxValues, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void QualityWarningForAFarTooHighExpectedSpeedPointsAtMissedWelds()
    {
        var report = run.Report;
        // When the profile gives no average in mph, the mean relative speed of its segments is
        // used instead.
        var detected = report.SpeedProfile.AverageSpeedMph ?? report.SpeedProfile.SpeedSegments.Average(s => s.RelativeSpeed);
        var config = new AnalysisConfigSettings();

        // An expected speed five times the detected one produces exactly one warning, the one
        // about missed welds.
        var result = ResultsQualityAssessor.Assess(report.BendCount, report.WeldCount, 0, 0, report.DataDuration.TotalHours,
            null, null, config.MaxShockEvents, config.MaxVibrationZones, config, expectedSpeedMph: detected * 5, detectedAvgSpeedMph: detected);

        var warning = Assert.Single(result.Warnings);
        Assert.Equal("Detected Speed Much Lower Than Expected", warning.Title);
        Assert.Contains("missing many real welds", warning.Message);
        // Missed welds call for a lower high-pass cutoff, that is looser detection.
        Assert.Contains(warning.Suggestions, s => s.ParameterName == "Weld High Pass Cutoff" && s.SuggestedValue.StartsWith($"{config.WeldHighPassCutoffHz - 4:F1}"));
    }

    [Fact]
    public async Task AiSummariesFromTheStandInReachTheReportWithTheEventPlots()
    {
        var client = new RecordingClient();
        var options = PigViewStart.BuildOptions(run.Manager.CurrentBinaryProject!, new AnalysisConfigSettings(), new AnalysisWizardSettings());
        options.IncludeAISummaries = true;
        options.LlmClient = client;

        // This builds a second export of the same report, with plots rendered from the stored
        // sensor data, leaving the fixture's export untouched.
        var export = await new ReportExportService(new StoragePlotRenderer(run.Manager.GetBinaryDataStorage()!)).ExportReportAsync(run.Report, options);

        Assert.True(export.Success, export.ErrorMessage);
        Assert.Equal(export.AiSummariesRequested, export.AiSummariesGenerated);
        var html = File.ReadAllText(export.ReportPath);
        Assert.Contains("Stand-in summary. Request: You are summarizing pipeline pig stoppage events", html);
        Assert.Contains("id=\"pig-performance-summary\"", html);
        Assert.Equal(export.AiSummariesGenerated, Regex.Matches(html, "Stand-in summary").Count);
        // The performance summary gets the four overview plots, the mid-run stoppage plot and the high-shock plot.
        var performance = client.Requests.Single(r => r.MaxTokens == 1200);
        // The performance request is the only one with a 1200-token limit, and it must carry six
        // images.
        Assert.Equal(6, performance.Images!.Count);
    }

    [Fact]
    public async Task TheStartWritesAiSummariesWhenTheAppSettingsAskForThem()
    {
        // This writes the user's app settings file, which is shared by every test; the finally
        // block puts the defaults back.
        AppSettingsPersistence.Save(new AppSettings { EnableAISummariesByDefault = true });
        try
        {
            // This runs the full start again with the fixture's manager and services, which
            // rewrites the project's report.
            var (_, export) = await PigViewStart.AnalyseAsync(run.Manager, run.Services, new StringWriter());
            Assert.True(export.AiSummariesGenerated >= 5);
            Assert.Contains("Stand-in summary", File.ReadAllText(export.ReportPath));
        }
        finally
        {
            AppSettingsPersistence.Save(new AppSettings());
        }
    }

    private class RecordingClient : ILlmClient
    {
        public readonly List<LlmRequest> Requests = new();
        private readonly LlmServiceStandIn standIn = new();

        public Task<LlmResponse> CompleteChatAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            // The lock keeps the list consistent if the export sends several summary requests at
            // the same time.
            lock (Requests)
                Requests.Add(request);
            return standIn.CompleteChatAsync(request, cancellationToken);
        }
    }
}
