/*
 * Parses the fixed-layout header at the start of a .pigdata file into a PigDataFileHeader, then
 * offers two checks on parsed headers. ReadHeaderAsync opens the file and hands a reader to
 * ParseHeaderAsync. ParseHeaderAsync checks the sync word and version byte, then either reads the
 * big-endian fields of a version 6+ header or fills version-specific defaults for older ones.
 * GetEnabledSensors turns the header's bitmaps and channel into a SensorType list, and
 * ValidateHeaderCompatibility compares a batch of headers against the first. The injected logger
 * is the only shared state.
 */
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using System.Buffers.Binary;

namespace PigViewAnalytics.Core.Storage
{
    /// <summary>
    /// Reads and parses PigView .pigdata file headers
    /// </summary>
    public class PigDataHeaderReader
    {
        private readonly ILogger<PigDataHeaderReader> _logger;

        public PigDataHeaderReader(ILogger<PigDataHeaderReader> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Read header from .pigdata file
        /// </summary>
        public async Task<PigDataFileHeader?> ReadHeaderAsync(string filePath)
        {
            // Any failure while opening or parsing is logged and turned into a null result, so
            // callers must check for null rather than catch. Such failures include a missing file,
            // a wrong sync word or a file too short for its header.
            try
            {
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The reader starts at offset 0, so parsing begins at the file's first byte. Both
                // using declarations keep the stream open until the awaited parse has finished.
                using var reader = new BinaryReader(fileStream);

                return await ParseHeaderAsync(reader, filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read header from file: {FilePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Get list of sensors that should be synthesized from enabled sensors in header
        /// </summary>
        public List<SensorType> GetEnabledSensors(PigDataFileHeader header)
        {
            // Only the bits tested below are mapped, so other set bits add nothing, such as bits
            // 1, 2, 4 and 5 of the high-rate bitmap that the legacy defaults set. Entries are
            // appended in a fixed order: high-rate, then medium-rate, then digital low-rate.
            var sensors = new List<SensorType>();

            // High rate sensors
            if ((header.AnalogHighRateBitmap & 1) != 0)
            {
                // Bit 0 covers the whole three-axis accelerometer, so one bit adds three entries.
                sensors.Add(SensorType.AccelerometerX);
                sensors.Add(SensorType.AccelerometerY);
                sensors.Add(SensorType.AccelerometerZ);
            }
            // Example: a high-rate bitmap of 0x109 (bits 0, 3 and 8) yields accelerometer X/Y/Z,
            // gyroscope X/Y/Z and the geometry sensor, seven entries.
            if ((header.AnalogHighRateBitmap & 8) != 0)
            {
                sensors.Add(SensorType.GyroscopeX);
                sensors.Add(SensorType.GyroscopeY);
                sensors.Add(SensorType.GyroscopeZ);
            }
            if ((header.AnalogHighRateBitmap & 64) != 0)
            {
                sensors.Add(SensorType.BatteryVoltageHighRate);
            }
            if ((header.AnalogHighRateBitmap & 256) != 0)
            {
                sensors.Add(SensorType.GeometrySensor);
            }

            // Medium rate sensors
            if ((header.AnalogMediumRateBitmap & 1) != 0)
            {
                // Channel-dependent pressure
                if (header.Channel == 1)
                    sensors.Add(SensorType.PressureHighRange);
                else
                    sensors.Add(SensorType.PressureLowRange);
            }
            // As with bit 0, channel 1 selects the high-range variant, and any other channel
            // value, including 0, selects the low-range one.
            if ((header.AnalogMediumRateBitmap & 2) != 0)
            {
                // Channel-dependent pressure 2
                if (header.Channel == 1)
                    sensors.Add(SensorType.PressureChannel2HighRange);
                else
                    sensors.Add(SensorType.PressureChannel2LowRange);
            }
            // Legacy defaults for version 2 and up set bits 0 and 4 of this bitmap, giving
            // pressure plus temperature.
            if ((header.AnalogMediumRateBitmap & 16) != 0)
            {
                sensors.Add(SensorType.Temperature);
            }

            // Low rate digital sensors
            if ((header.DigitalLowRateBitmap & 1) != 0)
            {
                // This is the only digital bit mapped; the digital high- and medium-rate bitmaps
                // are never inspected here.
                sensors.Add(SensorType.DigitalSmartGauge);
            }

            // A header with no mapped bits set yields an empty list, not null.
            return sensors;
        }

        /// <summary>
        /// Validate that headers are compatible for batch processing
        /// </summary>
        public (bool IsCompatible, string Error) ValidateHeaderCompatibility(
            List<PigDataFileHeader> headers)
        {
            // An empty list is rejected, while a single header passes because the loop below never
            // runs.
            if (headers.Count == 0)
                return (false, "No files provided for validation");

            // Every later header is compared with the first one only, and the first mismatch found
            // is returned. Version, serial number and firmware fields are not compared.
            var firstHeader = headers[0];
            
            for (int i = 1; i < headers.Count; i++)
            {
                // Messages report files 1-based, so index i appears as file i+1.
                var header = headers[i];

                // Check channel and sample rates
                if (header.Channel != firstHeader.Channel)
                    return (false, $"Channel mismatch: File {i+1} has channel {header.Channel}, but file 1 has channel {firstHeader.Channel}");

                if (header.HighRate != firstHeader.HighRate)
                    return (false, $"High rate mismatch: File {i+1} has {header.HighRate} mHz, but file 1 has {firstHeader.HighRate} mHz");
                
                if (header.MediumRate != firstHeader.MediumRate)
                    return (false, $"Medium rate mismatch: File {i+1} has {header.MediumRate} mHz, but file 1 has {firstHeader.MediumRate} mHz");

                if (header.LowRate != firstHeader.LowRate)
                    return (false, $"Low rate mismatch: File {i+1} has {header.LowRate} mHz, but file 1 has {firstHeader.LowRate} mHz");

                // Check sensor configurations
                if (header.AnalogHighRateBitmap != firstHeader.AnalogHighRateBitmap)
                    return (false, "Analog high rate sensor configuration mismatch between files");
                
                if (header.AnalogMediumRateBitmap != firstHeader.AnalogMediumRateBitmap)
                    return (false, "Analog medium rate sensor configuration mismatch between files");

                if (header.AnalogLowRateBitmap != firstHeader.AnalogLowRateBitmap)
                    return (false, "Analog low rate sensor configuration mismatch between files");

                if (header.DigitalHighRateBitmap != firstHeader.DigitalHighRateBitmap)
                    return (false, "Digital high rate sensor configuration mismatch between files");

                if (header.DigitalMediumRateBitmap != firstHeader.DigitalMediumRateBitmap)
                    return (false, "Digital medium rate sensor configuration mismatch between files");

                if (header.DigitalLowRateBitmap != firstHeader.DigitalLowRateBitmap)
                    return (false, "Digital low rate sensor configuration mismatch between files");
            }

            // Success carries an empty error string rather than null.
            return (true, string.Empty);
        }

        #region Private Methods

        /// <summary>
        /// Runs synchronously despite its async signature, so the whole header is read before the
        /// returned task completes. For version 6 and above it consumes 55 bytes: 2 sync, 1
        /// version, 3 product and hardware bytes, 4 serial, 3 firmware, 6 config, 12 for three
        /// rates and 24 for six bitmaps. Older versions consume only the first 3.
        /// </summary>
        private async Task<PigDataFileHeader> ParseHeaderAsync(BinaryReader reader, string filePath)
        {
            // Read sync pattern (0xC8EC)
            var syncPattern = ReadUInt16BigEndian(reader);
            // A mismatch throws, which ReadHeaderAsync catches and reports as null.
            if (syncPattern != PigDataConstants.FILE_HEADER_SYNC)
            {
                throw new InvalidOperationException($"Invalid file header sync word in {filePath}: 0x{syncPattern:X4}");
            }

            // Read header version
            var version = reader.ReadByte();

            // Fields not assigned below keep whatever values PigDataFileHeader gives them on
            // creation.
            var header = new PigDataFileHeader { Version = version };

            _logger.LogDebug("Reading header from {FilePath}, version: {Version}", filePath, header.Version);

            // The version byte alone selects the layout. Below 6, no further bytes are read and
            // values come from SetLegacyHeaderDefaults instead.
            if (header.Version >= 6)
            {
                // Modern header format (version 6+)
                
                // System info
                header.ProductId = reader.ReadByte();
                header.HardwareRevisionMajor = reader.ReadByte();
                header.HardwareRevisionMinor = reader.ReadByte();
                // Multi-byte fields are big-endian, so they go through the helpers rather than
                // BinaryReader's little-endian ReadUInt32.
                header.SerialNumber = ReadUInt32BigEndian(reader);
                header.FirmwareRevisionMajor = reader.ReadByte();
                header.FirmwareRevisionMinor = reader.ReadByte();
                header.FirmwareRevisionBuild = reader.ReadByte();

                // Config
                header.TransmitterEnabled = reader.ReadByte();
                header.DutyCycleEnabled = reader.ReadByte();
                header.WaterShutdown = reader.ReadByte();
                header.Frequency = reader.ReadByte();
                header.Amplitude = reader.ReadByte();
                // Channel later selects high- or low-range pressure in GetEnabledSensors and must
                // match across files in ValidateHeaderCompatibility.
                header.Channel = reader.ReadByte();

                // Sample rates
                header.HighRate = ReadUInt32BigEndian(reader);
                header.MediumRate = ReadUInt32BigEndian(reader);
                header.LowRate = ReadUInt32BigEndian(reader);

                // Sensor bitmaps
                header.AnalogHighRateBitmap = ReadUInt32BigEndian(reader);
                header.AnalogMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.AnalogLowRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalHighRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalLowRateBitmap = ReadUInt32BigEndian(reader);

                // Set defaults if rates are not specified
                if (header.HighRate == 0 || header.MediumRate == 0)
                {
                    _logger.LogWarning("Header has zero sample rates, applying defaults");
                    header.HighRate = 476000;
                    header.MediumRate = 119000;
                    header.LowRate = 11900;
                }

                _logger.LogDebug("Modern header - Channel: {Channel}, Rates: H={HighRate}mHz M={MediumRate}mHz L={LowRate}mHz",
                    header.Channel, header.HighRate, header.MediumRate, header.LowRate);
            }
            else
            {
                // Legacy header format (versions < 6)
                SetLegacyHeaderDefaults(header);
                _logger.LogDebug("Legacy header version {Version}, using defaults", header.Version);
            }

            return header;
        }

        /// <summary>
        /// Fills the rates and bitmaps that pre-version-6 files do not store. Versions 0 and 1 set
        /// bits 0–2 of the high-rate bitmap, which GetEnabledSensors reads as the accelerometer
        /// only. Version 2 adds medium-rate pressure and temperature, and version 3 also sets bits
        /// 3–5, bringing in the gyroscope. Versions 4 and 5 reach the default branch, which adds
        /// bit 8 for the geometry sensor. Channel and the remaining bitmaps are not assigned here.
        /// </summary>
        private void SetLegacyHeaderDefaults(PigDataFileHeader header)
        {
            switch (header.Version)
            {
                case 0:
                case 1:
                    // Versions 0 and 1 use lower rates than every later version, which all share
                    // the same three values.
                    header.HighRate = 400000;
                    header.MediumRate = 100000;
                    header.LowRate = 10000;
                    header.AnalogHighRateBitmap = 1 << 0 | 1 << 1 | 1 << 2;
                    break;

                case 2:
                    header.HighRate = 476000;
                    header.MediumRate = 119000;
                    header.LowRate = 11900;
                    header.AnalogHighRateBitmap = 1 << 0 | 1 << 1 | 1 << 2;
                    header.AnalogMediumRateBitmap = 1 << 0 | 1 << 4; // Pressure 1, Temperature
                    break;

                case 3:
                    header.HighRate = 476000;
                    header.MediumRate = 119000;
                    header.LowRate = 11900;
                    header.AnalogHighRateBitmap = 1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4 | 1 << 5;
                    header.AnalogMediumRateBitmap = 1 << 0 | 1 << 4; // Pressure 1, Temperature
                    break;

                default:
                    header.HighRate = 476000;
                    header.MediumRate = 119000;
                    header.LowRate = 11900;
                    header.AnalogHighRateBitmap = 1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4 | 1 << 5 | 1 << 8;
                    header.AnalogMediumRateBitmap = 1 << 0 | 1 << 4; // Pressure 1, Temperature
                    break;
            }
        }

        /// <summary>
        /// ReadBytes returns fewer bytes at end of stream instead of throwing, and the
        /// BinaryPrimitives call then throws on the short array. That exception ends up as a null
        /// header from ReadHeaderAsync.
        /// </summary>
        private ushort ReadUInt16BigEndian(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(sizeof(ushort));
            return BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }

        /// <summary>
        /// Same pattern as the 16-bit helper: four bytes, most significant first.
        /// </summary>
        private uint ReadUInt32BigEndian(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(sizeof(uint));
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        #endregion
    }
}
