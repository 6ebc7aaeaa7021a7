/*
 * Exercises the stored data of an imported two-minute run through BinaryDataStorage: decimated
 * overviews and zoom windows, the time-correction shift, trimming into a copy or in place,
 * integrity checks and statistics. It then covers the .pigdat route. There, BioFormatParser and
 * ProjectManager hold parsed channels in memory, and ChunkedFileProcessor writes the same file to
 * per-channel storage. That route also covers packets widened by extra channels and a file both
 * paths refuse. Expected counts come from ShortRunPackets at 40 high-rate and 10 medium-rate
 * samples per packet.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Parsers;
using PigViewAnalytics.Core.Services;
using PigViewAnalytics.Core.Storage;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>Overview and zoom, trim, integrity and time correction, the .pigdat path.</summary>
public class StorageTests
{
    /// <summary>
    /// 120 s is the nominal length of the generated run; the last samples fall just before it.
    /// </summary>
    private static readonly DateTime RunEnd = RunStart.AddSeconds(120);

    [Fact]
    public async Task OverviewAndZoomCoverTheRecording()
    {
        var manager = await ImportAsync(ShortRun);

        var overview = await manager.GetOverviewDataAsync();
        Assert.Contains(SensorType.AccelerometerX, overview.Keys);
        Assert.Contains(SensorType.Temperature, overview.Keys);
        var accel = overview[SensorType.AccelerometerX];
        // 57120 high-rate samples are reduced to between 3000 and 4000 overview points.
        Assert.True(accel.Count is > 3000 and <= 4000);
        Assert.InRange(new DateTime(accel.Timestamps[^1]), RunStart.AddSeconds(118), RunEnd);

        // The pig stands still in the launcher for the first 10 s, with 1 g on Z.
        var zoom = await manager.GetBinaryDataStorage()!.CalculateZoomDataAsync(SensorType.AccelerometerZ, RunStart.AddSeconds(3), RunStart.AddSeconds(4), 4000);
        // A one-second window holds about 476 samples, which is returned without decimation.
        Assert.True(zoom.IsRawData);
        Assert.InRange(zoom.Data.Count, 400, 600);
        Assert.All(zoom.Data.MaxValues, v => Assert.InRange(v, 0.5f, 1.5f));
    }

    [Fact]
    public async Task ZoomThatCannotWidenPastTheFileEndsHasNoEmptyBins()
    {
        var manager = await ImportAsync(ShortRun);
        // 57120 samples in 40000 bins: factor 2, and the range cannot grow to 80000 samples.
        var zoom = await manager.GetBinaryDataStorage()!.CalculateZoomDataAsync(SensorType.AccelerometerZ, RunStart, RunEnd, 40000);

        // Decimating by 2 gives 57120 / 2 = 28560 points, ShortRunPackets * 20, with every min and
        // max within ±30.
        Assert.Equal(2, zoom.DecimationFactor);
        Assert.Equal(ShortRunPackets * 20, zoom.Data.Count);
        Assert.All(zoom.Data.MaxValues, v => Assert.InRange(v, -30f, 30f));
        Assert.All(zoom.Data.MinValues, v => Assert.InRange(v, -30f, 30f));
    }

    [Fact]
    public async Task UndecimatedMediumRateOverviewUsesItsOwnTimesAndTheTimeCorrection()
    {
        var manager = await ImportAsync(ShortRun);
        // The correction is given in ticks and shifts every returned timestamp by one hour.
        manager.UpdateTimeCorrection(TimeSpan.FromHours(1).Ticks);

        var temperature = await manager.GetBinaryDataStorage()!.GetOverviewDataAsync(SensorType.Temperature, 20000);

        // 14280 temperature samples fit within 20000 points, so they come back undecimated, each
        // on its own medium-rate time.
        Assert.False(temperature.IsDecimated);
        Assert.Equal(ShortRunPackets * 10, temperature.Count);
        Assert.Equal(RunStart.AddHours(1), new DateTime(temperature.Timestamps[0]));
        Assert.InRange(new DateTime(temperature.Timestamps[^1]), RunEnd.AddHours(1).AddSeconds(-2), RunEnd.AddHours(1));
    }

    [Fact]
    public async Task TrimRightAfterImportCopiesTheRangeAndReportsTheOriginalOne()
    {
        var manager = await ImportAsync(ShortRun);
        var storage = manager.GetBinaryDataStorage()!;
        var data = manager.CurrentBinaryProject!.DataDirectory;
        var (from, to) = (RunStart.AddSeconds(30), RunStart.AddSeconds(60));

        // 30 s of a roughly 120 s recording is a quarter, so the estimate must lie between a fifth
        // and a third of the original size.
        var estimate = await storage.EstimateTrimAsync(from, to);
        Assert.True(estimate.IsValid);
        Assert.InRange(estimate.EstimatedTrimmedSizeBytes, estimate.OriginalSizeBytes / 5, estimate.OriginalSizeBytes / 3);

        // Trimming into another folder writes the range there and leaves the project data alone.
        // Pressure keeps its 1:4 ratio to the high-rate channels.
        var copy = await storage.TrimProjectAsync(from, to, Path.Combine(TempDir(), "data"));
        Assert.False(copy.IsInPlace);
        Assert.Equal(copy.TrimmedSampleCount, Count(copy.OutputDirectory, "accel_x.bin"));
        Assert.Equal(copy.TrimmedSampleCount / 4, Count(copy.OutputDirectory, "pressure.bin"));

        // Passing the project's own data folder trims in place, and the result still reports the
        // untrimmed start and end.
        var inPlace = await storage.TrimProjectAsync(from, to, data);
        Assert.True(inPlace.IsInPlace);
        Assert.Equal(RunStart, inPlace.OriginalStartTime);
        Assert.Equal(RunStart.AddSeconds(119), inPlace.OriginalEndTime);
        // The trimmed start is only required to lie within a second of the requested one.
        Assert.InRange(inPlace.TrimmedStartTime, from.AddSeconds(-1), from.AddSeconds(1));
        Assert.Equal(inPlace.TrimmedSampleCount, Count(data, "timestamps.bin", 8));
    }

    [Fact]
    public async Task TrimOutsideTheRecordingIsRefused()
    {
        var storage = (await ImportAsync(ShortRun)).GetBinaryDataStorage()!;
        // A range an hour past the end of the recording is invalid to estimate and throws when
        // trimmed.
        Assert.False((await storage.EstimateTrimAsync(RunEnd.AddHours(1), RunEnd.AddHours(2))).IsValid);
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.TrimProjectAsync(RunEnd.AddHours(1), RunEnd.AddHours(2), TempDir()));
    }

    [Fact]
    public async Task IntegrityStatisticsAndSavedTimeCorrection()
    {
        var manager = await ImportAsync(ShortRun);
        var diagnostics = await manager.GetBinaryDataStorage()!.VerifyProjectIntegrityAsync();
        // Every channel file lines up with the timestamp file, and pressure is listed at the
        // medium rate.
        Assert.False(diagnostics.HasMisalignment);
        Assert.Equal(ShortRunPackets * 40, diagnostics.TimestampCount);
        Assert.Contains(diagnostics.SensorFiles, f => f.FileName == "pressure.bin" && f.RateType.StartsWith("Medium"));

        // The statistics count the one imported file and a duration of 119 s.
        var statistics = await new VisualizationDataService(NullLogger<VisualizationDataService>.Instance, manager).GetProjectStatisticsAsync();
        Assert.Equal(1, statistics!.TotalFiles);
        Assert.Equal(TimeSpan.FromSeconds(119), statistics.TotalDuration);

        // The minus-two-hour correction is saved with the project and applied by a fresh manager
        // that loads it.
        manager.UpdateTimeCorrection(TimeSpan.FromHours(-2).Ticks);
        await manager.SaveProjectAsync();
        var reloaded = NewManager();
        await reloaded.LoadProjectAsync(manager.CurrentBinaryProject!.FilePath);
        var zoom = await reloaded.GetBinaryDataStorage()!.CalculateZoomDataAsync(SensorType.AccelerometerX, RunStart.AddHours(-2), RunEnd.AddHours(-2), 1000);
        Assert.Equal(RunStart.AddHours(-2), new DateTime(zoom.Data.Timestamps[0]));
        // The uncorrected window no longer holds any samples.
        Assert.Equal(0, (await reloaded.GetBinaryDataStorage()!.CalculateZoomDataAsync(SensorType.AccelerometerX, RunStart, RunEnd, 1000)).Data.Count);
    }

    [Fact]
    public async Task PigdatFileIsParsedIntoTheInMemoryProjectAndIntoChunkedStorage()
    {
        var folder = TempDir();
        var pigdat = Path.Combine(folder, "run.pigdat");
        // The generated raw run is used unchanged under the .pigdat extension.
        File.Copy(ShortRun, pigdat);

        var header = await new PigDataHeaderReader(NullLogger<PigDataHeaderReader>.Instance).ReadHeaderAsync(pigdat);
        Assert.Equal(6, header!.Version);
        // The enabled sensors read from the header include the gyroscope and low-range pressure.
        var sensors = new PigDataHeaderReader(NullLogger<PigDataHeaderReader>.Instance).GetEnabledSensors(header);
        Assert.Contains(SensorType.GyroscopeZ, sensors);
        Assert.Contains(SensorType.PressureLowRange, sensors);

        // ProjectManager with BioFormatParser is the route that keeps parsed data in memory.
        var manager = new ProjectManager(new BioFormatParser(NullLogger<BioFormatParser>.Instance), NullLogger<ProjectManager>.Instance);
        await manager.CreateNewProjectAsync("memory", Path.Combine(folder, "memory"));
        var added = await manager.AddFilesToProjectAsync(new[] { pigdat });
        Assert.Single(added);
        // Six channels at 40 samples per packet plus 20 more per packet give the total.
        Assert.Equal(ShortRunPackets * 40 * 6 + ShortRunPackets * 20, added[0].Data.TotalDataPoints);
        Assert.Equal(1, manager.GetProjectStatistics().TotalFiles);

        var storage = new BinaryDataStorage(Path.Combine(folder, "chunked"), NullLogger<BinaryDataStorage>.Instance);
        // ChunkedFileProcessor writes the same file into per-channel binary files at the full
        // high-rate count.
        await new ChunkedFileProcessor(NullLogger<ChunkedFileProcessor>.Instance).ProcessFileAsync(pigdat, storage);
        Assert.Equal(ShortRunPackets * 40, Count(Path.Combine(folder, "chunked"), "accel_x.bin"));
    }

    [Fact]
    public async Task FileStatusAndConsistencyComeFromTheParsedChannels()
    {
        var parser = new BioFormatParser(NullLogger<BioFormatParser>.Instance);
        var full = await parser.ParseFileAsync(ShortRun);
        // The file is parsed twice so the second result can be altered without touching the first.
        var noGyro = await parser.ParseFileAsync(ShortRun);
        noGyro.FilePath = "/elsewhere/no-gyro.pigdat";
        noGyro.Data.GyroX.Clear();
        noGyro.Data.GyroY.Clear();
        noGyro.Data.GyroZ.Clear();
        var service = new VisualizationDataService(NullLogger<VisualizationDataService>.Instance, NewManager());

        var status = await service.GetFileProcessingStatusAsync(new[] { full, noGyro });
        // Status is keyed by file path. Clearing the three gyroscope lists drops the sensor count
        // from 8 to 5.
        Assert.Equal(8, status[ShortRun].SensorCount);
        Assert.Equal(5, status[noGyro.FilePath].SensorCount);
        Assert.True(status[ShortRun].IsProcessed);

        Assert.True((await service.CheckFileConsistencyAsync(new[] { full, full })).IsConsistent);
        var mixed = await service.CheckFileConsistencyAsync(new[] { full, noGyro });
        Assert.False(mixed.IsConsistent);
        // Only the file missing gyroscope data is listed as inconsistent.
        Assert.Equal(new[] { noGyro.FilePath }, mixed.InconsistentFiles);
        Assert.Equal("No Project Loaded", (await service.GetProjectStatisticsAsync())!.ProjectName);
    }

    [Fact]
    public async Task SecondPressureAndGeometryChannelsReachTheParsedData()
    {
        // The header's bitmaps also enable pressure channel 2 (medium 0x02) and geometry (high
        // 0x100), so each packet carries 10 more samples after pressure and 40 after the gyroscope.
        var raw = File.ReadAllBytes(ShortRun);
        var file = new List<byte>(raw[..55]);
        file[33] |= 0x01;
        file[38] |= 0x02;
        // Each 530-byte packet gets 20 zero bytes after its first 50 and 80 more at its end,
        // growing it to 630 bytes. A partial packet at the end of the file is dropped.
        for (int offset = 55; offset + 530 <= raw.Length; offset += 530)
            file.AddRange([.. raw[offset..(offset + 50)], .. new byte[20], .. raw[(offset + 50)..(offset + 530)], .. new byte[80]]);
        var path = Path.Combine(TempDir(), "extra.pigdat");
        File.WriteAllBytes(path, file.ToArray());

        var parsed = await new BioFormatParser(NullLogger<BioFormatParser>.Instance).ParseFileAsync(path);
        Assert.False(parsed.HasErrors);
        // Both new channels have full per-packet counts, so every widened packet was read.
        Assert.Equal(ShortRunPackets * 10, parsed.Data.PressureChannel2.Count);
        Assert.Equal(ShortRunPackets * 40, parsed.Data.GeometrySensor.Count);
    }

    [Fact]
    public async Task UnreadablePigdatFileIsRefusedByBothPaths()
    {
        var folder = TempDir();
        var bad = Path.Combine(folder, "bad.pigdat");
        // A file of 600 zero bytes is refused by both the in-memory and the chunked path.
        File.WriteAllBytes(bad, new byte[600]);

        var manager = new ProjectManager(new BioFormatParser(NullLogger<BioFormatParser>.Instance), NullLogger<ProjectManager>.Instance);
        await manager.CreateNewProjectAsync("memory", Path.Combine(folder, "memory"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddFilesToProjectAsync(new[] { bad }));
        // The failed add leaves the project with no files.
        Assert.Empty(manager.CurrentProject!.Files);

        var storage = new BinaryDataStorage(Path.Combine(folder, "chunked"), NullLogger<BinaryDataStorage>.Instance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ChunkedFileProcessor(NullLogger<ChunkedFileProcessor>.Instance).ProcessFileAsync(bad, storage));
    }
}
