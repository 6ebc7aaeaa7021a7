/*
 * Low-pass filters three raw gyroscope axis files of 4-byte floats in a project directory and
 * writes filtered copies beside them, plus a small text file recording the cutoff used.
 * ProcessFilteredGyroAsync is the entry point. It asks FilteredGyroExistsWithCutoff, which reads
 * the recorded cutoff through GetStoredCutoffFrequency, and reuses existing output only when all
 * three filtered files exist and the recorded cutoff matches within 0.01 Hz. Otherwise it deletes
 * stale output, reads the raw files, runs one filter per axis sample by sample, writes the results
 * and then records the cutoff. Progress is reported as percentages rising to 100.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using static PigViewAnalytics.Core.Processing.SignalProcessing;
using PigViewAnalytics.Core.Storage;

namespace PigViewAnalytics.Core.Analysis
{
    /// <summary>
    /// Applies low-pass Butterworth filter to gyroscope data to remove motion noise.
    /// Runs after gyroscope processing completes.
    /// </summary>
    public class GyroFilterProcessor
    {
        private readonly ILogger<GyroFilterProcessor> _logger;
        /// <summary>
        /// Given to every filter as the rate of the raw samples; a digital filter's cutoff is set
        /// relative to the sample rate, so data recorded at another rate would get a proportionally
        /// different real cutoff.
        /// </summary>
        private const double SAMPLE_RATE = 476.0; // Hz
        private const double DEFAULT_CUTOFF_FREQ = 2.5; // Hz
        /// <summary>
        /// Holds the cutoff as plain text such as "2.50"; it is deleted together with the filtered
        /// files.
        /// </summary>
        private const string CONFIG_FILENAME = "gyro_filter_config.txt";

        public GyroFilterProcessor(ILogger<GyroFilterProcessor> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Check if filtered gyroscope files exist for a project (any cutoff)
        /// </summary>
        public bool FilteredGyroExists(string projectDataDirectory)
        {
            // Checks existence only, not size or cutoff; the same fixed names are used by
            // DeleteFilteredGyroFiles and by the writer.
            string xPath = Path.Combine(projectDataDirectory, "gyro_x_filtered.bin");
            string yPath = Path.Combine(projectDataDirectory, "gyro_y_filtered.bin");
            string zPath = Path.Combine(projectDataDirectory, "gyro_z_filtered.bin");

            return File.Exists(xPath) && File.Exists(yPath) && File.Exists(zPath);
        }

        /// <summary>
        /// Check if filtered gyroscope files exist with the SAME cutoff frequency.
        /// Returns false if cutoff frequency has changed, triggering regeneration.
        /// </summary>
        public bool FilteredGyroExistsWithCutoff(string projectDataDirectory, double cutoffFrequencyHz)
        {
            // If any one axis file is missing, the output is regenerated regardless of the config.
            if (!FilteredGyroExists(projectDataDirectory))
            {
                return false;
            }

            double? storedCutoff = GetStoredCutoffFrequency(projectDataDirectory);
            // A missing or unparsable config counts as a mismatch, so output with no recorded
            // cutoff is always rebuilt.
            if (!storedCutoff.HasValue)
            {
                // Force regeneration to ensure correct cutoff
                Console.WriteLine("[GYRO-FILTER] No config file found - filtered data may be from old settings");
                return false;
            }

            // The tolerance absorbs the two-decimal rounding of the saved value: requesting 2.456
            // saves "2.46", which reads back as 2.46, a difference of 0.004, so it matches; 2.5
            // against a stored 3.0 does not.
            bool cutoffMatches = Math.Abs(storedCutoff.Value - cutoffFrequencyHz) < 0.01;
            
            if (!cutoffMatches)
            {
                Console.WriteLine($"[GYRO-FILTER] Cutoff frequency changed: stored={storedCutoff.Value}Hz, requested={cutoffFrequencyHz}Hz");
            }

            return cutoffMatches;
        }

        /// <summary>
        /// Get the cutoff frequency that was used to generate the filtered files
        /// </summary>
        private double? GetStoredCutoffFrequency(string projectDataDirectory)
        {
            string configPath = Path.Combine(projectDataDirectory, CONFIG_FILENAME);
            if (!File.Exists(configPath))
            {
                return null;
            }

            try
            {
                // Trim drops stray whitespace or a trailing newline, and invariant culture matches
                // the writer, so the decimal point parses the same under any system culture.
                string content = File.ReadAllText(configPath).Trim();
                if (double.TryParse(content, System.Globalization.NumberStyles.Float, 
                    System.Globalization.CultureInfo.InvariantCulture, out double cutoff))
                {
                    return cutoff;
                }
            }
            catch (Exception ex)
            {
                // A read error is only logged; falling through to null makes the caller
                // regenerate.
                Console.WriteLine($"[GYRO-FILTER] Error reading config: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Save the cutoff frequency used for filtering
        /// </summary>
        private void SaveCutoffFrequency(string projectDataDirectory, double cutoffFrequencyHz)
        {
            string configPath = Path.Combine(projectDataDirectory, CONFIG_FILENAME);
            try
            {
                // F2 rounds to two decimals, so 2.5 is stored as "2.50".
                File.WriteAllText(configPath, cutoffFrequencyHz.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A failed save is only a warning; the filtered files stay, but the next check
                // finds no config and regenerates them.
                Console.WriteLine($"[GYRO-FILTER] Warning: Could not save config: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete existing filtered gyroscope files to force regeneration
        /// </summary>
        public void DeleteFilteredGyroFiles(string projectDataDirectory)
        {
            // The config is removed with the data so that no recorded cutoff outlives the files it
            // described.
            string[] filesToDelete = new[]
            {
                Path.Combine(projectDataDirectory, "gyro_x_filtered.bin"),
                Path.Combine(projectDataDirectory, "gyro_y_filtered.bin"),
                Path.Combine(projectDataDirectory, "gyro_z_filtered.bin"),
                Path.Combine(projectDataDirectory, CONFIG_FILENAME)
            };

            foreach (string path in filesToDelete)
            {
                // Each file has its own try, so one failed delete does not stop the others; a file
                // that cannot be deleted is left in place.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        Console.WriteLine($"[GYRO-FILTER] Deleted: {Path.GetFileName(path)}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GYRO-FILTER] Warning: Could not delete {Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Process raw gyroscope data through Butterworth low-pass filter.
        /// Reads gyro_x.bin, gyro_y.bin, gyro_z.bin and creates filtered versions.
        /// </summary>
        /// <param name="cutoffFrequencyHz">Cutoff frequency in Hz (default 2.5)</param>
        public async Task<bool> ProcessFilteredGyroAsync(
            BinaryDataStorage storage,
            string projectDataDirectory,
            double cutoffFrequencyHz = DEFAULT_CUTOFF_FREQ,
            IProgress<int>? progress = null)
        {
            try
            {
                _logger.LogInformation("Starting filtered gyroscope processing ({CutoffHz}Hz cutoff)...", cutoffFrequencyHz);
                Console.WriteLine($"[GYRO-FILTER] Starting filtered gyroscope processing ({cutoffFrequencyHz}Hz cutoff)...");

                // Check if filtered data exists with same cutoff frequency
                if (FilteredGyroExistsWithCutoff(projectDataDirectory, cutoffFrequencyHz))
                {
                    _logger.LogInformation("Filtered gyroscope data already exists with same cutoff, skipping processing");
                    Console.WriteLine($"[GYRO-FILTER] Filtered data already exists with {cutoffFrequencyHz}Hz cutoff, skipping");
                    // Reporting 100 on the skip path lets callers treat a reuse the same as a
                    // finished run.
                    progress?.Report(100);
                    return true;
                }

                // If old filtered files exist with a different cutoff, remove them before regenerating
                if (FilteredGyroExists(projectDataDirectory))
                {
                    // Reached when the filtered files exist but the cutoff differs or was never
                    // recorded.
                    Console.WriteLine($"[GYRO-FILTER] Cutoff frequency changed - regenerating filtered data...");
                    DeleteFilteredGyroFiles(projectDataDirectory);
                }

                progress?.Report(5);

                // Initialize filters for each axis
                var filterX = new ButterworthLowPassFilter(SAMPLE_RATE, cutoffFrequencyHz);
                // A Butterworth filter is recursive, carrying history from one sample to the next,
                // so each axis needs its own instance to keep its history apart from the others.
                var filterY = new ButterworthLowPassFilter(SAMPLE_RATE, cutoffFrequencyHz);
                var filterZ = new ButterworthLowPassFilter(SAMPLE_RATE, cutoffFrequencyHz);

                // Read raw gyroscope data from binary files
                string gyroXPath = Path.Combine(projectDataDirectory, "gyro_x.bin");
                string gyroYPath = Path.Combine(projectDataDirectory, "gyro_y.bin");
                string gyroZPath = Path.Combine(projectDataDirectory, "gyro_z.bin");

                // This check comes after any deletion, so missing raw input leaves the project
                // with no filtered output at all.
                if (!File.Exists(gyroXPath) || !File.Exists(gyroYPath) || !File.Exists(gyroZPath))
                {
                    _logger.LogError("Raw gyroscope binary files not found");
                    Console.WriteLine("[GYRO-FILTER] ERROR: Raw gyroscope binary files not found");
                    return false;
                }

                progress?.Report(10);
                Console.WriteLine($"[GYRO-FILTER] Reading raw gyroscope data...");

                // Read binary files
                float[] rawGyroX = await ReadBinaryFloatFileAsync(gyroXPath);
                progress?.Report(20);
                float[] rawGyroY = await ReadBinaryFloatFileAsync(gyroYPath);
                progress?.Report(30);
                float[] rawGyroZ = await ReadBinaryFloatFileAsync(gyroZPath);
                progress?.Report(40);

                // The shortest axis sets the length: raw lengths 1000, 998 and 1000 give 998
                // samples per output file, and the extra samples are dropped.
                int sampleCount = Math.Min(rawGyroX.Length, Math.Min(rawGyroY.Length, rawGyroZ.Length));
                _logger.LogInformation("Read {Count} gyroscope samples", sampleCount);
                Console.WriteLine($"[GYRO-FILTER] Read {sampleCount:N0} gyroscope samples");

                // Apply filters
                Console.WriteLine($"[GYRO-FILTER] Applying {cutoffFrequencyHz}Hz Butterworth low-pass filter...");
                
                float[] filteredX = new float[sampleCount];
                float[] filteredY = new float[sampleCount];
                float[] filteredZ = new float[sampleCount];

                int lastProgressReported = 40;
                // One forward pass in time order; the order matters because each filtered value
                // depends on the samples before it.
                for (int i = 0; i < sampleCount; i++)
                {
                    // Apply filter to each axis
                    filteredX[i] = (float)filterX.ProcessSample(rawGyroX[i]);
                    filteredY[i] = (float)filterY.ProcessSample(rawGyroY[i]);
                    filteredZ[i] = (float)filterZ.ProcessSample(rawGyroZ[i]);

                    // Report progress (throttle)
                    if (i % 1_000_000 == 0)
                    {
                        // Maps the loop onto the 40 to 80 range, checked once every million
                        // samples: with 5,000,000 samples, i = 2,000,000 gives 40 + 16 = 56. At i
                        // = 0 the value is 40, which is not above the last report, so nothing is
                        // sent. With zero samples the loop never runs, so nothing is divided by
                        // zero.
                        int progressValue = 40 + (int)(40.0 * i / sampleCount);
                        if (progressValue > lastProgressReported)
                        {
                            progress?.Report(progressValue);
                            lastProgressReported = progressValue;
                        }
                    }
                }

                progress?.Report(80);
                Console.WriteLine($"[GYRO-FILTER] Filtering complete, saving output files...");

                // Write filtered data to binary files
                string outputXPath = Path.Combine(projectDataDirectory, "gyro_x_filtered.bin");
                string outputYPath = Path.Combine(projectDataDirectory, "gyro_y_filtered.bin");
                string outputZPath = Path.Combine(projectDataDirectory, "gyro_z_filtered.bin");

                // FileMode.Create in the writer overwrites any file of the same name.
                await WriteBinaryFloatFileAsync(outputXPath, filteredX);
                progress?.Report(87);
                await WriteBinaryFloatFileAsync(outputYPath, filteredY);
                progress?.Report(94);
                // The cutoff is recorded after this, so it is written only once all three outputs
                // exist.
                await WriteBinaryFloatFileAsync(outputZPath, filteredZ);

                // Save cutoff frequency config for future checks
                SaveCutoffFrequency(projectDataDirectory, cutoffFrequencyHz);

                progress?.Report(100);
                _logger.LogInformation("Filtered gyroscope processing complete. Saved {Count} samples per axis at {Cutoff}Hz cutoff", 
                    sampleCount, cutoffFrequencyHz);
                Console.WriteLine($"[GYRO-FILTER] Processing complete. Saved {sampleCount:N0} filtered samples per axis ({cutoffFrequencyHz}Hz cutoff)");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including I/O failures, turns into false; outputs written before
                // the failure remain, but with no fresh config they are regenerated on the next
                // run.
                _logger.LogError(ex, "Error processing filtered gyroscope data: {Message}", ex.Message);
                Console.WriteLine($"[GYRO-FILTER] ERROR: {ex.Message}");
                return false;
            }
        }

        private async Task<float[]> ReadBinaryFloatFileAsync(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            // Trailing bytes that do not make a whole float are ignored: a 10-byte file yields 2
            // floats.
            int sampleCount = (int)(fileInfo.Length / 4); // Each float is 4 bytes
            var result = new float[sampleCount];

            // FileShare.Read lets other readers open the file at the same time.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
            byte[] buffer = new byte[sampleCount * 4];
            // ReadExactlyAsync throws an EndOfStreamException if the file has fewer bytes than the
            // size taken above.
            await stream.ReadExactlyAsync(buffer);

            // BlockCopy copies the bytes as they are, so the file must use the host's in-memory
            // float byte layout.
            Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
            return result;
        }

        private async Task WriteBinaryFloatFileAsync(string filePath, float[] data)
        {
            byte[] buffer = new byte[data.Length * 4];
            // Uses the same raw byte layout as the reader, so a write followed by a read returns
            // the same values.
            Buffer.BlockCopy(data, 0, buffer, 0, buffer.Length);

            // FileShare.None keeps other processes from opening the file while it is being
            // written.
            await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            await stream.WriteAsync(buffer, 0, buffer.Length);
        }
    }
}
