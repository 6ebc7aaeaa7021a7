/*
 * Tests the timestamp analyzer on a file from an imported recording and on small files of raw tick
 * values. The first test checks the import's sample count, start time, duration, rate and a slice
 * of samples. The second builds a five-second jump and a backward step to check gap reporting and
 * monotonicity, and expects a missing file to throw.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PigViewAnalytics.Core.Tools;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>The timestamp file check.</summary>
public class TimestampTests
{
    private static readonly TimestampAnalyzer Analyzer = new(NullLogger<TimestampAnalyzer>.Instance);

    /// <summary>
    /// Writes the ticks in order as 8-byte longs with no header.
    /// </summary>
    private static string Write(IEnumerable<long> ticks)
    {
        var path = Path.Combine(TempDir(), "timestamps.bin");
        using var writer = new BinaryWriter(File.Create(path));
        foreach (var t in ticks)
            writer.Write(t);
        return path;
    }

    [Fact]
    public async Task ImportedTimestampsShowTheRecordingAndItsRate()
    {
        var manager = await ImportAsync(ShortRun);
        var path = Path.Combine(manager.CurrentBinaryProject!.DataDirectory, "timestamps.bin");

        var result = await Analyzer.AnalyzeTimestampFileAsync(path);

        // Each packet of the short run supplies 40 timestamps.
        Assert.Equal(ShortRunPackets * 40, result.TotalSamples);
        Assert.Equal(RunStart, result.StartTime);
        Assert.InRange(result.TotalDuration.TotalSeconds, 118, 120);
        Assert.InRange(result.ActualSampleRateHz, 470, 490);
        Assert.Empty(result.Discontinuities);
        var range = await Analyzer.AnalyzeRangeAsync(path, 1000, 3);
        Assert.Equal(new[] { 1000, 1001, 1002 }, range.Select(s => s.Index));
        Assert.InRange(range[1].IntervalMs, 1.5, 2.7);
    }

    [Fact]
    public async Task GapsAndBackwardStepsAreReported()
    {
        var start = new DateTime(2024, 5, 1, 8, 0, 0).Ticks;
        // 10,000,000 / 476 gives 21,008 ticks, about 2.1 ms per sample.
        const long step = TimeSpan.TicksPerSecond / 476;
        // Samples from index 1000 onward move 5 s later, so exactly one jump appears while time
        // still only increases.
        var gap = Write(Enumerable.Range(0, 2000).Select(i => start + i * step + (i >= 1000 ? 5 * TimeSpan.TicksPerSecond : 0)));

        var result = await Analyzer.AnalyzeTimestampFileAsync(gap);

        var discontinuity = Assert.Single(result.Discontinuities);
        Assert.Equal(1000, discontinuity.SampleIndex);
        // The jump is 5 s plus one step, and precision 0 compares whole seconds.
        Assert.Equal(5, (discontinuity.CurrentTime - discontinuity.PreviousTime).TotalSeconds, 0);
        Assert.True(result.IsMonotonic);

        // Sample 50 falls back to the start, which is earlier than sample 49.
        var backward = Write(Enumerable.Range(0, 100).Select(i => start + (i == 50 ? 0 : i * step)));
        Assert.False((await Analyzer.AnalyzeTimestampFileAsync(backward)).IsMonotonic);
        await Assert.ThrowsAsync<FileNotFoundException>(() => Analyzer.AnalyzeTimestampFileAsync(Path.Combine(TempDir(), "none.bin")));
    }
}
