/*
 * Exercises the project lifecycle and raw logger import through one project manager per test. Each
 * test builds its manager with TestSupport helpers (NewManager, ImportAsync, Generate), then
 * checks the files written under the project's data directory and the metadata read back through
 * BinaryDataStorage. Sample counts are checked against ShortRunPackets, so each assertion ties the
 * stored length to the number of packets in the short test run.
 */
using PigViewAnalytics.Core.Analysis;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Services;
using PigViewAnalytics.Core.Storage;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>Create, load, save and close a project; import raw logger files.</summary>
public class ProjectTests
{
    [Fact]
    public async Task CreatedProjectIsSavedClosedAndLoadedAgain()
    {
        // The project name contains a space, so the expected file names show that the name is used
        // as written for the .pigproj file.
        var folder = Path.Combine(TempDir(), "Run 7");
        var manager = NewManager();
        await manager.CreateNewProjectAsync("Run 7", folder);
        Assert.True(File.Exists(Path.Combine(folder, "Run 7.pigproj")));
        Assert.True(File.Exists(Path.Combine(folder, "project_metadata.json")));

        // Closing clears CurrentProject, so the load that follows has to rebuild the project from
        // disk rather than reuse the object already in memory.
        manager.CloseProject();
        Assert.Null(manager.CurrentProject);

        var loaded = await manager.LoadProjectAsync(Path.Combine(folder, "Run 7.pigproj"));
        Assert.Equal("Run 7", loaded.Name);
        Assert.Equal("3.0", loaded.Version);
        // UnitConfigurations must be filled in by the load itself, because the binary project
        // object was dropped by CloseProject.
        Assert.NotEmpty(manager.CurrentBinaryProject!.UnitConfigurations);
    }

    [Fact]
    public async Task ProjectMovedToAnotherFolderIsSavedWhereItWasLoaded()
    {
        var parent = TempDir();
        var manager = NewManager();
        await manager.CreateNewProjectAsync("moved", Path.Combine(parent, "before"));
        manager.CloseProject();
        // The folder is moved while no project is open, so the only path the manager can know
        // afterwards is the one passed to LoadProjectAsync.
        Directory.Move(Path.Combine(parent, "before"), Path.Combine(parent, "after"));

        await manager.LoadProjectAsync(Path.Combine(parent, "after", "moved.pigproj"));
        // SaveProjectAsync must write to the loaded location; if it used a path stored at creation
        // it would recreate the "before" folder, which the next assertion rules out.
        await manager.SaveProjectAsync();

        Assert.False(Directory.Exists(Path.Combine(parent, "before")));
        Assert.Contains("after", File.ReadAllText(Path.Combine(parent, "after", "moved.pigproj")));
    }

    [Fact]
    public async Task ImportWritesEveryChannelAndTheProjectMetadata()
    {
        var manager = await ImportAsync(ShortRun);
        var data = manager.CurrentBinaryProject!.DataDirectory;

        // Each packet yields 40 high-rate samples per channel and 10 medium-rate samples.
        // Timestamps are counted with the extra argument 8 and the other channels with Count's
        // default.
        Assert.Equal(ShortRunPackets * 40, Count(data, "timestamps.bin", 8));
        foreach (var file in new[] { "accel_x.bin", "gyro_z.bin", "accel_y_filtered.bin", "tilt_angle.bin" })
            Assert.Equal(ShortRunPackets * 40, Count(data, file));
        Assert.Equal(ShortRunPackets * 10, Count(data, "pressure.bin"));
        Assert.Equal(ShortRunPackets * 10, Count(data, "temperature.bin"));

        // The import writes data/metadata.json itself, in Hz and with the recording's range.
        var metadata = await new BinaryDataStorage(data, new FakeLogger<BinaryDataStorage>()).LoadMetadataAsync();
        Assert.NotNull(metadata);
        // The 4:1 ratio of high to medium samples per packet matches 476 Hz against the 119 Hz
        // checked in the two-file test (476 / 4 = 119).
        Assert.Equal(476, metadata!.HighSampleRate);
        Assert.Equal(RunStart, metadata.StartTime);
        Assert.Equal(RunStart.AddSeconds(119), metadata.EndTime);
    }

    [Fact]
    public async Task MediumRateChannelLeftOutOfTheBitmapIsNotStored()
    {
        // Medium bitmap 0x01: pressure without temperature, though each packet still carries both.
        var raw = File.ReadAllBytes(ShortRun);
        // The packets are left unchanged, so any missing temperature file must come from the
        // bitmap and not from missing bytes.
        raw[38] = 0x01;
        var path = Path.Combine(TempDir(), "pressure-only.dat");
        File.WriteAllBytes(path, raw);

        var data = (await ImportAsync(path)).CurrentBinaryProject!.DataDirectory;
        Assert.Equal(ShortRunPackets * 10, Count(data, "pressure.bin"));
        Assert.False(File.Exists(Path.Combine(data, "temperature.bin")));
    }

    [Fact]
    public async Task ReloadingOrAddingAnImportedFileAgainStoresItsSamplesOnce()
    {
        var manager = await ImportAsync(ShortRun);
        var file = await manager.GetFileDataAsync(ShortRun);

        // Reloading must return the same total as the first import, so a reload replaces the
        // stored samples rather than appending them a second time.
        Assert.Equal(file!.Data.TotalDataPoints, (await manager.ReloadFileAsync(file))!.Data.TotalDataPoints);
        // Adding a path that is already in the project returns no newly added files and leaves
        // exactly one source file.
        Assert.Empty(await manager.AddFilesToProjectAsync(new[] { ShortRun }));
        Assert.Single(manager.CurrentBinaryProject!.SourceFiles);
        // The timestamp count still equals one copy of the run after the reload and the repeated
        // add.
        Assert.Equal(ShortRunPackets * 40, Count(manager.CurrentBinaryProject!.DataDirectory, "timestamps.bin", 8));
    }

