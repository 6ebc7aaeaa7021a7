/*
 * Reads a binary file of consecutive 8-byte Int64 values, each treated as DateTime ticks, and
 * reports how evenly they are spaced. AnalyzeTimestampFileAsync reads every Nth value (a stride
 * that keeps the reads near ten thousand), averages each gap over the stride, and flags gaps far
 * from the expected interval. It then fills a TimestampAnalysisResult with the statistics and
 * calls CheckMonotonicity, which reopens the file and walks the same stride. AnalyzeRangeAsync
 * instead reads a contiguous block and returns one TimestampSample per value with its gap to the
 * previous one.
 */
using Microsoft.Extensions.Logging;

namespace PigViewAnalytics.Core.Tools;

/// <summary>
/// Tool to analyze timestamp files from PigView data.
/// Analyzes sampling rate consistency, discontinuities, and timing issues.
/// </summary>
public class TimestampAnalyzer
{
    private readonly ILogger<TimestampAnalyzer> _logger;

    public TimestampAnalyzer(ILogger<TimestampAnalyzer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Analyzes a timestamp file and reports on sampling consistency.
    /// </summary>
    /// <param name="timestampFilePath">Path to the .ts file</param>
    /// <param name="expectedSampleRateHz">Expected sample rate (for 101-PUMP2: 476 Hz)</param>
    /// <returns>Detailed analysis report</returns>
    public async Task<TimestampAnalysisResult> AnalyzeTimestampFileAsync(string timestampFilePath, double expectedSampleRateHz = 476.0)
    {
        if (!File.Exists(timestampFilePath))
        {
            throw new FileNotFoundException($"Timestamp file not found: {timestampFilePath}");
        }

        var fileInfo = new FileInfo(timestampFilePath);
        // Integer division drops a trailing partial record, so a 1003-byte file counts as 125
        // samples, the same as a 1000-byte one.
        var totalSamples = (int)(fileInfo.Length / 8); // 8 bytes per timestamp

        _logger.LogInformation("=== TIMESTAMP ANALYSIS ===");
        _logger.LogInformation("File: {FilePath}", timestampFilePath);
        _logger.LogInformation("File size: {FileSize} bytes", fileInfo.Length);
        _logger.LogInformation("Total samples: {TotalSamples:N0}", totalSamples);
        _logger.LogInformation("Expected sample rate: {ExpectedRate} Hz", expectedSampleRateHz);

        // ExpectedIntervalTicks is truncated to a whole tick: at the default 476 Hz, 10,000,000 /
        // 476 = 21008.4, stored as 21008 ticks (about 2.1 ms).
        var result = new TimestampAnalysisResult
        {
            FilePath = timestampFilePath,
            TotalSamples = totalSamples,
            ExpectedSampleRateHz = expectedSampleRateHz,
            ExpectedIntervalTicks = (long)(TimeSpan.TicksPerSecond / expectedSampleRateHz)
        };

        using var fileStream = new FileStream(timestampFilePath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        // Read first timestamp
        long previousTimestamp = 0;
        var discontinuities = new List<TimestampDiscontinuity>();
        var intervals = new List<long>();
        
        // Sample different parts of the file for analysis
        int sampleStep = Math.Max(1, totalSamples / 10000); // Analyze ~10k samples max for performance
        
        // The stride is totalSamples / 10000, floored at 1: 5,000,000 samples give a step of 500,
        // while anything under 20,000 gives 1 or less and becomes 1.
        _logger.LogInformation("Sampling every {SampleStep} timestamp(s) for analysis", sampleStep);

        // Only multiples of the step are read, so the last record may be skipped: with 25,000
        // samples the step is 2 and the loop stops at index 24998, leaving EndTime one record
        // short.
        for (int i = 0; i < totalSamples; i += sampleStep)
        {
            // Seek to timestamp position
            fileStream.Seek((long)i * 8, SeekOrigin.Begin);
            long currentTimestamp = reader.ReadInt64();

            if (i == 0)
            {
                // First timestamp
                result.FirstTimestamp = currentTimestamp;
                // new DateTime(ticks) throws ArgumentOutOfRangeException for a negative value or
                // one past DateTime.MaxValue, so one such record aborts the whole analysis.
                result.StartTime = new DateTime(currentTimestamp);
                _logger.LogInformation("First timestamp: {Timestamp} ({DateTime})", currentTimestamp, result.StartTime);
            }
            else
            {
                // Dividing by the step turns the gap between two sampled records into an average
                // per-sample interval, truncated to whole ticks; with step 500 a gap of 10,504,000
                // ticks yields 21008.
                var interval = (currentTimestamp - previousTimestamp) / sampleStep;
                intervals.Add(interval);

                // Check for discontinuity
                var expectedInterval = result.ExpectedIntervalTicks;
                
                // With 21008 expected ticks, an interval counts as a discontinuity only above
                // 231,096 ticks (about 23.1 ms) or below -189,072. Because intervals are averaged
                // over the stride, one gap of G ticks inside a block of 500 samples shows up as
                // roughly G / 500.
                if (Math.Abs(interval - expectedInterval) > expectedInterval * 10) // deviation of more than 10x the expected interval
                {
                    var discontinuity = new TimestampDiscontinuity
                    {
                        SampleIndex = i,
                        PreviousTimestamp = previousTimestamp,
                        CurrentTimestamp = currentTimestamp,
                        ActualInterval = interval,
                        ExpectedInterval = expectedInterval,
                        IntervalError = interval - expectedInterval,
                        PreviousTime = new DateTime(previousTimestamp),
                        CurrentTime = new DateTime(currentTimestamp)
                    };
                    discontinuities.Add(discontinuity);

                    _logger.LogWarning("Discontinuity at sample {SampleIndex}: {PrevTime} -> {CurrTime}, interval={ActualMs:F3}ms (expected {ExpectedMs:F3}ms)",
                        i, discontinuity.PreviousTime, discontinuity.CurrentTime,
                        interval / (double)TimeSpan.TicksPerMillisecond,
                        expectedInterval / (double)TimeSpan.TicksPerMillisecond);
                }
            }

            previousTimestamp = currentTimestamp;
            result.LastTimestamp = currentTimestamp;

            // Update result time
            result.EndTime = new DateTime(currentTimestamp);
        }

        // Calculate statistics
        if (intervals.Count > 0)
        {
            // This block runs only when at least two records were read; with zero or one sample,
            // every statistic stays 0. If the average comes out 0 ticks, ActualSampleRateHz
            // becomes positive infinity rather than throwing, because the division is done in
            // double.
            result.AverageIntervalTicks = (long)intervals.Average();
            result.MinIntervalTicks = intervals.Min();
            result.MaxIntervalTicks = intervals.Max();
            result.ActualSampleRateHz = TimeSpan.TicksPerSecond / (double)result.AverageIntervalTicks;

            // Standard deviation
            var avgInterval = result.AverageIntervalTicks;
            // This is the population variance, dividing by the count rather than count minus one.
            // It is taken around the truncated long average, not the exact mean.
            var variance = intervals.Select(i => Math.Pow(i - avgInterval, 2)).Average();
            result.IntervalStandardDeviation = Math.Sqrt(variance);
        }

        // With no samples the loop never runs, so both times stay default and the duration is
        // zero.
        result.TotalDuration = result.EndTime - result.StartTime;
        result.Discontinuities = discontinuities;

        // Check for monotonicity (timestamps should always increase)
        result.IsMonotonic = CheckMonotonicity(timestampFilePath, totalSamples);

        _logger.LogInformation("=== ANALYSIS RESULTS ===");
        _logger.LogInformation("Time range: {StartTime} to {EndTime}", result.StartTime, result.EndTime);
        _logger.LogInformation("Duration: {Duration}", result.TotalDuration);
        _logger.LogInformation("Is monotonic: {IsMonotonic}", result.IsMonotonic);
        _logger.LogInformation("Average interval: {AvgMs:F3} ms ({AvgTicks} ticks)", 
            result.AverageIntervalTicks / (double)TimeSpan.TicksPerMillisecond, result.AverageIntervalTicks);
        _logger.LogInformation("Actual sample rate: {ActualRate:F2} Hz (expected {ExpectedRate:F2} Hz)", 
            result.ActualSampleRateHz, expectedSampleRateHz);
        _logger.LogInformation("Interval range: {MinMs:F3} - {MaxMs:F3} ms", 
            result.MinIntervalTicks / (double)TimeSpan.TicksPerMillisecond, 
            result.MaxIntervalTicks / (double)TimeSpan.TicksPerMillisecond);
        _logger.LogInformation("Interval std dev: {StdDevMs:F3} ms", 
            result.IntervalStandardDeviation / (double)TimeSpan.TicksPerMillisecond);
        _logger.LogInformation("Discontinuities found: {Count}", result.Discontinuities.Count);

        // Report discontinuities in detail
        if (result.Discontinuities.Count > 0)
        {
            _logger.LogInformation("=== DISCONTINUITIES DETAIL ===");
            // Only the first ten discontinuities are logged, but the full list stays in the
            // returned result.
            foreach (var disc in result.Discontinuities.Take(10)) // Show first 10
            {
                _logger.LogInformation("Sample {Index}: {ErrorMs:F3}ms error at {Time}",
                    disc.SampleIndex, 
                    disc.IntervalError / (double)TimeSpan.TicksPerMillisecond,
                    disc.CurrentTime);
            }
            if (result.Discontinuities.Count > 10)
            {
                _logger.LogInformation("... and {More} more discontinuities", result.Discontinuities.Count - 10);
            }
        }

        return result;
    }

    /// <summary>
    /// Checks if timestamps are strictly increasing (monotonic).
    /// </summary>
    private bool CheckMonotonicity(string timestampFilePath, int totalSamples)
    {
        // A second read pass over the file using the same stride, so values between sampled
        // records are never compared. A backward step that recovers before the next sampled index
        // goes unnoticed.
        using var fileStream = new FileStream(timestampFilePath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        long previousTimestamp = 0;
        bool isFirst = true;

        // Sample every 10000th timestamp for performance
        int sampleStep = Math.Max(1, totalSamples / 10000);
        
        for (int i = 0; i < totalSamples; i += sampleStep)
        {
            fileStream.Seek((long)i * 8, SeekOrigin.Begin);
            long currentTimestamp = reader.ReadInt64();

            // Equal neighbours also fail the check, so monotonic here means strictly increasing.
            // The method stops and returns false at the first failure.
            if (!isFirst && currentTimestamp <= previousTimestamp)
            {
                _logger.LogWarning("Non-monotonic timestamps at sample {Index}: {Previous} >= {Current}", 
                    i, previousTimestamp, currentTimestamp);
                return false;
            }

            previousTimestamp = currentTimestamp;
            isFirst = false;
        }

        return true;
    }

    /// <summary>
    /// Analyzes a specific range of timestamps.
    /// </summary>
    public async Task<List<TimestampSample>> AnalyzeRangeAsync(string timestampFilePath, int startIndex, int count)
    {
        // No bounds are checked here. A range running past the end of the file makes ReadInt64
        // throw EndOfStreamException, and a negative start makes Seek throw before any sample is
        // returned.
        var samples = new List<TimestampSample>();

        using var fileStream = new FileStream(timestampFilePath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        _logger.LogInformation("Analyzing timestamp range: samples {StartIndex} to {EndIndex}", 
            startIndex, startIndex + count - 1);

        for (int i = 0; i < count; i++)
        {
            int sampleIndex = startIndex + i;
            fileStream.Seek((long)sampleIndex * 8, SeekOrigin.Begin);
            long timestamp = reader.ReadInt64();

            var sample = new TimestampSample
            {
                Index = sampleIndex,
                Timestamp = timestamp,
                DateTime = new DateTime(timestamp)
            };

            if (i > 0)
            {
                // Calculate interval from previous sample in this set
                var prevSample = samples[i - 1];
                sample.IntervalFromPrevious = timestamp - prevSample.Timestamp;
                sample.IntervalMs = sample.IntervalFromPrevious / (double)TimeSpan.TicksPerMillisecond;
            }

            samples.Add(sample);
        }

        _logger.LogInformation("=== TIMESTAMP RANGE DETAIL ===");
        foreach (var sample in samples)
        {
            // The first sample has no predecessor in the set, so its IntervalMs stays 0 and it is
            // logged without a gap.
            if (sample.Index == startIndex)
            {
                _logger.LogInformation("[{Index}] {DateTime} ({Timestamp})", 
                    sample.Index, sample.DateTime, sample.Timestamp);
            }
            else
            {
                _logger.LogInformation("[{Index}] {DateTime} (+{IntervalMs:F3}ms) ({Timestamp})", 
                    sample.Index, sample.DateTime, sample.IntervalMs, sample.Timestamp);
            }
        }

        return samples;
    }
}

/// <summary>
/// Result of timestamp file analysis.
/// </summary>
public class TimestampAnalysisResult
{
    public string FilePath { get; set; } = "";
    public int TotalSamples { get; set; }
    public double ExpectedSampleRateHz { get; set; }
    /// <summary>
    /// Set once from the expected rate and used as the reference for every discontinuity
    /// comparison.
    /// </summary>
    public long ExpectedIntervalTicks { get; set; }

    public long FirstTimestamp { get; set; }
    public long LastTimestamp { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// The span from the first to the last sampled timestamp, which may stop short of the file's
    /// final record.
    /// </summary>
    public TimeSpan TotalDuration { get; set; }

    /// <summary>
    /// All interval statistics are per-sample averages over the stride, not raw gaps between
    /// individual neighbouring records.
    /// </summary>
    public long AverageIntervalTicks { get; set; }
    public long MinIntervalTicks { get; set; }
    public long MaxIntervalTicks { get; set; }
    public double ActualSampleRateHz { get; set; }
    /// <summary>
    /// Held in ticks, like the interval fields; the analyzer divides by TicksPerMillisecond only
    /// when logging.
    /// </summary>
    public double IntervalStandardDeviation { get; set; }

    public bool IsMonotonic { get; set; }
    /// <summary>
    /// Starts as an empty list; the analyzer replaces it with its own list after the scan.
    /// </summary>
    public List<TimestampDiscontinuity> Discontinuities { get; set; } = new();
}

/// <summary>
/// Represents a timestamp discontinuity where interval doesn't match expected rate.
/// </summary>
public class TimestampDiscontinuity
{
    /// <summary>
    /// The index of the later of the two sampled records whose averaged gap crossed the threshold.
    /// </summary>
    public int SampleIndex { get; set; }
    public long PreviousTimestamp { get; set; }
    public long CurrentTimestamp { get; set; }
    public long ActualInterval { get; set; }
    public long ExpectedInterval { get; set; }
    /// <summary>
    /// Signed: ActualInterval minus ExpectedInterval, so it is positive for a gap and negative for
    /// a backward or crowded step.
    /// </summary>
    public long IntervalError { get; set; }
    public DateTime PreviousTime { get; set; }
    public DateTime CurrentTime { get; set; }
}

/// <summary>
/// Single timestamp sample for detailed analysis.
/// </summary>
public class TimestampSample
{
    public int Index { get; set; }
    public long Timestamp { get; set; }
    public DateTime DateTime { get; set; }
    /// <summary>
    /// Raw tick difference to the previous sample in the same range; it stays 0 for the first one.
    /// </summary>
    public long IntervalFromPrevious { get; set; }
    public double IntervalMs { get; set; }
}
