/*
 * Builds high-pass copies of the three raw accelerometer axes and keeps them on disk with a small
 * text file recording the cutoff used. ProcessHighPassAccelAsync first asks
 * HighPassAccelExistsWithCutoff whether all three output files exist and the stored cutoff
 * matches, returning at once if so. Otherwise it deletes any stale outputs, reads the raw axis
 * files, filters each axis sample by sample and writes the three outputs. The cutoff file is
 * written only after every output write has returned. The outputs and the config file form one
 * set: an output set without a matching config file always counts as stale.
 */
using Microsoft.Extensions.Logging;
using static PigViewAnalytics.Core.Processing.SignalProcessing;

namespace PigViewAnalytics.Core.Analysis;

/// <summary>
/// Applies a high-pass Butterworth filter to raw accelerometer data and caches the result on disk
/// </summary>
public class AccelHighPassProcessor
{
    private readonly ILogger<AccelHighPassProcessor> _logger;
    
    /// <summary>
    /// Passed to every axis filter as its sampling rate. Only the cutoff is stored in the config
    /// file, so changing this value does not mark existing outputs as stale.
    /// </summary>
    private const double SAMPLE_RATE = 476.0; // Hz
    private const double DEFAULT_CUTOFF_FREQ = 12.0; // Hz
    /// <summary>
    /// Holds the cutoff as text with two decimals in invariant culture, for example "12.00".
    /// </summary>
    private const string CONFIG_FILENAME = "accel_highpass_config.txt"; // Store cutoff frequency
    
    public AccelHighPassProcessor(ILogger<AccelHighPassProcessor> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Check if high-pass filtered accelerometer data exists
    /// </summary>
    public bool HighPassAccelExists(string projectDataDirectory)
    {
        // Only checks that all three files are present, not their sizes or the cutoff they were
        // made with.
        var highPassXPath = Path.Combine(projectDataDirectory, "accel_x_highpass.bin");
        var highPassYPath = Path.Combine(projectDataDirectory, "accel_y_highpass.bin");
        var highPassZPath = Path.Combine(projectDataDirectory, "accel_z_highpass.bin");
        
        return File.Exists(highPassXPath) && File.Exists(highPassYPath) && File.Exists(highPassZPath);
    }
    
    /// <summary>
    /// Check if high-pass filtered data exists AND has the correct cutoff frequency
    /// </summary>
    public bool HighPassAccelExistsWithCutoff(string projectDataDirectory, double cutoffFrequencyHz)
    {
        if (!HighPassAccelExists(projectDataDirectory))
            return false;
            
        var storedCutoff = GetStoredCutoffFrequency(projectDataDirectory);
        // Null covers a missing config file, one that cannot be read and one whose text does not
        // parse; all three force regeneration.
        if (storedCutoff == null)
        {
            Console.WriteLine($"[ACCEL-HIGHPASS] No config file found - filtered data may be from old settings");
            return false; // No config = old data from different settings
        }
        
        // A 0.01 Hz tolerance absorbs the two-decimal rounding used when saving: a cutoff of
        // 12.345 reads back within about 0.005 of the request, so it still matches.
        var cutoffMatches = Math.Abs(storedCutoff.Value - cutoffFrequencyHz) < 0.01;
        if (!cutoffMatches)
        {
            Console.WriteLine($"[ACCEL-HIGHPASS] Cutoff frequency changed: stored={storedCutoff.Value}Hz, requested={cutoffFrequencyHz}Hz");
        }
        return cutoffMatches;
    }
    
    /// <summary>
    /// Read stored cutoff frequency from config file
    /// </summary>
    private double? GetStoredCutoffFrequency(string projectDataDirectory)
    {
        var configPath = Path.Combine(projectDataDirectory, CONFIG_FILENAME);
        if (!File.Exists(configPath))
            return null;
            
        try
        {
            var content = File.ReadAllText(configPath).Trim();
            // Invariant culture matches the writer, so a locale that uses a decimal comma does not
            // misread "12.00".
            if (double.TryParse(content, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double cutoff))
                return cutoff;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ACCEL-HIGHPASS] Error reading config: {ex.Message}");
        }
        
        return null;
    }
    
