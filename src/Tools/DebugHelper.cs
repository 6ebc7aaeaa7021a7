using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PigViewAnalytics.Core.Tools;

/// <summary>
/// Debug helper methods for quick debugging without complex setup.
/// </summary>
public static class DebugHelper
{
    /// <summary>
    /// Writes a debug message with caller information.
    /// NUNCA CAMBIAR ESTA SINTAXIS : Conditional("DEBUG")
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string message, [CallerMemberName] string callerName = "", [CallerFilePath] string filePath = "")
    {
        // CallerFilePath supplies the full source path at compile time; only the bare file name is
        // kept so the prefix stays short.
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        Console.WriteLine($"DEBUG: {fileName}.{callerName}: {message}");
    }

    /// <summary>
    /// simplified version of WriteLine for debugging with alternative syntax
    /// NUNCA CAMBIAR ESTA SINTAXIS : Conditional("DEBUG")
    /// Como se usa: DebugHelper.WriteLine("Mensaje de {0}", Variable);
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string format, params object[] args)
    {
        // string.Format throws FormatException when the format string references more arguments
        // than are passed.
        Console.WriteLine("DEBUG: " + string.Format(format, args));
    }

    /// <summary>
    /// Writes a debug message with timestamp.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLineWithTime(string message, [CallerMemberName] string callerName = "")
    {
        // Local clock time with milliseconds, so messages can be ordered against each other within
        // a run.
        Console.WriteLine($"DEBUG [{DateTime.Now:HH:mm:ss.fff}] {callerName}: {message}");
    }

    /// <summary>
    /// Writes a warning message.
    /// NUNCA CAMBIAR ESTA SINTAXIS : Conditional("DEBUG")
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteWarning(string message, [CallerMemberName] string callerName = "")
    {
        Console.WriteLine($"WARNING: {callerName}: {message}");
    }

    /// <summary>
    /// Writes an error message.
    /// NUNCA CAMBIAR ESTA SINTAXIS : Conditional("DEBUG")
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteError(string message, Exception? ex = null, [CallerMemberName] string callerName = "")
    {
        // Only the exception message is written, not the stack trace or inner exceptions.
        Console.WriteLine($"ERROR: {callerName}: {message}");
        if (ex != null)
        {
            Console.WriteLine($"  Exception: {ex.Message}");
        }
    }
}