    [Fact]
    public async Task ImportResyncsOneByteAtATimeAfterJunk()
    {
        var file = Generate(Path.Combine(TempDir(), "junk.dat"), "--minutes", "2", "--stop-seconds", "10", "--corrupt-after", "100", "--junk", "2");
        var manager = await ImportAsync(file);
        // The junk-laden file is expected to yield the same timestamp count as the clean short
        // run.
        Assert.Equal(ShortRunPackets * 40, Count(manager.CurrentBinaryProject!.DataDirectory, "timestamps.bin", 8));
    }

    [Fact]
    public async Task TwoFilesAreJoinedAndTheRegeneratedMetadataCoversBoth()
    {
        var first = Generate(Path.Combine(TempDir(), "split.dat"), "--minutes", "2", "--stop-seconds", "10", "--files", "2");
        // The generator splits the run into numbered parts, and importing both must give the same
        // count as the single-file run.
        var manager = await ImportAsync(first + ".001", first + ".002");
        var data = manager.CurrentBinaryProject!.DataDirectory;
        Assert.Equal(ShortRunPackets * 40, Count(data, "timestamps.bin", 8));

        // The overview regenerates metadata.json, since the import left derived channels out of it.
        await manager.GetOverviewDataAsync();
        var metadata = (await new BinaryDataStorage(data, new FakeLogger<BinaryDataStorage>()).LoadMetadataAsync())!;
        Assert.Contains(SensorType.TiltAngle, metadata.Sensors);
        Assert.Equal(476, metadata.HighSampleRate);
        Assert.Equal(119, metadata.MediumSampleRate);
        Assert.Equal(RunStart, metadata.StartTime);
        Assert.Equal(RunStart.AddSeconds(119), metadata.EndTime);
    }

    [Fact]
    public async Task AddingFilesDropsChannelsDerivedFromTheOldData()
    {
        var first = Generate(Path.Combine(TempDir(), "split.dat"), "--minutes", "2", "--stop-seconds", "10", "--files", "2");
        var manager = await ImportAsync(first + ".001");
        var data = manager.CurrentBinaryProject!.DataDirectory;
        var storage = manager.GetBinaryDataStorage()!;
        // Filtered gyro and high-pass accel channels are written from the first part's data only,
        // before the second part is appended.
        await new GyroFilterProcessor(new FakeLogger<GyroFilterProcessor>()).ProcessFilteredGyroAsync(storage, data);
        await new AccelHighPassProcessor(new FakeLogger<AccelHighPassProcessor>()).ProcessHighPassAccelAsync(storage, data);
        Assert.True(File.Exists(Path.Combine(data, "gyro_x_filtered.bin")));

        await manager.AddFilesToProjectAsync(new[] { first + ".002" });

        // Once new samples are appended, the derived files are removed because they no longer
        // match the combined channels.
        Assert.False(File.Exists(Path.Combine(data, "gyro_x_filtered.bin")));
        Assert.False(File.Exists(Path.Combine(data, "accel_z_highpass.bin")));
    }

    [Fact]
    public async Task HighPassChannelsAreFoundWhenTheMetadataIsRebuilt()
    {
        var manager = await ImportAsync(ShortRun);
        var data = manager.CurrentBinaryProject!.DataDirectory;
        await new AccelHighPassProcessor(new FakeLogger<AccelHighPassProcessor>()).ProcessHighPassAccelAsync(manager.GetBinaryDataStorage()!, data);
        // With the unit configuration for the high-pass channel removed, the overview can only
        // include it if rebuilding the metadata finds the channel again.
        manager.CurrentBinaryProject.UnitConfigurations.Remove(SensorType.AccelerometerXHighPass);

        var overview = await manager.GetOverviewDataAsync();

        Assert.Contains(SensorType.AccelerometerXHighPass, overview.Keys);
    }

    [Fact]
    public async Task ProjectCallsRefuseMissingProjectsFoldersAndNames()
    {
        var manager = NewManager();
        // With no project open, adding files and requesting the overview both throw
        // InvalidOperationException rather than returning empty results.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddFilesToProjectAsync(new[] { ShortRun }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.GetOverviewDataAsync());
        await Assert.ThrowsAsync<FileNotFoundException>(() => manager.LoadProjectAsync(Path.Combine(TempDir(), "none.pigproj")));
        // A name made only of whitespace is rejected just like an empty folder path.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.CreateNewProjectAsync(" ", TempDir()));
        await Assert.ThrowsAsync<ArgumentException>(() => manager.CreateNewProjectAsync("p", ""));
        // Statistics are still returned without a project, carrying a placeholder name instead of
        // throwing.
        Assert.Equal("No Project Loaded", manager.GetProjectStatistics().ProjectName);
    }

    [Fact]
    public async Task MissingFileFailsTheImportAfterTheOthersAreDone()
    {
        var manager = NewManager();
        await manager.CreateNewProjectAsync("p", Path.Combine(TempDir(), "p"));
        // The missing path comes after a valid file, and the error names only its file name, not
        // the full path.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddFilesToProjectAsync(new[] { ShortRun, "/nonexistent/x.dat" }));
        Assert.Contains("File not found: x.dat", error.Message);
        // The valid file's samples are stored even though the call throws, so the failure is
        // raised only after the other files are imported.
        Assert.Equal(ShortRunPackets * 40, Count(manager.CurrentBinaryProject!.DataDirectory, "timestamps.bin", 8));
    }
}