    /// <summary>
    /// Save cutoff frequency to config file
    /// </summary>
    private void SaveCutoffFrequency(string projectDataDirectory, double cutoffFrequencyHz)
    {
        var configPath = Path.Combine(projectDataDirectory, CONFIG_FILENAME);
        try
        {
            // If this write fails, only a warning is logged; the outputs remain, but the next
            // check finds no config and regenerates them.
            File.WriteAllText(configPath, cutoffFrequencyHz.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ACCEL-HIGHPASS] Warning: Could not save config: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Delete existing high-pass filtered files AND config
    /// </summary>
    public void DeleteHighPassAccelFiles(string projectDataDirectory)
    {
        // The config file is deleted with the data so that an old cutoff can never be matched
        // against newly written outputs.
        var filesToDelete = new[]
        {
            Path.Combine(projectDataDirectory, "accel_x_highpass.bin"),
            Path.Combine(projectDataDirectory, "accel_y_highpass.bin"),
            Path.Combine(projectDataDirectory, "accel_z_highpass.bin"),
            Path.Combine(projectDataDirectory, CONFIG_FILENAME)
        };
        
        foreach (var filePath in filesToDelete)
        {
            // Each file has its own try, so failing to delete one file does not stop the others
            // from being removed.
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Console.WriteLine($"[ACCEL-HIGHPASS] Deleted: {Path.GetFileName(filePath)}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ACCEL-HIGHPASS] Warning: Could not delete {Path.GetFileName(filePath)}: {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// Process raw accelerometer data with high-pass Butterworth filter
    /// </summary>
    public async Task<bool> ProcessHighPassAccelAsync(
        Storage.BinaryDataStorage storage,
        string projectDataDirectory,
        double cutoffFrequencyHz = DEFAULT_CUTOFF_FREQ,
        IProgress<int>? progress = null)
    {
        // Any exception below is logged and turned into a false return instead of being propagated
        // to the caller.
        try
        {
            _logger.LogInformation("Starting high-pass accelerometer processing ({CutoffHz}Hz cutoff)...", cutoffFrequencyHz);
            Console.WriteLine($"[ACCEL-HIGHPASS] Starting high-pass accelerometer processing ({cutoffFrequencyHz}Hz cutoff)...");
            
            // Check if already processed WITH THE SAME cutoff frequency (cached)
            if (HighPassAccelExistsWithCutoff(projectDataDirectory, cutoffFrequencyHz))
            {
                _logger.LogInformation("High-pass accelerometer data already exists with same cutoff, skipping processing");
                Console.WriteLine($"[ACCEL-HIGHPASS] High-pass data already exists with {cutoffFrequencyHz}Hz cutoff, skipping");
                progress?.Report(100);
                return true;
            }
            
            // If files exist but with DIFFERENT cutoff, delete and regenerate
            if (HighPassAccelExists(projectDataDirectory))
            {
                Console.WriteLine($"[ACCEL-HIGHPASS] Cutoff frequency changed - regenerating high-pass data...");
                DeleteHighPassAccelFiles(projectDataDirectory);
            }
            
            progress?.Report(5);
            
            // Initialize filters for each axis
            var filterX = new ButterworthHighPassFilter(SAMPLE_RATE, cutoffFrequencyHz);
            var filterY = new ButterworthHighPassFilter(SAMPLE_RATE, cutoffFrequencyHz);
            var filterZ = new ButterworthHighPassFilter(SAMPLE_RATE, cutoffFrequencyHz);
            
            // Check for existing raw binary files (the source for filtering)
            var rawAccelXPath = Path.Combine(projectDataDirectory, "accel_x.bin");
            var rawAccelYPath = Path.Combine(projectDataDirectory, "accel_y.bin");
            var rawAccelZPath = Path.Combine(projectDataDirectory, "accel_z.bin");
            
            // Old outputs may already have been deleted above, so a false return here leaves no
            // high-pass files on disk.
            if (!File.Exists(rawAccelXPath) || !File.Exists(rawAccelYPath) || !File.Exists(rawAccelZPath))
            {
                _logger.LogError("Raw accelerometer binary files not found");
                Console.WriteLine("[ACCEL-HIGHPASS] ERROR: Raw accelerometer binary files not found");
                return false;
            }
            
            progress?.Report(10);
            
            // Read raw accelerometer data from binary files
            Console.WriteLine($"[ACCEL-HIGHPASS] Reading raw accelerometer data...");
            var rawAccelX = await ReadBinaryFloatFileAsync(rawAccelXPath);
            progress?.Report(20);
            
            var rawAccelY = await ReadBinaryFloatFileAsync(rawAccelYPath);
            progress?.Report(30);
            
            var rawAccelZ = await ReadBinaryFloatFileAsync(rawAccelZPath);
            progress?.Report(40);
            
            // The shortest axis sets the length so that every index in the loop is valid for all
            // three arrays; for lengths 1000, 998 and 999, 998 samples are filtered and the extra
            // samples on the longer axes are dropped.
            var sampleCount = Math.Min(Math.Min(rawAccelX.Length, rawAccelY.Length), rawAccelZ.Length);
            _logger.LogInformation("Read {Count} accelerometer samples", sampleCount);
            Console.WriteLine($"[ACCEL-HIGHPASS] Read {sampleCount:N0} accelerometer samples");
            
            // Apply high-pass filtering
            Console.WriteLine($"[ACCEL-HIGHPASS] Applying {cutoffFrequencyHz}Hz Butterworth high-pass filter...");
            
            var highPassX = new float[sampleCount];
            var highPassY = new float[sampleCount];
            var highPassZ = new float[sampleCount];
            
            // Process each sample
            int lastReportedProgress = 40;
            // Samples go through each filter in file order, one call per sample per axis. With
            // zero samples the loop body never runs, and the outputs are written as empty files.
            for (int i = 0; i < sampleCount; i++)
            {
                // Apply high-pass filter to each axis independently
                highPassX[i] = (float)filterX.ProcessSample(rawAccelX[i]);
                highPassY[i] = (float)filterY.ProcessSample(rawAccelY[i]);
                highPassZ[i] = (float)filterZ.ProcessSample(rawAccelZ[i]);
                
                // Update progress every 1M samples
                if (i % 1000000 == 0)
                {
                    // The 40.0 literal makes the product a double, so 40 × i cannot overflow int
                    // for large sample counts.
                    var currentProgress = 40 + (int)(40.0 * i / sampleCount);
                    if (currentProgress > lastReportedProgress)
                    {
                        progress?.Report(currentProgress);
                        lastReportedProgress = currentProgress;
                    }
                }
            }
            
            progress?.Report(80);
            Console.WriteLine($"[ACCEL-HIGHPASS] Filtering complete, saving output files...");
            
            // Create output file paths
            var highPassXPath = Path.Combine(projectDataDirectory, "accel_x_highpass.bin");
            var highPassYPath = Path.Combine(projectDataDirectory, "accel_y_highpass.bin");
            var highPassZPath = Path.Combine(projectDataDirectory, "accel_z_highpass.bin");
            
            // Save high-pass filtered binary files
            await WriteBinaryFloatFileAsync(highPassXPath, highPassX);
            progress?.Report(87);
            
            await WriteBinaryFloatFileAsync(highPassYPath, highPassY);
            progress?.Report(94);
            
            await WriteBinaryFloatFileAsync(highPassZPath, highPassZ);
            
            // Save cutoff frequency to config file for change detection
            SaveCutoffFrequency(projectDataDirectory, cutoffFrequencyHz);
            
            progress?.Report(100);
            
            _logger.LogInformation("High-pass accelerometer processing complete. Saved {Count} samples per axis at {Cutoff}Hz cutoff", 
                sampleCount, cutoffFrequencyHz);
            Console.WriteLine($"[ACCEL-HIGHPASS] Processing complete. Saved {sampleCount:N0} high-pass samples per axis ({cutoffFrequencyHz}Hz cutoff)");
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing high-pass accelerometer data: {Message}", ex.Message);
            Console.WriteLine($"[ACCEL-HIGHPASS] ERROR: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Read binary float file for high-pass processing
    /// </summary>
    private async Task<float[]> ReadBinaryFloatFileAsync(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        // Each float takes 4 bytes; a file length that is not a multiple of 4 leaves its last 1–3
        // bytes unread. For example, a 4,002-byte file yields 1,000 samples.
        var sampleCount = (int)(fileInfo.Length / sizeof(float));
        var result = new float[sampleCount];
        
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        // The buffer holds whole samples only, so the exact read below stops at the last complete
        // float.
        var buffer = new byte[sampleCount * sizeof(float)];
        
        // A single ReadAsync call may return fewer bytes than asked, so reads repeat until the
        // buffer is full.
        await stream.ReadExactlyAsync(buffer);
        // BlockCopy copies the raw bytes into the float array, so the floats are read in this
        // machine's byte order.
        Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
        
        return result;
    }
    
    /// <summary>
    /// Write binary float file for high-pass processing
    /// </summary>
    private async Task WriteBinaryFloatFileAsync(string filePath, float[] data)
    {
        // The reverse of the read: float bytes are copied as they are in memory, so the output
        // uses the same byte order as the input files.
        var buffer = new byte[data.Length * sizeof(float)];
        Buffer.BlockCopy(data, 0, buffer, 0, buffer.Length);
        
        // FileMode.Create truncates any existing file of the same name before writing.
        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        await stream.WriteAsync(buffer, 0, buffer.Length);
    }
}
