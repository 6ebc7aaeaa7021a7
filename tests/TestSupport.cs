using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Services;

namespace PigViewAnalytics.Tests;

/// <summary>
/// Temp folders, raw logger files from the shared generator, and the project manager as the start builds it.
/// </summary>
internal static class TestSupport
{
    /// <summary>Everything a test run writes, deleted by the next run.</summary>
    private static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "pigview-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The user data folders (global settings, presets, calibrations) point into the run's temp
    /// folder.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
        {
            Directory.CreateDirectory(Path.Combine(RunFolder, "user", folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(RunFolder, "user", folder));
        }
        // Earlier runs' folders go first; a run cannot remove its own while its test host ends.
        foreach (var earlier in Directory.GetDirectories(Path.GetTempPath(), "pigview-tests-*").Where(d => d != RunFolder))
            Directory.Delete(earlier, true);
    }

    /// <summary>First packet of every generated run (the generator's default start, UTC).</summary>
    public static readonly DateTime RunStart = new(2024, 5, 1, 8, 0, 0);

    /// <summary>Packets in a two-minute run at 11.9 packets a second.</summary>
    public const int ShortRunPackets = 1428;

    private static readonly Lazy<string> shortRun = new(() => Generate(Path.Combine(TempDir(), "short.dat"), "--minutes", "2", "--stop-seconds", "10"));

    /// <summary>A two-minute run with three 10 s stops, written once per test run.</summary>
    public static string ShortRun => shortRun.Value;

    public static string TempDir()
    {
        var dir = Path.Combine(RunFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a synthetic raw logger run with ../shared/gen_pigdat.py.</summary>
    public static string Generate(string path, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { GeneratorPath(), path, "--quiet", "--no-truth" }.Concat(args))
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
        return path;
    }

    private static string GeneratorPath()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var file = Path.Combine(dir.FullName, "shared", "gen_pigdat.py");
            if (File.Exists(file))
                return file;
        }
        throw new FileNotFoundException("shared/gen_pigdat.py not found above " + AppContext.BaseDirectory);
    }

    public static ServiceProvider Services() => new ServiceCollection().AddLogging().BuildServiceProvider();

    public static BinaryProjectManager NewManager()
    {
        var services = Services();
        return new BinaryProjectManager(services.GetRequiredService<ILogger<BinaryProjectManager>>(), services);
    }

    /// <summary>A new project in a temp folder with the given raw files imported.</summary>
    public static async Task<BinaryProjectManager> ImportAsync(params string[] files)
    {
        var manager = NewManager();
        var folder = Path.Combine(TempDir(), "project");
        await manager.CreateNewProjectAsync("project", folder);
        await manager.AddFilesToProjectAsync(files);
        return manager;
    }

    public static long Count(string dataDirectory, string file, int bytesPerValue = 4) =>
        new FileInfo(Path.Combine(dataDirectory, file)).Length / bytesPerValue;
}
