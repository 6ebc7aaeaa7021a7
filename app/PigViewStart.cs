using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Services;

namespace PigViewAnalytics.App;

/// <summary>
/// The start: creates or loads the project in a folder, imports raw logger files, analyses the
/// recording and writes the HTML report.
/// Usage: PigViewAnalytics &lt;project folder&gt; [&lt;raw logger file&gt;...]
/// </summary>
public static class PigViewStart
{
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        if (args.Length == 0)
        {
            output.WriteLine("usage: PigViewAnalytics <project folder> [<raw logger file>...]");
            return 2;
        }

        var folder = Path.GetFullPath(args[0]);
        var files = args.Skip(1).Select(Path.GetFullPath).ToList();
        using var services = new ServiceCollection()
            .AddLogging(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Warning))
            .BuildServiceProvider();
        var manager = new BinaryProjectManager(services.GetRequiredService<ILogger<BinaryProjectManager>>(), services);

        try
        {
            var projectFile = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pigproj").FirstOrDefault() : null;
            if (projectFile != null)
                await manager.LoadProjectAsync(projectFile);
            else if (files.Count > 0)
                await manager.CreateNewProjectAsync(Path.GetFileName(folder), folder);
            else
            {
                output.WriteLine($"No project in {folder}; give raw logger files to create one.");
                return 1;
            }
            output.WriteLine($"Project {manager.CurrentBinaryProject!.Name} in {folder}");

            if (files.Count > 0)
            {
                manager.FileProcessingProgress += (_, p) => output.WriteLine($"  {p.FileName}: {p.ProgressPercent:F0}% ({p.PacketsProcessed} packets)");
                var added = await manager.AddFilesToProjectAsync(files);
                output.WriteLine($"Imported {added.Count} file(s), {added.Sum(f => f.Data.TotalDataPoints):N0} samples");
            }
        }
        catch (Exception ex)
        {
            output.WriteLine($"Error: {ex.Message.Split('\n')[0]} {ex.Message.Split('\n').Skip(1).FirstOrDefault()}".TrimEnd());
            return 1;
        }

        var overview = await manager.GetOverviewDataAsync();
        var project = manager.CurrentBinaryProject!;
        var metadata = project.ProcessedMetadata.Values;
        if (metadata.Count > 0)
            output.WriteLine($"Recording: {metadata.Min(m => m.StartTime):yyyy-MM-dd HH:mm:ss} to {metadata.Max(m => m.EndTime):yyyy-MM-dd HH:mm:ss} UTC, {project.SourceFiles.Count} source file(s)");
        output.WriteLine($"Channels: {string.Join(", ", overview.Select(o => $"{o.Key} ({o.Value.Count} points)"))}");
        return 0;
    }
}
