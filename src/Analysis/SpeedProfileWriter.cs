/*
 * Turns a weld-based speed profile into per-sample speed files that line up with timestamps.bin.
 * WriteSpeedBinAsync loads every 8-byte tick timestamp. It then builds two sorted maps from sample
 * index to speed, one from raw segments and one from smoothed segments, using
 * BuildWeldSpeedMapping; that method places each segment's speed at the sample nearest its end
 * time through FindNearestIndex. Receive time and stoppages become index cutoffs.
 * WriteSpeedFileStaircaseAsync streams one float per sample, holding each speed until the next
 * mapped index and forcing zero before receive and inside stoppages. AnalyzeSpeedBinFiles reads
 * both written files back and prints comparisons.
 */
using Microsoft.Extensions.Logging;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Writes the weld-based speed profile as speed.bin and speed_smoothed.bin.
/// Uses a staircase pattern: speed stays constant until the next change point.
/// </summary>
public class SpeedProfileWriter
{
    private readonly ILogger<SpeedProfileWriter> _logger;
    /// <summary>
    /// Number of float samples filled and written per write call, so each full chunk is 400,000
    /// bytes; it bounds memory per write but does not change the output.
    /// </summary>
    private const int ChunkSize = 100_000;

    /// <summary>
    /// The logger is optional: every use goes through ?., so with no logger the console lines are
    /// the only output.
    /// </summary>
    public SpeedProfileWriter(ILogger<SpeedProfileWriter> logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Writes speed.bin from a weld-based speed profile.
    /// Uses staircase pattern: speed value holds constant until next change point.
    /// </summary>
    /// <param name="projectDirectory">Path to the .NetPigView folder containing timestamps.bin</param>
    /// <param name="speedProfile">The weld-based speed profile to write</param>
    /// <param name="welds">List of detected welds (for mapping speed changes to indices)</param>
    /// <param name="receiveTime">Time data was received (speed will be 0 before this)</param>
    /// <param name="stoppages">Stoppage periods (speed will be 0 during these)</param>
    /// <returns>True if successful</returns>
    public async Task<bool> WriteSpeedBinAsync(
        string projectDirectory,
        WeldBasedSpeedProfile speedProfile,
        List<DetectedWeld> welds = null,
        DateTime? receiveTime = null,
        List<Stoppage> stoppages = null,
        long timeCorrectionOffsetTicks = 0)
    {
        // Profile segment end times, receive time and stoppage times are all shifted by
        // subtracting timeCorrectionOffsetTicks, which puts them on the tick base of
        // timestamps.bin; e.g. an offset of 50,000,000 ticks (5 s) moves a segment ending at tick
        // T to T − 50,000,000. Returns false without writing anything when timestamps.bin is
        // absent, and returns false when any later step throws.
        string timestampPath = Path.Combine(projectDirectory, "timestamps.bin");
        if (!File.Exists(timestampPath))
        {
            _logger?.LogError("[SPEED-WRITER] timestamps.bin not found");
            Console.WriteLine("[SPEED-WRITER] ERROR: timestamps.bin not found");
            return false;
        }

        try
        {
            // 1. Read timestamps to get total sample count
            var fileInfo = new FileInfo(timestampPath);
            // Each sample is one 8-byte tick count, and integer division drops a trailing partial
            // record. This count also fixes the length of both output files, so output sample i
            // always belongs to timestamp i.
            int totalSamples = (int)(fileInfo.Length / 8);
            Console.WriteLine($"[SPEED-WRITER] Total samples in timestamps.bin: {totalSamples:N0}");

            if (timeCorrectionOffsetTicks != 0)
            {
                Console.WriteLine($"[SPEED-WRITER] Time correction offset: {timeCorrectionOffsetTicks} ticks ({TimeSpan.FromTicks(timeCorrectionOffsetTicks).TotalSeconds:F3}s)");
            }

            // 2. Read all timestamps (we need them for mapping)
            Console.WriteLine($"[SPEED-WRITER] Loading all timestamps...");
            // The whole file is held in memory because the mapping and stoppage lookups
            // binary-search it; those searches assume the ticks are in ascending order.
            long[] allTimestamps = await ReadAllTimestampsAsync(timestampPath, totalSamples);
            Console.WriteLine($"[SPEED-WRITER] Loaded {allTimestamps.Length:N0} timestamps");

            // 3. Build mapping from weld positions -> speed change points
            Console.WriteLine($"[SPEED-WRITER] Building weld-to-index mapping...");
            // The map's keys are ascending sample indices and its values are speeds, either mph or
            // relative speed times 10.
            var rawSpeedAtIndex = BuildWeldSpeedMapping(allTimestamps, speedProfile, welds, useSmoothed: false, timeCorrectionOffsetTicks);
            Console.WriteLine($"[SPEED-WRITER] Built {rawSpeedAtIndex.Count} speed change points");

            // 3b. Build smoothed mapping (same indices, swapped values)
            var smoothedSpeedAtIndex = BuildWeldSpeedMapping(allTimestamps, speedProfile, welds, useSmoothed: true, timeCorrectionOffsetTicks);
            Console.WriteLine($"[SPEED-WRITER] Built {smoothedSpeedAtIndex.Count} smoothed speed change points");

            // VALIDATE: Ensure indices match (critical for chart consistency)
            if (rawSpeedAtIndex.Count > 0 && smoothedSpeedAtIndex.Count > 0)
            {
                // SortedDictionary enumerates keys in ascending order, so SequenceEqual compares
                // change points pair by pair in index order. A mismatch is only logged; both files
                // are still written.
                var rawKeys = rawSpeedAtIndex.Keys.ToArray();
                var smoothedKeys = smoothedSpeedAtIndex.Keys.ToArray();

                bool indicesMatch = rawKeys.Length == smoothedKeys.Length &&
                                   rawKeys.SequenceEqual(smoothedKeys);

                Console.WriteLine($"[SPEED-WRITER] Indices match: {indicesMatch} (raw={rawKeys.Length}, smoothed={smoothedKeys.Length})");

                if (!indicesMatch && rawKeys.Length > 0 && smoothedKeys.Length > 0)
                {
                    Console.WriteLine($"[SPEED-WRITER] WARNING: First 5 raw indices: {string.Join(", ", rawKeys.Take(5))}");
                    Console.WriteLine($"[SPEED-WRITER] WARNING: First 5 smoothed indices: {string.Join(", ", smoothedKeys.Take(5))}");
                }
            }

            // An empty map does not stop the write: the writer keeps its starting speed of 0 for
            // every sample.
            if (rawSpeedAtIndex.Count == 0)
            {
                _logger?.LogWarning("[SPEED-WRITER] No weld speed points found");
                Console.WriteLine("[SPEED-WRITER] WARNING: No weld speed points found, writing zeros");
            }

            // 3. Find receive/stoppage indices
            int? receiveIndex = null;
            if (receiveTime.HasValue)
            {
                // This is a linear scan for the first sample at or after the receive time, not the
                // nearest sample as used for stoppages. If every timestamp is earlier,
                // receiveIndex stays null, the log prints -1, and the writer applies no
                // pre-receive zeroing.
                long receiveTicks = receiveTime.Value.Ticks - timeCorrectionOffsetTicks;
                for (int i = 0; i < allTimestamps.Length; i++)
                {
                    if (allTimestamps[i] >= receiveTicks)
                    {
                        receiveIndex = i;
                        break;
                    }
                }

                Console.WriteLine($"[SPEED-WRITER] Receive time: {receiveTime.Value:HH:mm:ss.fff}, index={receiveIndex ?? -1}");
            }

            // 3b. Build stoppage index ranges
            var stoppageRanges = new List<(int start, int end)>();
            if (stoppages != null && stoppages.Count > 0)
            {
                foreach (var stoppage in stoppages)
                {
                    long stoppageStartTicks = stoppage.StartTime.Ticks - timeCorrectionOffsetTicks;
                    long stoppageEndTicks = stoppage.EndTime.Ticks - timeCorrectionOffsetTicks;

                    // Both ends snap to their nearest sample, and the writer treats the resulting
                    // range as inclusive at both ends. A range is kept only when its end index is
                    // strictly after its start, so a stoppage whose ends snap to the same sample
                    // is dropped; e.g. both ends before the first timestamp both clamp to index 0.
                    int startIdx = FindNearestIndex(allTimestamps, stoppageStartTicks);
                    int endIdx = FindNearestIndex(allTimestamps, stoppageEndTicks);

                    if (startIdx >= 0 && endIdx >= 0 && endIdx > startIdx)
                    {
                        stoppageRanges.Add((startIdx, endIdx));
                    }
                }

                // The writer walks ranges with a single forward pointer, so they must be ordered
                // by start index.
                stoppageRanges.Sort((a, b) => a.start.CompareTo(b.start));
                Console.WriteLine($"[SPEED-WRITER] Built {stoppageRanges.Count} stoppage ranges for speed zeroing");
            }

            // 4. Write speed.bin with staircase pattern

            // Write RAW speed
            string outputRaw = Path.Combine(projectDirectory, "speed.bin");
            Console.WriteLine($"[SPEED-WRITER] Writing speed.bin with staircase pattern...");
            // The raw file is written before the smoothed one, so an exception during the smoothed
            // write leaves a finished speed.bin on disk while the method returns false.
            var statsRaw = await WriteSpeedFileStaircaseAsync(
                outputRaw, totalSamples, rawSpeedAtIndex, receiveIndex, stoppageRanges);

            _logger?.LogInformation(
                "[SPEED-WRITER] Wrote {Count:N0} speed samples to speed.bin (nonzero={NonZero:N0}, avg={Avg:F2} mph, max={Max:F2} mph)",
                statsRaw.TotalSamples, statsRaw.NonZeroCount, statsRaw.AvgSpeed, statsRaw.MaxSpeed);
            Console.WriteLine($"[SPEED-WRITER] SUCCESS: Wrote {statsRaw.TotalSamples:N0} speed samples to speed.bin");
            Console.WriteLine($"[SPEED-WRITER] Stats: nonzero={statsRaw.NonZeroCount:N0}, avg={statsRaw.AvgSpeed:F2} mph, max={statsRaw.MaxSpeed:F2} mph");

            // Write SMOOTHED speed
            if (smoothedSpeedAtIndex.Count > 0)
            {
                // Reached only when the smoothed map has points; otherwise this call does not
                // create or replace speed_smoothed.bin. The same receive index and stoppage ranges
                // are passed as for the raw file, so zeroed regions match in both files.
                string outputSmoothed = Path.Combine(projectDirectory, "speed_smoothed.bin");
                Console.WriteLine($"[SPEED-WRITER] Writing speed_smoothed.bin with staircase pattern...");
                var statsSmoothed = await WriteSpeedFileStaircaseAsync(
                    outputSmoothed, totalSamples, smoothedSpeedAtIndex, receiveIndex, stoppageRanges);

                Console.WriteLine($"[SPEED-WRITER] SUCCESS: Wrote {statsSmoothed.TotalSamples:N0} smoothed speed samples");
                Console.WriteLine($"[SPEED-WRITER] Smoothed stats: nonzero={statsSmoothed.NonZeroCount:N0}, avg={statsSmoothed.AvgSpeed:F2} mph, max={statsSmoothed.MaxSpeed:F2} mph");
            }

            return true;
        }
        catch (Exception ex)
        {
            // Every exception type is caught here, including file read and write errors, and is
            // reported through the false result.
            _logger?.LogError(ex, "[SPEED-WRITER] Error writing speed.bin: {Message}", ex.Message);
            Console.WriteLine($"[SPEED-WRITER] ERROR: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads all timestamps from timestamps.bin asynchronously.
    /// </summary>
    private async Task<long[]> ReadAllTimestampsAsync(string timestampPath, int totalSamples)
    {
        // The buffer holds the full file image. Buffer.BlockCopy reinterprets those bytes directly
        // as longs, so each tick value is read in the machine's native byte order.
        var timestamps = new long[totalSamples];

        await using var stream = new FileStream(timestampPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var buffer = new byte[totalSamples * 8];
        // A single read may return fewer bytes than asked, so reads repeat until the buffer is
        // full; a file that ends short of it is an error.
        await stream.ReadExactlyAsync(buffer);

        // Copy bytes to long array
        Buffer.BlockCopy(buffer, 0, timestamps, 0, buffer.Length);
        return timestamps;
    }

    /// <summary>
    /// Builds a mapping from absolute sample indices to speed values.
    /// PREFERS: Match segments that have speed in mph (real units)
    /// Fallback: Use segments with relative speed * 10.0 scaling
    /// </summary>
    private SortedDictionary<int, float> BuildWeldSpeedMapping(
        long[] allTimestamps,
        WeldBasedSpeedProfile speedProfile,
        List<DetectedWeld> welds,  // No longer needed, kept for compatibility
        bool useSmoothed = false,
        long timeCorrectionOffsetTicks = 0)
    {
        // Each segment contributes one entry, keyed by the sample nearest its end time. Its speed
        // is SpeedMph when positive, otherwise RelativeSpeed × 10 when positive, otherwise 0.
        var speedAtIndex = new SortedDictionary<int, float>();

        // Build list of (endTime, speed) from match segments
        var speedsByTime = new List<(long ticks, float speed)>();

        // These counts are null-safe: a null profile or null segment lists give 0, and the method
        // then returns an empty map.
        int smoothedCount = speedProfile?.SmoothedSpeedSegments?.Count ?? 0;
        int rawCount = speedProfile?.SpeedSegments?.Count ?? 0;
        Console.WriteLine($"[SPEED-WRITER] BuildWeldSpeedMapping: useSmoothed={useSmoothed}, smoothedCount={smoothedCount}, rawCount={rawCount}");

        // Use smoothed speed segments if requested and available, otherwise raw segments
        var segments = useSmoothed && smoothedCount > 0
            ? speedProfile.SmoothedSpeedSegments
            : speedProfile?.SpeedSegments;

        if (segments != null && segments.Count > 0)
        {
            Console.WriteLine($"[SPEED-WRITER] Using {segments.Count} {(useSmoothed ? "smoothed " : "raw ")}speed segments");

            // Check if segments have real units (mph) or relative speed
            bool hasRealUnits = segments.Any(s => s.SpeedMph.HasValue && s.SpeedMph.Value > 0);
            Console.WriteLine($"[SPEED-WRITER] Segments have real units (mph): {hasRealUnits}");

            // Entries are ordered by EndTime so that, when two segments snap to the same sample
            // index, the later segment's speed is the one kept.
            foreach (var segment in segments.OrderBy(s => s.EndTime))
            {
                float speedValue = 0;

                // PREFER SpeedMph (already in correct units, no scaling)
                if (segment.SpeedMph.HasValue && segment.SpeedMph.Value > 0)
                {
                    speedValue = (float)segment.SpeedMph.Value;
                }
                // Fallback: Use relative speed scaled by 10.0
                else if (segment.RelativeSpeed > 0)
                {
                    // e.g. a RelativeSpeed of 0.42 becomes 4.2. A segment with neither value
                    // positive still adds an entry with speed 0, which drops the staircase to zero
                    // from its index on.
                    speedValue = (float)(segment.RelativeSpeed * 10.0);
                }

                // The speed is keyed at the segment's end time, after the time correction shift.
                speedsByTime.Add((segment.EndTime.Ticks - timeCorrectionOffsetTicks, speedValue));
            }

            if (speedsByTime.Count > 0)
            {
                var speedSample = speedsByTime.Take(3).Select(x => $"{x.Item2:F2}");
                Console.WriteLine($"[SPEED-WRITER] First speeds: {string.Join(", ", speedSample)} {(hasRealUnits ? "mph" : "(relative)")}");
            }
        }

        // For each speed entry, find and record the sample index where it first applies
        // (No need to deduplicate consecutive same-speed values - let existing logic handle it)

        Console.WriteLine($"[SPEED-WRITER] Processing {speedsByTime.Count} {(useSmoothed ? "smoothed " : "")}speed entries");

        // Assigning by index means a duplicate index overwrites the earlier value. In the writer a
        // value stored at index k applies from sample k until the next key; e.g. {100: 3.5, 250:
        // 4.0} gives 0 for samples 0–99, 3.5 for 100–249 and 4.0 from 250 on.
        foreach (var (ticks, speed) in speedsByTime)
        {
            // Find closest sample index to this timestamp
            int sampleIdx = FindNearestIndex(allTimestamps, ticks);

            if (sampleIdx >= 0 && sampleIdx < allTimestamps.Length)
            {
                speedAtIndex[sampleIdx] = speed;
                if (speedAtIndex.Count <= 5)
                {
                    // A tick is 100 ns, so dividing by 10,000 gives milliseconds. Only the first
                    // five mapped entries are logged.
                    double timeDiff = Math.Abs(allTimestamps[sampleIdx] - ticks) / 10000.0; // ms
                    Console.WriteLine($"[SPEED-WRITER]   {(useSmoothed ? "SMOOTHED" : "RAW")} Weld -> index {sampleIdx}, speed={speed:F2} mph, time_diff={timeDiff:F2}ms, ticks={ticks}");
                }
            }
        }

        // This block is diagnostic only: it logs the first ten change indices and the nine gaps
        // between them.
        if (speedAtIndex.Count >= 10)
        {
            var first10Indices = speedAtIndex.Keys.Take(10).ToArray();
            var spacings = new List<int>();
            for (int i = 1; i < first10Indices.Length; i++)
            {
                spacings.Add(first10Indices[i] - first10Indices[i - 1]);
            }
            Console.WriteLine($"[SPEED-WRITER] {(useSmoothed ? "SMOOTHED" : "RAW")} First 10 indices: {string.Join(", ", first10Indices)}");
            Console.WriteLine($"[SPEED-WRITER] {(useSmoothed ? "SMOOTHED" : "RAW")} Index spacings: {string.Join(", ", spacings)}");
        }

        return speedAtIndex;
    }

    /// <summary>
    /// Fast binary search to find nearest timestamp index.
    /// </summary>
    private int FindNearestIndex(long[] timestamps, long targetTicks)
    {
        // -1 is returned only for an empty array; every other input yields an index in range,
        // because targets beyond either end clamp to the first or last sample.
        if (timestamps.Length == 0)
            return -1;

        // Binary search
        int left = 0, right = timestamps.Length - 1;

        // This is a lower-bound search for the first timestamp at or above the target, kept within
        // [left, right]. If every timestamp is smaller, it converges on the last index. E.g. in
        // [10, 20, 30], target 24 and target 100 both end with left = 2.
        while (left < right)
        {
            int mid = (left + right) / 2;
            if (timestamps[mid] < targetTicks)
                left = mid + 1;
            else
                right = mid;
        }

        // Check if the previous one is closer
        if (left > 0)
        {
            // The result is whichever neighbour is closer, and a tie keeps the later sample. E.g.
            // in [10, 20, 30], target 24 returns 1 (distance 4 beats 6), while target 25 returns 2
            // (5 equals 5).
            long diff1 = Math.Abs(timestamps[left] - targetTicks);
            long diff2 = Math.Abs(timestamps[left - 1] - targetTicks);
            if (diff2 < diff1)
                return left - 1;
        }

        return left;
    }

    /// <summary>
    /// Writes speed.bin with staircase pattern: keeps speed constant until next change point.
    /// </summary>
    private async Task<SpeedStats> WriteSpeedFileStaircaseAsync(
        string outputPath,
        int totalSamples,
        SortedDictionary<int, float> speedAtIndex,
        int? receiveIndex = null,
        List<(int start, int end)> stoppageRanges = null)
    {
        // Writes exactly totalSamples float32 values, 4 bytes each. Priority per sample: zero
        // before receiveIndex, then zero inside a stoppage, otherwise the speed of the last change
        // point at or before the sample.
        var stats = new SpeedStats { TotalSamples = totalSamples };

        await using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

        // Convert change points to sorted array for fast lookup
        var changeIndices = speedAtIndex.Keys.ToArray();
        int changeIdx = 0;
        // Samples before the first change point stay at 0.
        float currentSpeed = 0f;  // Start at 0

        var speedBuffer = new float[ChunkSize];
        int samplesWritten = 0;
        int stoppageIdx = 0;
        int stoppageCount = stoppageRanges?.Count ?? 0;

        while (samplesWritten < totalSamples)
        {
            int chunkSamples = Math.Min(ChunkSize, totalSamples - samplesWritten);

            // Fill chunk buffer with staircase pattern
            for (int i = 0; i < chunkSamples; i++)
            {
                int sampleIdx = samplesWritten + i;

                // Check if before receive time (no data received yet)
                if (receiveIndex.HasValue && sampleIdx < receiveIndex.Value)
                {
                    speedBuffer[i] = 0f;
                    continue;
                }

                // Advance stoppage pointer
                while (stoppageIdx < stoppageCount && sampleIdx > stoppageRanges![stoppageIdx].Item2)
                    stoppageIdx++;

                // Check if inside a stoppage range (machine stopped)
                if (stoppageIdx < stoppageCount &&
                    sampleIdx >= stoppageRanges![stoppageIdx].Item1 &&
                    sampleIdx <= stoppageRanges![stoppageIdx].Item2)
                {
                    speedBuffer[i] = 0f;
                    continue;
                }

                // Advance change index if we've reached a new change point
                while (changeIdx < changeIndices.Length && sampleIdx >= changeIndices[changeIdx])
                {
                    currentSpeed = speedAtIndex[changeIndices[changeIdx]];
                    changeIdx++;
                }
                // Only samples that reach this point feed the statistics, so zeroed receive and
                // stoppage samples never count as nonzero.
                speedBuffer[i] = currentSpeed;

                // Stats
                if (currentSpeed > 0)
                {
                    stats.NonZeroCount++;
                    stats.SpeedSum += currentSpeed;
                    if (currentSpeed > stats.MaxSpeed)
                        stats.MaxSpeed = currentSpeed;
                }
            }

            // Write chunk to file
            var chunkBytes = new byte[chunkSamples * 4];
            Buffer.BlockCopy(speedBuffer, 0, chunkBytes, 0, chunkBytes.Length);
            await outputStream.WriteAsync(chunkBytes, 0, chunkBytes.Length);

            samplesWritten += chunkSamples;

            // Since 10,000,000 is a multiple of ChunkSize, this logs every 100 full chunks. A
            // final partial chunk only logs if the total lands on such a multiple.
            if (samplesWritten % 10_000_000 == 0)
            {
                Console.WriteLine($"[SPEED-WRITER] Progress: {samplesWritten:N0}/{totalSamples:N0} samples");
            }
        }

        // The average is over nonzero samples only; e.g. samples 0, 0, 3 and 5 give NonZeroCount 2
        // and AvgSpeed 4, not 2.
        stats.AvgSpeed = stats.NonZeroCount > 0 ? stats.SpeedSum / stats.NonZeroCount : 0f;
        return stats;
    }

    /// <summary>
    /// Diagnostic method to analyze speed.bin and speed_smoothed.bin files
    /// to understand why smoothed charts don't show increased step count.
    /// </summary>
    public static void AnalyzeSpeedBinFiles(string projectDirectory)
    {
        // This method is static, works only from the files on disk and prints to the console
        // without returning anything.
        string speedPath = Path.Combine(projectDirectory, "speed.bin");
        string smoothedPath = Path.Combine(projectDirectory, "speed_smoothed.bin");

        if (!File.Exists(speedPath) || !File.Exists(smoothedPath))
        {
            Console.WriteLine($"[SPEED-ANALYZE] One or both speed files not found");
            return;
        }

        var speedFileInfo = new FileInfo(speedPath);
        var smoothedFileInfo = new FileInfo(smoothedPath);

        long speedSize = speedFileInfo.Length;
        long smoothedSize = smoothedFileInfo.Length;

        Console.WriteLine($"[SPEED-ANALYZE] speed.bin size: {speedSize:N0} bytes ({speedSize / 4:N0} floats)");
        Console.WriteLine($"[SPEED-ANALYZE] speed_smoothed.bin size: {smoothedSize:N0} bytes ({smoothedSize / 4:N0} floats)");

        // Read both files
        var rawValues = new List<(int index, float value)>();
        var smoothedValues = new List<(int index, float value)>();

        using (var speedStream = new FileStream(speedPath, FileMode.Open, FileAccess.Read))
        using (var speedReader = new BinaryReader(speedStream))
        using (var smoothedStream = new FileStream(smoothedPath, FileMode.Open, FileAccess.Read))
        using (var smoothedReader = new BinaryReader(smoothedStream))
        {
            // The sample count comes from speed.bin alone, and speed_smoothed.bin is read in
            // lockstep. BinaryReader.ReadSingle throws EndOfStreamException if the smoothed file
            // is shorter.
            int totalSamples = (int)(speedSize / 4);
            float prevRaw = float.NaN;
            float prevSmoothed = float.NaN;

            for (int i = 0; i < totalSamples; i++)
            {
                float raw = speedReader.ReadSingle();
                float smoothed = smoothedReader.ReadSingle();

                // Track unique change points (when value changes)
                if (float.IsNaN(prevRaw) || Math.Abs(raw - prevRaw) > 0.001f)
                {
                    rawValues.Add((i, raw));
                    prevRaw = raw;
                }

                if (float.IsNaN(prevSmoothed) || Math.Abs(smoothed - prevSmoothed) > 0.001f)
                {
                    smoothedValues.Add((i, smoothed));
                    prevSmoothed = smoothed;
                }
            }
        }

        Console.WriteLine($"[SPEED-ANALYZE] RAW change points: {rawValues.Count:N0}");
        Console.WriteLine($"[SPEED-ANALYZE] SMOOTHED change points: {smoothedValues.Count:N0}");

        // Show first 20 change points for comparison
        Console.WriteLine($"[SPEED-ANALYZE] First 20 RAW changes:");
        for (int i = 0; i < Math.Min(20, rawValues.Count); i++)
        {
            var (idx, val) = rawValues[i];
            Console.WriteLine($"  [{i}] index={idx:N0}, value={val:F2} mph");
        }

        Console.WriteLine($"[SPEED-ANALYZE] First 20 SMOOTHED changes:");
        for (int i = 0; i < Math.Min(20, smoothedValues.Count); i++)
        {
            var (idx, val) = smoothedValues[i];
            Console.WriteLine($"  [{i}] index={idx:N0}, value={val:F2} mph");
        }

        // Check if indices are identical
        int matchCount = 0;
        int mismatchCount = 0;
        int minCount = Math.Min(rawValues.Count, smoothedValues.Count);

        // Change points are compared by position in each list, so a single extra change in one
        // file shifts every later pair into a mismatch.
        for (int i = 0; i < minCount; i++)
        {
            if (rawValues[i].index == smoothedValues[i].index)
                matchCount++;
            else
            {
                mismatchCount++;
                if (mismatchCount <= 10)
                {
                    Console.WriteLine($"[SPEED-ANALYZE] MISMATCH at position {i}: raw index={rawValues[i].index}, smoothed index={smoothedValues[i].index}");
                }
            }
        }

        Console.WriteLine($"[SPEED-ANALYZE] Index comparison: {matchCount:N0} matches, {mismatchCount:N0} mismatches");

        // Calculate average spacing between change points
        if (rawValues.Count > 1)
        {
            var rawSpacings = new List<int>();
            // This covers at most the first 99 gaps, between change points 0 through 99.
            for (int i = 1; i < Math.Min(100, rawValues.Count); i++)
            {
                rawSpacings.Add(rawValues[i].index - rawValues[i-1].index);
            }
            Console.WriteLine($"[SPEED-ANALYZE] RAW avg spacing (first 100): {rawSpacings.Average():F1} samples");
        }

        if (smoothedValues.Count > 1)
        {
            var smoothedSpacings = new List<int>();
            for (int i = 1; i < Math.Min(100, smoothedValues.Count); i++)
            {
                smoothedSpacings.Add(smoothedValues[i].index - smoothedValues[i-1].index);
            }
            Console.WriteLine($"[SPEED-ANALYZE] SMOOTHED avg spacing (first 100): {smoothedSpacings.Average():F1} samples");
        }

        // Value distribution analysis
        var rawDistinctValues = rawValues.Select(v => Math.Round(v.value, 2)).Distinct().OrderBy(v => v).ToList();
        var smoothedDistinctValues = smoothedValues.Select(v => Math.Round(v.value, 2)).Distinct().OrderBy(v => v).ToList();

        Console.WriteLine($"[SPEED-ANALYZE] RAW distinct values: {rawDistinctValues.Count:N0}");
        Console.WriteLine($"[SPEED-ANALYZE] SMOOTHED distinct values: {smoothedDistinctValues.Count:N0}");

        // Show most common smoothed values
        var smoothedValueGroups = smoothedValues.GroupBy(v => Math.Round(v.value, 2))
                                                .OrderByDescending(g => g.Count())
                                                .Take(20)
                                                .ToList();

        Console.WriteLine($"[SPEED-ANALYZE] Top 20 most common SMOOTHED values:");
        foreach (var group in smoothedValueGroups)
        {
            Console.WriteLine($"  {group.Key:F2} mph: {group.Count():N0} occurrences ({100.0 * group.Count() / smoothedValues.Count:F1}%)");
        }

        // Simulate decimation with 3369x factor (common chart decimation)
        int totalSamplesTotal = (int)(speedSize / 4);
        int decimationFactor = 3369;  // Common factor for ~8000 point display
        // Ceiling keeps a partial last bin; e.g. 10,000,000 samples with factor 3369 give 2969
        // bins, the last holding 808 samples.
        int decimatedPoints = (int)Math.Ceiling(totalSamplesTotal / (double)decimationFactor);

        Console.WriteLine($"[SPEED-ANALYZE] Simulating {decimationFactor}x decimation ({totalSamplesTotal:N0} → {decimatedPoints:N0} points)...");

        // MAX decimation: for each bin, take the MAX value in that range
        int rawChangeCount = 0;
        int smoothedChangeCount = 0;
        float lastRawOut = float.NaN;
        float lastSmoothedOut = float.NaN;

        // Go through sample ranges
        int rawPtr = 0;
        int smoothedPtr = 0;

        for (int bin = 0; bin < decimatedPoints; bin++)
        {
            int startSample = bin * decimationFactor;
            int endSample = Math.Min(startSample + decimationFactor, totalSamplesTotal);

            // Find MAX raw value in this bin
            float rawMax = 0f;
            // Bins are visited in order, so this pointer only moves forward; it stops at the first
            // change point at or after the bin start.
            while (rawPtr < rawValues.Count && rawValues[rawPtr].index < startSample)
                rawPtr++;

            // The bin's maximum starts from the value of the last change point before startSample
            // (0 for the first bin). It then rises to any change point value inside the bin.
            float currentRawAtStart = rawPtr > 0 ? rawValues[rawPtr - 1].value : 0f;
            rawMax = currentRawAtStart;

            int testPtr2 = rawPtr;
            while (testPtr2 < rawValues.Count && rawValues[testPtr2].index < endSample)
            {
                if (rawValues[testPtr2].value > rawMax)
                    rawMax = rawValues[testPtr2].value;
                testPtr2++;
            }

            // Find MAX smoothed value in this bin
            float smoothedMax = 0f;
            while (smoothedPtr < smoothedValues.Count && smoothedValues[smoothedPtr].index < startSample)
                smoothedPtr++;

            float currentSmoothedAtStart = smoothedPtr > 0 ? smoothedValues[smoothedPtr - 1].value : 0f;
            smoothedMax = currentSmoothedAtStart;

            for (int testPtr3 = smoothedPtr; testPtr3 < smoothedValues.Count && smoothedValues[testPtr3].index < endSample; testPtr3++)
            {
                if (smoothedValues[testPtr3].value > smoothedMax)
                    smoothedMax = smoothedValues[testPtr3].value;
            }

            // Count changes
            if (float.IsNaN(lastRawOut) || Math.Abs(rawMax - lastRawOut) > 0.01f)
            {
                rawChangeCount++;
                lastRawOut = rawMax;
            }

            if (float.IsNaN(lastSmoothedOut) || Math.Abs(smoothedMax - lastSmoothedOut) > 0.01f)
            {
                smoothedChangeCount++;
                lastSmoothedOut = smoothedMax;
            }
        }

        Console.WriteLine($"[SPEED-ANALYZE] After decimation - RAW visible MAX changes: {rawChangeCount:N0}");
        Console.WriteLine($"[SPEED-ANALYZE] After decimation - SMOOTHED visible MAX changes: {smoothedChangeCount:N0}");
        Console.WriteLine($"[SPEED-ANALYZE] Ratio: {(double)rawChangeCount / smoothedChangeCount:F1}x");

        double expectedTimePerVisibleChange = 27000.0 / smoothedChangeCount;
        Console.WriteLine($"[SPEED-ANALYZE] Expected time between visible SMOOTHED changes: {expectedTimePerVisibleChange:F2} seconds");
    }

    /// <summary>
    /// Per-file totals from the writer: TotalSamples includes zeroed samples, and SpeedSum and
    /// MaxSpeed cover nonzero samples only.
    /// </summary>
    private class SpeedStats
    {
        public int TotalSamples { get; set; }
        public int NonZeroCount { get; set; }
        public float SpeedSum { get; set; }
        public float AvgSpeed { get; set; }
        public float MaxSpeed { get; set; }
    }
}
