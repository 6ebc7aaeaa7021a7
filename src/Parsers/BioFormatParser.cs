/*
 * Reads a binary sensor recording whose multi-byte fields are big-endian and turns it into
 * per-channel time series. ParseFileAsync first runs ValidateFileFormatAsync on its own stream,
 * then reopens the file, parses the header, and parses sync-framed packets until the stream ends,
 * the packet cap is hit or a read fails. It records time gaps between consecutive packets and
 * finally spreads each packet's sample arrays over time using the header's sample rates. The
 * header's version and analog bitmaps decide which blocks each packet holds, so the header must be
 * read before any packet. ParseFileAsync reports failures through HasErrors and Errors on the
 * returned object, while ParseHeaderOnlyAsync returns null instead.
 */
using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;

namespace PigViewAnalytics.Core.Parsers
{
    /// <summary>
    /// Parser for .pigdat sensor data files
    /// Handles multiple sample rates and legacy format support
    /// </summary>
    public class BioFormatParser
    {
        private readonly ILogger<BioFormatParser> _logger;

        public BioFormatParser(ILogger<BioFormatParser> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Parse a complete .pigdat file
        /// </summary>
        public async Task<PigDataFile> ParseFileAsync(string filePath)
        {
            // These file-system lookups run before the try block, so a missing or inaccessible
            // path throws straight to the caller instead of being recorded in Errors.
            var pigDataFile = new PigDataFile
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                FileSize = new FileInfo(filePath).Length,
                CreatedDate = File.GetCreationTime(filePath),
                LastModified = File.GetLastWriteTime(filePath)
            };

            try
            {
                // File size validation - reasonable limits for pig data
                if (pigDataFile.FileSize > 2L * 1024 * 1024 * 1024) // 2GB limit
                {
                    // The limit is 2 × 1024³ = 2,147,483,648 bytes; the exception is caught below,
                    // so the caller gets the object with HasErrors set rather than an exception.
                    throw new InvalidDataException($"File size too large: {pigDataFile.FileSize} bytes");
                }

                // Validate file extension
                if (!filePath.EndsWith(".pigdat", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a warning: parsing continues with any extension.
                    _logger.LogWarning("File does not have .pigdat extension: {FilePath}", filePath);
                }

                // Read the entire file and validate the format
                _logger.LogInformation("Starting file format validation...");
                // Opens and closes its own stream, and throws InvalidDataException for files under
                // 64 bytes, a wrong sync word or a version above 10; the general catch below turns
                // that into an entry in Errors.
                await ValidateFileFormatAsync(filePath);
                _logger.LogInformation("File format validation completed");

                // A new stream starts at byte 0, so ParseHeaderAsync reads and checks the sync
                // word again.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(fileStream))
                {
                    _logger.LogInformation("Starting parse of file: {FilePath}, Size: {FileSize} bytes", filePath, pigDataFile.FileSize);

                    // Step 1: Parse file header
                    _logger.LogInformation("Starting header parsing...");
                    // Must come before packet parsing, because the packet body layout depends on
                    // Header.Version and the analog bitmaps.
                    pigDataFile.Header = await ParseHeaderAsync(reader);
                    _logger.LogInformation("Parsed header: Version={Version}, HighRate={HighRate}", pigDataFile.Header.Version, pigDataFile.Header.HighRate);

                    // Step 2: Parse data packets
                    _logger.LogInformation("Starting data packet parsing...");
                    // Continues from wherever header parsing left the stream, which is byte 3 for
                    // versions below 6 and byte 55 otherwise.
                    pigDataFile.Data = await ParseDataPacketsAsync(reader, pigDataFile.Header);
                    _logger.LogInformation("Completed data packet parsing");
                    // Set only after header and packets both parsed without throwing; on any
                    // exception this line is skipped.
                    pigDataFile.IsLoaded = true;

                    // The logged count adds up only the three accelerometer lists, not the gyro,
                    // pressure or other channels counted in TotalDataPoints.
                    _logger.LogInformation("Successfully parsed PigData file: {FileName}, DataPoints: {DataPoints}",
                        pigDataFile.FileName, pigDataFile.Data.AccelX.Count + pigDataFile.Data.AccelY.Count + pigDataFile.Data.AccelZ.Count);
                }
            }
            catch (EndOfStreamException ex)
            {
                // Listed before the general catch so it gets its own message; it covers
                // single-byte reads such as the header's ReadByte calls, which throw this at end
                // of stream.
                pigDataFile.HasErrors = true;
                pigDataFile.Errors.Add($"Unexpected end of file while reading: {ex.Message}");
                _logger.LogError(ex, "EndOfStreamException in PigData file: {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                // Catches everything else, including InvalidDataException from validation, header
                // checks and conversion; Data keeps whatever it held before the failing step.
                pigDataFile.HasErrors = true;
                pigDataFile.Errors.Add($"Failed to parse file: {ex.Message}");
                _logger.LogError(ex, "Failed to parse PigData file: {FilePath}", filePath);
            }

            // Reached on success and on every caught failure, so callers must check HasErrors or
            // IsLoaded rather than rely on an exception.
            return pigDataFile;
        }

        /// <summary>
        /// Parse only the header of a .pigdat file for quick file listing
        /// </summary>
        public async Task<PigDataFile?> ParseHeaderOnlyAsync(string filePath)
        {
            // Unlike ParseFileAsync, the metadata lookups are inside the try, so a missing file
            // also ends in null.
            try
            {
                var pigDataFile = new PigDataFile
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    FileSize = new FileInfo(filePath).Length,
                    CreatedDate = File.GetCreationTime(filePath),
                    LastModified = File.GetLastWriteTime(filePath),
                    IsLoaded = false // Header only, no data loaded
                };

                // Skips ValidateFileFormatAsync; ParseHeaderAsync performs the same sync-word and
                // version checks itself, though not the 64-byte minimum.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(fileStream))
                {
                    // Parse only the header
                    pigDataFile.Header = await ParseHeaderAsync(reader);
                    
                    _logger.LogInformation("Parsed header only for {FileName}: Version={Version}, High={HighRate}, Medium={MediumRate}, Low={LowRate}", 
                        pigDataFile.FileName, pigDataFile.Header.Version, 
                        pigDataFile.Header.HighRate, pigDataFile.Header.MediumRate, pigDataFile.Header.LowRate);

                    // Data is left untouched; only header fields and file metadata are filled.
                    return pigDataFile;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse header from file: {FilePath}", filePath);
                // Null stands for any failure, from a missing file to a bad sync word or
                // out-of-range sample rates.
                return null;
            }
        }

        /// <summary>
        /// Validate the complete file format before attempting to parse
        /// </summary>
        private async Task ValidateFileFormatAsync(string filePath)
        {
            // Uses a separate stream that is disposed before ParseFileAsync opens the file again
            // for the real parse.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(fileStream))
            {
                // Check minimum file size
                if (fileStream.Length < 64)
                {
                    // The version 6+ header alone is 55 bytes, so 64 bytes leaves room for the
                    // header plus a few bytes; legacy files need only 3 header bytes but must
                    // still reach this size.
                    throw new InvalidDataException($"File too small: {fileStream.Length} bytes. Minimum expected: 64 bytes");
                }

                // Read and display the first few bytes for debugging
                var headerBytes = reader.ReadBytes(16);
                // BitConverter.ToString joins bytes with dashes, e.g. "0A-1B"; the replace turns
                // that into "0A 1B" for the log.
                var hexString = BitConverter.ToString(headerBytes).Replace("-", " ");
                _logger.LogInformation("First 16 bytes: {HexString}", hexString);

                // Reset to start
                fileStream.Position = 0;

                // The position was reset to 0 just above, because reading the 16 logging bytes
                // moved it; without the reset the sync word would be read from byte 16.
                try
                {
                    // Read potential header sync 
                    var headerSyncWord = ReadUInt16BigEndian(reader);

                    _logger.LogInformation("Header sync word: 0x{SyncWord:X4} (expected 0x{ExpectedSync:X4})", 
                        headerSyncWord, PigDataConstants.FILE_HEADER_SYNC);

                    // Same check as in ParseHeaderAsync, so a mismatch fails here first when
                    // called from ParseFileAsync.
                    if (headerSyncWord != PigDataConstants.FILE_HEADER_SYNC)
                    {
                        throw new InvalidDataException($"Invalid file header sync word: 0x{headerSyncWord:X4}, expected 0x{PigDataConstants.FILE_HEADER_SYNC:X4}");
                    }
                    
                    // Read file version
                    var version = reader.ReadByte();
                    _logger.LogInformation("File version: {Version}", version);
                    
                    // Versions 0 through 10 pass; the header parser then splits them into legacy
                    // (below 6) and modern (6 and above) layouts.
                    if (version > 10)
                    {
                        throw new InvalidDataException($"Unsupported file version: {version}");
                    }
                }
                catch (EndOfStreamException)
                {
                    // Rethrown as InvalidDataException so ParseFileAsync's general catch records
                    // it with a "Failed to parse file" prefix.
                    throw new InvalidDataException("Unexpected end of file while reading header");
                }
            }
        }

        /// <summary>
        /// Parse .pigdat file header
        /// </summary>
        private async Task<PigDataFileHeader> ParseHeaderAsync(BinaryReader reader)
        {
            // Read sync word
            var syncWord = ReadUInt16BigEndian(reader);
            // The stream must be at byte 0 here; both callers pass a reader on a freshly opened
            // stream.
            if (syncWord != PigDataConstants.FILE_HEADER_SYNC)
            {
                throw new InvalidDataException($"Invalid file header sync word: 0x{syncWord:X4}, expected 0x{PigDataConstants.FILE_HEADER_SYNC:X4}");
            }

            // The version is a single byte right after the two-byte sync word.
            var header = new PigDataFileHeader
            {
                Version = reader.ReadByte()
            };

            // Duplicates the validation limit so ParseHeaderOnlyAsync, which skips validation,
            // still rejects versions above 10.
            if (header.Version > 10)
            {
                throw new InvalidDataException($"Invalid file version: {header.Version}");
            }

            // Parse version-specific header fields
            if (header.Version >= 6) // Modern format
            {
                // Version 6+ layout after sync and version: product, hardware major and minor,
                // 4-byte serial, three firmware bytes, six single-byte settings, three 4-byte
                // rates and six 4-byte bitmaps; 2+1+3+4+3+6+12+24 = 55 bytes in total.
                header.ProductId = reader.ReadByte();
                header.HardwareRevisionMajor = reader.ReadByte();
                header.HardwareRevisionMinor = reader.ReadByte();
                header.SerialNumber = ReadUInt32BigEndian(reader);
                header.FirmwareRevisionMajor = reader.ReadByte();
                header.FirmwareRevisionMinor = reader.ReadByte();
                header.FirmwareRevisionBuild = reader.ReadByte();
                header.TransmitterEnabled = reader.ReadByte();
                header.DutyCycleEnabled = reader.ReadByte();
                header.WaterShutdown = reader.ReadByte();
                header.Frequency = reader.ReadByte();
                header.Amplitude = reader.ReadByte();
                header.Channel = reader.ReadByte();
                
                // Sample rates in millihertz
                header.HighRate = ReadUInt32BigEndian(reader);
                header.MediumRate = ReadUInt32BigEndian(reader);
                header.LowRate = ReadUInt32BigEndian(reader);
                
                _logger.LogInformation("Parsed modern header sample rates: High={HighRate} mHz, Medium={MediumRate} mHz, Low={LowRate} mHz", 
                    header.HighRate, header.MediumRate, header.LowRate);
                
                // Bitmaps
                header.AnalogHighRateBitmap = ReadUInt32BigEndian(reader);
                // Of the six bitmaps, only the three analog ones are consulted in this file, by
                // ParseModernDataPacket; the digital ones are stored only.
                header.AnalogMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.AnalogLowRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalHighRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalLowRateBitmap = ReadUInt32BigEndian(reader);
                
                // Handle case where modern format has zero sample rates
                if (header.HighRate == 0 || header.MediumRate == 0 || header.LowRate == 0)
                {
                    // If any single rate is zero, all three are replaced, so non-zero values read
                    // from the file are overwritten too.
                    _logger.LogWarning("Modern header (v{Version}) has zero sample rates, applying standard defaults", header.Version);
                    
                    // The same values that SetLegacyHeaderDefaults uses for versions 2 to 4.
                    header.HighRate = 476000;     // 476000 mHz = 476 Hz
                    header.MediumRate = 119000; // 119000 mHz = 119 Hz  
                    header.LowRate = 11900;       // 11900 mHz = 11.9 Hz
                    
                    _logger.LogInformation("Corrected sample rates: High={HighRate} mHz, Medium={MediumRate} mHz, Low={LowRate} mHz", 
                        header.HighRate, header.MediumRate, header.LowRate);
                }
                else if (header.HighRate > 1000000 || 
                         header.MediumRate > 1000000 || 
                         header.LowRate > 1000000)
                {
                    // The limit is 1,000,000 mHz, i.e. 1 kHz; because of the else-if, rates that
                    // were just defaulted skip this check.
                    throw new InvalidDataException($"Invalid sample rates: High={header.HighRate}, Medium={header.MediumRate}, Low={header.LowRate}");
                }
            }
            else
            {
                // Legacy format - set reasonable defaults based on version
                SetLegacyHeaderDefaults(header);
            }

            // Returns with the stream just past the header: byte 3 for versions 0 to 5, whose
            // header is only sync plus version, and byte 55 for versions 6 to 10.
            return header;
        }

        /// <summary>
        /// Parse data packets from file
        /// </summary>
        private async Task<ProcessedSensorData> ParseDataPacketsAsync(BinaryReader reader, PigDataFileHeader header)
        {
            var processedData = new ProcessedSensorData();
            var packets = new List<SensorDataPacket>();
            // Seeded with zero but only compared once isFirstPacket is false, so the first packet
            // never produces a gap against these seeds.
            var lastSequenceNumber = 0u;
            var lastTimestamp = 0u;
            var isFirstPacket = true;
            var packetCount = 0;

            _logger.LogInformation("Starting data packet parsing from position {Position}", reader.BaseStream.Position);

            // Stops at the end of the stream or after 1,000,000 accepted packets, whichever comes
            // first.
            while (reader.BaseStream.Position < reader.BaseStream.Length && packetCount < 1000000)
            {
                try
                {
                    // A sync mismatch has already consumed two bytes when this returns null; the
                    // else branch below compensates.
                    var packet = ParseDataPacket(reader, header);
                    if (packet != null)
                    {
                        // Check for gaps
                        if (!isFirstPacket)
                        {
                            // Gaps are measured only between consecutive packets that parsed
                            // successfully; bytes skipped while resynchronising are not counted.
                            var gap = DetectGap(lastTimestamp, lastSequenceNumber, packet.Timestamp, packet.SequenceNumber);
                            if (gap != null)
                            {
                                processedData.Gaps.Add(gap);
                            }
                        }

                        packets.Add(packet);
                        lastSequenceNumber = packet.SequenceNumber;
                        lastTimestamp = packet.Timestamp;
                        isFirstPacket = false;
                        packetCount++;
                        
                        // Log progress for debugging
                        if (packetCount % 10000 == 0)
                        {
                            // Logged every 10,000 packets.
                            _logger.LogInformation("Parsed {PacketCount} packets, position {Position}/{Length}", 
                                packetCount, reader.BaseStream.Position, reader.BaseStream.Length);
                        }
                    }
                    else
                    {
                        // Failed to parse packet, try to skip
                        if (reader.BaseStream.Position < reader.BaseStream.Length - 1)
                        {
                            // Net advance is one byte per failed attempt: the sync read moved two
                            // bytes, and stepping back one leaves the stream one past the old
                            // start. For example, starting at byte 100 with the sync at 101, bytes
                            // 100–101 mismatch, the position goes to 101, and the next read
                            // matches.
                            reader.BaseStream.Position -= 1; // Go back one byte
                            continue;
                        }
                        // With one byte or less remaining no full sync word fits, so scanning
                        // stops.
                        break;
                    }
                }
                catch (EndOfStreamException)
                {
                    // Normal end of data
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure ends the loop, but packets already collected are kept and
                    // converted. A truncated last packet also lands here, because the big-endian
                    // helpers throw ArgumentOutOfRangeException on a short read; the partial
                    // packet is dropped.
                    _logger.LogWarning(ex, "Error parsing data packet at position {Position}", reader.BaseStream.Position);
                    break;
                }
            }

            // Also true when the file held exactly 1,000,000 packets and ended there, since the
            // count alone is checked.
            if (packetCount >= 1000000)
            {
                _logger.LogWarning("Reached maximum packet limit of {MAX_PACKETS}, stopping parse", 1000000);
            }
            
            _logger.LogInformation("Completed data packet parsing. Total packets: {PacketCount}", packetCount);

            // Convert raw packets to processed data structure
            ConvertPacketsToProcessedData(packets, processedData, header);

            // Reached only if conversion did not throw; its exceptions are outside the loop's
            // catches and propagate to ParseFileAsync, which then leaves Data unassigned.
            return processedData;
        }

        /// <summary>
        /// Parse a single data packet
        /// </summary>
        private SensorDataPacket? ParseDataPacket(BinaryReader reader, PigDataFileHeader header)
        {
            // Check for standard data packet sync word (big endian)
            var syncWord = ReadUInt16BigEndian(reader);
            
            // Validate sync word for standard data packets
            if (syncWord != PigDataConstants.DATA_PACKET_SYNC)
            {
                // Try to find the next sync word
                return null;
            }

            // After the two-byte sync comes a 4-byte timestamp, then a body chosen by version: 0–4
            // use the legacy layout and 5 and above the bitmap-driven modern layout, so version 5
            // pairs the 3-byte legacy header with modern packets.
            var packet = new SensorDataPacket
            {
                Timestamp = ReadUInt32BigEndian(reader)
            };

            // Calculate derived timestamp
            packet.DateTime = PigDataConstants.EPOCH_START.AddSeconds(packet.Timestamp);
            // The timestamp counts whole seconds from EPOCH_START, so 5 becomes 5000.0 ms.
            packet.TimestampMilliseconds = packet.Timestamp * 1000.0;
            // Because the sequence equals the timestamp, DetectGap's sequence difference is always
            // the same as its time difference.
            packet.SequenceNumber = packet.Timestamp; // Use timestamp as sequence

            // Handle different header versions and their data formats
            if (header.Version <= 4)
            {
                // Legacy format processing
                ParseLegacyDataPacket(reader, packet, header);
            }
            else
            {
                // Modern format processing
                ParseModernDataPacket(reader, packet, header);
            }

            return packet;
        }

        /// <summary>
        /// Parse legacy data packet format (Header versions 0-4)
        /// </summary>
        private void ParseLegacyDataPacket(BinaryReader reader, SensorDataPacket packet, PigDataFileHeader header)
        {
            // The per-packet InputBitmap is stored but does not steer what follows; the layout
            // depends only on the header version.
            packet.InputBitmap = ReadUInt32BigEndian(reader);

            // First 10 samples are lower rate (temperature, pressure)
            if (header.Version >= 2)
            {
                // Parse 20 channels: 10 samples × 2 channels (Temperature + Pressure)
                packet.Temperature = new ushort[10];
                // Ten temperature values come first, then ten pressure values, as two separate
                // 20-byte blocks rather than interleaved pairs.
                for (int i = 0; i < 10; i++)
                {
                    packet.Temperature[i] = ReadUInt16BigEndian(reader);
                }

                packet.Pressure = new ushort[10];
                for (int i = 0; i < 10; i++)
                {
                    packet.Pressure[i] = ReadUInt16BigEndian(reader);
                }
            }

            // Higher rate sampled inputs (40 samples for accelerometers)
            packet.AccelX = new short[40];
            packet.AccelY = new short[40];
            packet.AccelZ = new short[40];

            // Axes are interleaved per sample (X, Y, Z, X, Y, Z …), 40 × 3 × 2 = 240 bytes;
            // together with sync, timestamp and bitmap, a version 0 or 1 packet is 250 bytes and a
            // version 2 packet is 290.
            for (int i = 0; i < 40; i++)
            {
                packet.AccelX[i] = ReadInt16BigEndian(reader);
                packet.AccelY[i] = ReadInt16BigEndian(reader);
                packet.AccelZ[i] = ReadInt16BigEndian(reader);
            }

            // Gyroscope data only for version 3 and later
            if (header.Version >= 3)
            {
                packet.GyroX = new short[40];
                packet.GyroY = new short[40];
                packet.GyroZ = new short[40];
                
                // Also interleaved, adding 240 bytes, so a version 3 packet is 530 bytes.
                for (int i = 0; i < 40; i++)
                {
                    packet.GyroX[i] = ReadInt16BigEndian(reader);
                    packet.GyroY[i] = ReadInt16BigEndian(reader);
                    packet.GyroZ[i] = ReadInt16BigEndian(reader);
                }
            }

            if (header.Version >= 4)
            {
                // Z-Geometry sensor
                packet.GeometrySensor = new short[40];
                // Adds 80 bytes, so a version 4 packet is 610 bytes.
                for (int i = 0; i < 40; i++)
                {
                    packet.GeometrySensor[i] = ReadInt16BigEndian(reader);
                }
            }
        }

        /// <summary>
        /// Parse modern data packet format (Header version 6+)
        /// </summary>
        private void ParseModernDataPacket(BinaryReader reader, SensorDataPacket packet, PigDataFileHeader header)
        {
            // Read input bitmap first (32-bit unsigned int)
            packet.InputBitmap = ReadUInt32BigEndian(reader);
            
            // Analog low rate values (conditional based on bitmap)
            if ((header.AnalogLowRateBitmap & 0x04) != 0)
            {
                // Bit 0x04 of the low-rate bitmap adds this 4-byte field before any medium-rate
                // block. The layout is fixed for the whole file by the header bitmaps; the
                // packet's own InputBitmap is not consulted.
                packet.Odometer = ReadUInt32BigEndian(reader); // Single UInt32
            }
            
            // Analog medium rate values (conditional based on bitmap)
            if ((header.AnalogMediumRateBitmap & 0xF3) != 0)
            {
                // Temperature
                packet.Temperature = new ushort[10];
                // Any of the bits in mask 0xF3 (0x01, 0x02, 0x10, 0x20, 0x40, 0x80) makes both
                // temperature and pressure present; bits 0x04 or 0x08 alone do not. For example,
                // 0x11 & 0xF3 = 0x11, so a bitmap of 17 reads both 10-value blocks.
                for (int i = 0; i < 10; i++)
                {
                    packet.Temperature[i] = ReadUInt16BigEndian(reader);
                }

                // Pressure
                packet.Pressure = new ushort[10];
                for (int i = 0; i < 10; i++)
                {
                    packet.Pressure[i] = ReadUInt16BigEndian(reader);
                }

                // Pressure channel 2 (conditional)
                if ((header.AnalogMediumRateBitmap & 0x02) != 0)
                {
                    // Only checked inside the outer block; bit 0x02 is part of 0xF3, so whenever
                    // it is set this third 20-byte block follows pressure.
                    packet.PressureChannel2 = new ushort[10];
                    for (int i = 0; i < 10; i++)
                    {
                        packet.PressureChannel2[i] = ReadUInt16BigEndian(reader);
                    }
                }
            }

            // High frequency accelerometer (40 samples)
            if ((header.AnalogHighRateBitmap & 0x07) != 0)
            {
                // Any one of bits 0x01, 0x02 or 0x04 makes all three axes present, read
                // interleaved as 240 bytes.
                packet.AccelX = new short[40];
                packet.AccelY = new short[40];
                packet.AccelZ = new short[40];

                for (int i = 0; i < 40; i++)
                {
                    packet.AccelX[i] = ReadInt16BigEndian(reader);
                    packet.AccelY[i] = ReadInt16BigEndian(reader);
                    packet.AccelZ[i] = ReadInt16BigEndian(reader);
                }
            }

            // Gyroscope (40 samples)
            if ((header.AnalogHighRateBitmap & 0x38) != 0)
            {
                // Bits 0x08, 0x10 and 0x20 control the gyroscope the same way; a high-rate bitmap
                // of 0x3F therefore reads accelerometer and gyroscope blocks.
                packet.GyroX = new short[40];
                packet.GyroY = new short[40];
                packet.GyroZ = new short[40];

                for (int i = 0; i < 40; i++)
                {
                    packet.GyroX[i] = ReadInt16BigEndian(reader);
                    packet.GyroY[i] = ReadInt16BigEndian(reader);
                    packet.GyroZ[i] = ReadInt16BigEndian(reader);
                }
            }

            // Battery voltage (40 readings) OR Z-Geometry sensor sharing the same slot
            var hasBatteryData = (header.AnalogHighRateBitmap & 0x40) != 0;
            // Bit 0x40 selects battery and bit 0x100 selects geometry; when both are set only the
            // 80 battery bytes are read. With 0x13F, for instance, bit 0x40 is clear, so the
            // geometry block is read.
            var hasZGeometryData = (header.AnalogHighRateBitmap & 0x100) != 0;
            
            if (hasBatteryData)
            {
                packet.BatteryVoltageArray = new short[40];
                for (int i = 0; i < 40; i++)
                {
                    packet.BatteryVoltageArray[i] = ReadInt16BigEndian(reader);
                }
            }
            else if (hasZGeometryData)
            {
                packet.GeometrySensor = new short[40];
                for (int i = 0; i < 40; i++)
                {
                    packet.GeometrySensor[i] = ReadInt16BigEndian(reader);
                }
            }
        }

        /// <summary>
        /// Detect gaps in data sequence
        /// </summary>
        private DataGap? DetectGap(uint previousTimestamp, uint previousSequence, uint currentTimestamp, uint currentSequence)
        {
            // Unsigned subtraction: a timestamp that goes backwards, say from 10 to 9, wraps to
            // 4,294,967,295 and is reported as a time gap.
            var timeDiff = currentTimestamp - previousTimestamp;
            var sequenceDiff = currentSequence - previousSequence;

            // Gap if time difference is larger than expected packet interval
            if (timeDiff > 2)
            {
                // More than two seconds between packets counts as a gap. For example, timestamps
                // 100 then 105 give a 5 s gap with MissedPackets 4, since the sequence equals the
                // timestamp.
                return new DataGap
                {
                    StartTime = PigDataConstants.EPOCH_START.AddSeconds(previousTimestamp),
                    EndTime = PigDataConstants.EPOCH_START.AddSeconds(currentTimestamp),
                    Duration = TimeSpan.FromSeconds(timeDiff),
                    LastSequenceNumber = previousSequence,
                    NextSequenceNumber = currentSequence,
                    MissedPackets = sequenceDiff - 1,
                    Reason = "Time gap detected"
                };
            }

            // Also check for sequence number gaps (missing packets)
            if (sequenceDiff > 1)
            {
                // With sequence equal to timestamp, this branch can fire only for a difference of
                // exactly 2, e.g. 100 then 102, giving MissedPackets 1; differences of 0 or 1
                // produce no gap.
                return new DataGap
                {
                    StartTime = PigDataConstants.EPOCH_START.AddSeconds(previousTimestamp),
                    EndTime = PigDataConstants.EPOCH_START.AddSeconds(currentTimestamp),
                    Duration = TimeSpan.FromSeconds(timeDiff),
                    LastSequenceNumber = previousSequence,
                    NextSequenceNumber = currentSequence,
                    MissedPackets = sequenceDiff - 1,
                    Reason = "Missing data packets"
                };
            }

            // Null tells the caller to add nothing to Gaps.
            return null; // No gap detected
        }

        /// <summary>
        /// Convert raw packets to processed time-series data
        /// </summary>
        private void ConvertPacketsToProcessedData(List<SensorDataPacket> packets, ProcessedSensorData processedData, PigDataFileHeader header)
        {
            // An empty packet list leaves StartTime, EndTime and Duration at their initial values
            // and also skips the sample-rate checks below.
            if (packets.Count == 0)
                return;

            // Start and end come from the first and last packets in file order, so Duration
            // assumes timestamps rise through the file.
            processedData.StartTime = packets.First().DateTime;
            processedData.EndTime = packets.Last().DateTime;
            processedData.Duration = processedData.EndTime - processedData.StartTime;

            // Basic validation of header - check for obviously invalid values
            if (header.HighRate == 0 || header.MediumRate == 0 || header.LowRate == 0)
            {
                // Throws out to ParseFileAsync, failing the whole parse; version 6+ headers have
                // zero rates replaced earlier, and versions 0–4 get defaults.
                throw new InvalidDataException("Invalid sample rates: cannot be zero");
            }

            // Convert from millihertz to milliseconds for sample intervals
            var highRateMs = 1000.0 / header.HighRate * 1000.0;  // Convert mHz to ms
            // The interval in ms is 1,000,000 divided by the rate in mHz: 476000 gives about
            // 2.1008 ms and 119000 about 8.4034 ms. LowRate is not used for any interval.
            var mediumRateMs = 1000.0 / header.MediumRate * 1000.0;

            // Sanity check for unreasonable sample intervals
            if (highRateMs <= 0 || highRateMs > 1000 || mediumRateMs <= 0 || mediumRateMs > 1000)
            {
                // Intervals over 1000 ms mean a rate below 1000 mHz; for example, 500 mHz would
                // give 2000 ms and throw.
                throw new InvalidDataException($"Invalid sample intervals: high={highRateMs}ms, medium={mediumRateMs}ms");
            }

            // Add memory protection - limit expected data points to prevent huge list growth
            var estimatedHighRatePoints = packets.Count * 40;
            
            // Allows 40 samples per packet, which corresponds to 1,250,000 packets.
            if (estimatedHighRatePoints > 50000000)
            {
                throw new InvalidDataException($"Estimated data points too large: {estimatedHighRatePoints}");
            }
            
            _logger.LogInformation("Converting {PacketCount} packets to processed data, estimated {HighRatePoints} high-rate points", 
                packets.Count, estimatedHighRatePoints);

            foreach (var packet in packets)
            {
                var packetDateTime = packet.DateTime;

                // Packet start time relative to the start of the recording
                var baseTimeMs = (packetDateTime - processedData.StartTime).TotalMilliseconds;
                
                // Each sample i is placed at the packet time plus i intervals, and its relative
                // time is measured from the first packet. For example, with a packet 3 s after the
                // start and 2.1008 ms per sample, sample 10 lands at 3021.008 ms.
                if (packet.AccelX != null)
                {
                    for (int i = 0; i < packet.AccelX.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.AccelX.Add(new DataPoint(relativeTime, packet.AccelX[i], sampleTime));
                    }
                }

                // Same timing as X; each axis is appended independently, so list lengths match
                // only while every packet carries all three axes.
                if (packet.AccelY != null)
                {
                    for (int i = 0; i < packet.AccelY.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.AccelY.Add(new DataPoint(relativeTime, packet.AccelY[i], sampleTime));
                    }
                }

                if (packet.AccelZ != null)
                {
                    for (int i = 0; i < packet.AccelZ.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.AccelZ.Add(new DataPoint(relativeTime, packet.AccelZ[i], sampleTime));
                    }
                }

                // Process gyroscope if available
                if (packet.GyroX != null)
                {
                    // Gyroscope samples share the high-rate interval with the accelerometer, so
                    // gyroscope and accelerometer sample i get identical timestamps.
                    for (int i = 0; i < packet.GyroX.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.GyroX.Add(new DataPoint(relativeTime, packet.GyroX[i], sampleTime));
                    }
                }

                if (packet.GyroY != null)
                {
                    for (int i = 0; i < packet.GyroY.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.GyroY.Add(new DataPoint(relativeTime, packet.GyroY[i], sampleTime));
                    }
                }

                if (packet.GyroZ != null)
                {
                    for (int i = 0; i < packet.GyroZ.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.GyroZ.Add(new DataPoint(relativeTime, packet.GyroZ[i], sampleTime));
                    }
                }

                // Process temperature (medium rate - 10 samples)
                if (packet.Temperature != null)
                {
                    // Ten medium-rate samples per packet, each about 8.4034 ms apart at 119000
                    // mHz, starting at the packet's own time.
                    for (int i = 0; i < packet.Temperature.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * mediumRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.Temperature.Add(new DataPoint(relativeTime, packet.Temperature[i], sampleTime));
                    }
                }

                // Process pressure (medium rate - 10 samples)
                if (packet.Pressure != null)
                {
                    for (int i = 0; i < packet.Pressure.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * mediumRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.Pressure.Add(new DataPoint(relativeTime, packet.Pressure[i], sampleTime));
                    }
                }

                // Process pressure channel 2 (medium rate - 10 samples)
                if (packet.PressureChannel2 != null)
                {
                    // Only packets whose header bitmap included bit 0x02 carry this array, so the
                    // list may stay empty.
                    for (int i = 0; i < packet.PressureChannel2.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * mediumRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.PressureChannel2.Add(new DataPoint(relativeTime, packet.PressureChannel2[i], sampleTime));
                    }
                }

                // Process battery voltage (high rate - 40 samples)
                if (packet.BatteryVoltageArray != null)
                {
                    // The 40-value battery array goes to BatteryVoltageHighRate, not to the
                    // BatteryVoltage list used below.
                    for (int i = 0; i < packet.BatteryVoltageArray.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.BatteryVoltageHighRate.Add(new DataPoint(relativeTime, packet.BatteryVoltageArray[i], sampleTime));
                    }
                }

                // Process geometry sensor (high rate - 40 samples)
                if (packet.GeometrySensor != null)
                {
                    // Filled by either the legacy version 4 layout or the modern layout when the
                    // geometry bit is set without the battery bit.
                    for (int i = 0; i < packet.GeometrySensor.Length; i++)
                    {
                        var sampleTime = packetDateTime.AddMilliseconds(i * highRateMs);
                        var relativeTime = (sampleTime - processedData.StartTime).TotalMilliseconds;
                        processedData.GeometrySensor.Add(new DataPoint(relativeTime, packet.GeometrySensor[i], sampleTime));
                    }
                }

                // Process single battery voltage value (low rate - 1 sample)
                if (packet.BatteryVoltage.HasValue)
                {
                    // A single value per packet is placed at the packet's base time, with no
                    // per-sample offset.
                    processedData.BatteryVoltage.Add(new DataPoint(baseTimeMs, packet.BatteryVoltage.Value, packetDateTime));
                }
            }

            // Calculate totals
            processedData.TotalDataPoints = 
                processedData.AccelX.Count + processedData.AccelY.Count + processedData.AccelZ.Count +
                processedData.GyroX.Count + processedData.GyroY.Count + processedData.GyroZ.Count +
                processedData.Temperature.Count + processedData.Pressure.Count + processedData.PressureChannel2.Count +
                processedData.BatteryVoltage.Count + processedData.BatteryVoltageHighRate.Count + processedData.GeometrySensor.Count;

            // Gaps was already filled by ParseDataPacketsAsync on this same object before
            // conversion, so this count covers every gap found.
            processedData.TotalGaps = processedData.Gaps.Count;
        }

        /// <summary>
        /// Set default header values for legacy format
        /// </summary>
        private void SetLegacyHeaderDefaults(PigDataFileHeader header)
        {
            // Set reasonable defaults based on version
            switch (header.Version)
            {
                // Only versions 0 to 5 reach this method, since 6 and above take the modern branch
                // and versions above 10 are rejected earlier.
                case 0:
                case 1:
                    header.HighRate = 400000; // 400 Hz in mHz
                    header.MediumRate = 100000; // 100 Hz
                    header.LowRate = 10000;  // 10 Hz
                    // 7 sets the three accelerometer bits, matching the legacy packet, which
                    // always carries accelerometer data.
                    header.AnalogHighRateBitmap = 7;
                    break;
                    
                case 2:
                    header.HighRate = 476000; // 476 Hz 
                    header.MediumRate = 119000; // 119 Hz
                    header.LowRate = 11900;  // 11.9 Hz
                    header.AnalogHighRateBitmap = 7;
                    // 17 is 0x11, within the 0xF3 mask, marking temperature and pressure, which
                    // legacy packets carry from version 2 on.
                    header.AnalogMediumRateBitmap = 17;
                    break;
                    
                case 3:
                    header.HighRate = 476000; // 476 Hz 
                    header.MediumRate = 119000; // 119 Hz
                    header.LowRate = 11900;  // 11.9 Hz
                    // 63 is 0x3F: accelerometer bits plus the gyroscope bits, matching the
                    // gyroscope block legacy packets gain at version 3.
                    header.AnalogHighRateBitmap = 63;
                    header.AnalogMediumRateBitmap = 17;
                    break;
                    
                case 4:
                    header.HighRate = 476000; // 476 Hz 
                    header.MediumRate = 119000; // 119 Hz
                    header.LowRate = 11900;  // 11.9 Hz
                    // 319 is 0x13F: accelerometer and gyroscope bits plus 0x100 for the geometry
                    // block legacy packets gain at version 4.
                    header.AnalogHighRateBitmap = 319;
                    header.AnalogMediumRateBitmap = 17;
                    break;
                    
                // In practice only version 5 lands here, so its header keeps whatever values it
                // had at construction.
                default:
                    // Other versions keep the header unchanged
                    break;
            }
        }

        // === BINARY READING HELPER METHODS ===

        private ushort ReadUInt16BigEndian(BinaryReader reader)
        {
            // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing;
            // BinaryPrimitives then throws ArgumentOutOfRangeException on the short array, which
            // is how truncated multi-byte fields surface.
            var bytes = reader.ReadBytes(2);
            return BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }

        private uint ReadUInt32BigEndian(BinaryReader reader)
        {
            // Most significant byte first: bytes 00 00 01 F4 give 500.
            var bytes = reader.ReadBytes(4);
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        private short ReadInt16BigEndian(BinaryReader reader)
        {
            // Signed interpretation: bytes FF FE give -2, and 7F FF gives 32767.
            var bytes = reader.ReadBytes(2);
            return BinaryPrimitives.ReadInt16BigEndian(bytes);
        }
    }
}
