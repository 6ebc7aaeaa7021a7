/*
 * Holds one file's processing progress as plain settable values.
 */
namespace PigViewAnalytics.Core.Services
{
    public class FileProcessingProgress
    {
        public string FileName { get; set; } = "";
        public double ProgressPercent { get; set; }
        public long TotalSamples { get; set; }
        public int PacketsProcessed { get; set; }
        public bool IsCompleted { get; set; }
    }
}
