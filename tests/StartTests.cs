/*
 * Runs PigViewStart.RunAsync the way the command line does, collects its output in a StringWriter,
 * and checks exit codes and report lines. A folder plus raw files creates the project and imports
 * them; a folder alone reopens the project. Bad input ends with exit code 2 for usage or 1 for
 * failures.
 */
using PigViewAnalytics.App;
using static PigViewAnalytics.Tests.TestSupport;

namespace PigViewAnalytics.Tests;

/// <summary>The start, as `dotnet run --project app` runs it.</summary>
[Collection("user settings")]
public class StartTests
{
    [Fact]
    public async Task StartImportsTwoFilesWritesTheReportAndLoadsTheProjectAgain()
    {
        var first = Generate(Path.Combine(TempDir(), "split.dat"), "--minutes", "2", "--stop-seconds", "10", "--files", "2");
        var folder = Path.Combine(TempDir(), "Line 4");

        var output = new StringWriter();
        // The two parts are passed in reverse order, yet the recording range below still covers
        // the full two minutes.
        Assert.Equal(0, await PigViewStart.RunAsync(new[] { folder, first + ".002", first + ".001" }, output));
        var text = output.ToString();
        Assert.Contains($"Project Line 4 in {folder}", text);
        Assert.Contains("Imported 2 file(s)", text);
        Assert.Contains("Recording: 2024-05-01 08:00:00 to 2024-05-01 08:01:59 UTC, 2 source file(s)", text);
        Assert.Contains("Channels: AccelerometerX", text);
        Assert.Contains("Stoppages: ", text);
        // The report path is the text after "Report: " up to the first " (" on the one line that
        // starts that way.
        var report = text.Split('\n').Single(l => l.StartsWith("Report: "))["Report: ".Length..].Split(" (")[0];
        Assert.True(File.Exists(report));
        Assert.StartsWith(Path.Combine(folder, "Reports"), report);

        output = new StringWriter();
        // The second run names only the folder. It loads the existing project, imports nothing,
        // and reports the same recording.
        Assert.Equal(0, await PigViewStart.RunAsync(new[] { folder }, output));
        Assert.DoesNotContain("Imported", output.ToString());
        Assert.Contains("Recording: 2024-05-01 08:00:00 to 2024-05-01 08:01:59 UTC, 2 source file(s)", output.ToString());
    }

    [Fact]
    public async Task BadArgumentsAndFailedImportsEndWithOneLineAndAnErrorCode()
    {
        var output = new StringWriter();
        // No arguments is a usage error, exit code 2. A folder with no project and no files, or a
        // failed import, exits with 1.
        Assert.Equal(2, await PigViewStart.RunAsync(Array.Empty<string>(), output));
        Assert.StartsWith("usage: ", output.ToString());

        output = new StringWriter();
        Assert.Equal(1, await PigViewStart.RunAsync(new[] { TempDir() }, output));
        Assert.Contains("give raw logger files to create one", output.ToString());

        output = new StringWriter();
        Assert.Equal(1, await PigViewStart.RunAsync(new[] { Path.Combine(TempDir(), "p"), "/nonexistent/run.dat" }, output));
        // The output ends on the import error line, which gives only the missing file's name.
        Assert.EndsWith("Error: Failed to add files: File not found: run.dat" + Environment.NewLine, output.ToString());
    }
}
