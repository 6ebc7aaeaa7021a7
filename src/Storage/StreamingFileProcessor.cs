using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PigViewAnalytics.Core.Models;
using PigViewAnalytics.Core.Processing;
using static PigViewAnalytics.Core.Processing.SignalProcessing;
using System.Linq;

namespace PigViewAnalytics.Core.Storage
{
    /// <summary>
    /// Streaming file processor that processes PigView files with constant memory usage
    /// Processes data in batches of 1000 packets and writes directly to storage
    /// </summary>
    public class StreamingFileProcessor
    {
        private readonly ILogger<StreamingFileProcessor> _logger;
        private readonly Dictionary<SensorType, PigViewAnalytics.Core.Models.UnitConfiguration>? _unitConfigurations;
        private readonly bool _processedOutputsEnabled;
        private readonly ButterworthLowPassFilter? _accelXFilter;
        private readonly ButterworthLowPassFilter? _accelYFilter;
        private readonly ButterworthLowPassFilter? _accelZFilter;
        
        private const int WRITE_BATCH_SIZE = 1000;

        // Progress reporting delegate
        public Func<double, long, int, Task>? ReportProgressAsync { get; set; }

        // TIMING CALIBRATION STATE
        private TimingCalibrationData _timingCalibration = new TimingCalibrationData();
        private uint _previousPacketTimestamp = 0;
        private bool _firstPacket = true;
        private long _cumulativeSampleCount = 0;
        private int _packetNumber = 0;
        
        // TIMING PARAMETERS
        private double _currentHighRateInterval = 1.0 / 476.0;
        private double _currentMediumRateInterval = 1.0 / 119.0;
        private double _currentLowRateInterval = 1.0 / 12.0;
        
        // PACKET NUMBER APPROACH: Track packets between timestamp updates
        private int _packetsSinceLastEdge = 0;
        private int _currentSegmentPacketCount = 0;
        private SensorDataPacket? _currentPacket;

        public StreamingFileProcessor(ILogger<StreamingFileProcessor> logger)
        {
            _logger = logger;
            _unitConfigurations = null;
            _processedOutputsEnabled = false;
            _accelXFilter = null;
            _accelYFilter = null;
            _accelZFilter = null;
        }

        public StreamingFileProcessor(ILogger<StreamingFileProcessor> logger, Dictionary<SensorType, PigViewAnalytics.Core.Models.UnitConfiguration>? unitConfigurations)
        {
            _logger = logger;
            _unitConfigurations = unitConfigurations;
            // Filtering and orientation turn on when the unit map asks for a filtered or tilt
            // output. The other processed types are then buffered as well.
            _processedOutputsEnabled = _unitConfigurations?.ContainsKey(SensorType.AccelerometerXFiltered) == true || 
                                      _unitConfigurations?.ContainsKey(SensorType.TiltAngle) == true;
            
            if (_processedOutputsEnabled)
            {
                // Initialize Butterworth filters
                // Sample rate: 476 Hz, Filter cutoff: 2 Hz
                _accelXFilter = new ButterworthLowPassFilter(476.0, 2.0);
                _accelYFilter = new ButterworthLowPassFilter(476.0, 2.0);
                _accelZFilter = new ButterworthLowPassFilter(476.0, 2.0);
                
                _logger.LogInformation("Processed outputs enabled - initialized Butterworth low-pass filters (2Hz cutoff, 476Hz sample rate)");
            }
            else
            {
                _accelXFilter = null;
                _accelYFilter = null;
                _accelZFilter = null;
            }
            
            if (_unitConfigurations != null)
            {
                _logger.LogInformation("StreamingFileProcessor initialized with {UnitCount} unit configurations:", _unitConfigurations.Count);
                foreach (var (sensorType, config) in _unitConfigurations)
                {
                    _logger.LogInformation("  {SensorType}: {UnitName} ({Polynomial})", 
                        sensorType, config.UnitName, config.Polynomial);
                }
            }
        }

        /// <summary>
        /// Process a PigView file with streaming approach (constant memory)
        /// </summary>
        public async Task<ProcessingResult> ProcessFileAsync(string filePath, BinaryDataStorage storage)
        {
            var startTime = DateTime.UtcNow;
            _logger.LogInformation("Starting streaming processing of file: {FilePath}", filePath);

            // Reset state for new file
            _previousPacketTimestamp = 0;
            _cumulativeSampleCount = 0;
            _packetNumber = 0;
            _timingCalibration = new TimingCalibrationData();
            _firstPacket = true;
            _packetsSinceLastEdge = 0;
            _currentHighRateInterval = 1.0 / 476.0;
            _currentMediumRateInterval = 1.0 / 119.0;
            _currentLowRateInterval = 1.0 / 12.0;
            _currentSegmentPacketCount = 0;

            // FileShare.Read lets other readers open the recording while it is processed, but not
            // writers.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fileStream);

            // Parse and validate header (same as DataService)
            var header = await ParseHeaderAsync(reader);
            var sensorCount = CalculateSensorCount(header);
            _logger.LogInformation("Parsed header: {SensorCount} sensors, High={HighRate}mHz, Medium={MediumRate}mHz, Low={LowRate}mHz",
                sensorCount, header.HighRate, header.MediumRate, header.LowRate);

            // Initialize sensor buffers
            var sensorBuffers = InitializeSensorBuffers(header);
            var timestampBuffers = InitializeTimestampBuffers(header);

            int packetsProcessed = 0;
            int totalSamplesWritten = 0;
            DateTime processingStartTime = DateTime.MinValue;
            DateTime processingEndTime = DateTime.MinValue;
            
            // Track progress to avoid excessive reports
            double lastReportedProgress = 0;
            int lastReportedPackets = 0;

            // Final progress reporting is handled in the completion section

            // Initial progress report
            _logger.LogInformation("Starting file processing - Initial progress report: 0.0%");
            await (ReportProgressAsync?.Invoke(0, 0, 0) ?? Task.CompletedTask);

            // Process file in batches
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // The parser returns null on a bad sync word or a read exception. In both cases
                // the stream may have advanced partway into the packet.
                var packet = await ParseDataPacketAsync(reader, header);
                if (packet == null)
                {
                    _logger.LogWarning("Failed to parse packet at position {Position}, seeking to next packet...", reader.BaseStream.Position);
                    
                    // Try to recover by seeking to next packet
                    var seekSuccess = await SeekToNextPacketAsync(reader);
                    if (!seekSuccess)
                    {
                        _logger.LogWarning("No more valid packets found, stopping processing at position {Position}/{Length}", 
                            reader.BaseStream.Position, reader.BaseStream.Length);
                        break;
                    }
                    continue; // Skip to next iteration to continue processing
                }

                // Track timestamps
                if (processingStartTime == DateTime.MinValue)
                    processingStartTime = packet.DateTime;
                processingEndTime = packet.DateTime;

                // Process packet into buffers
                await ProcessPacketIntoBuffersAsync(packet, header, sensorBuffers, timestampBuffers);
                packetsProcessed++;

                // Flush to storage and report progress every WRITE_BATCH_SIZE packets
                if (packetsProcessed % WRITE_BATCH_SIZE == 0)
                {
                    var batchSamples = await FlushBuffersToStorageAsync(storage, sensorBuffers, timestampBuffers);
                    totalSamplesWritten += batchSamples;
                    
                    // Report progress to UI
                    var progressPercent = (double)reader.BaseStream.Position / reader.BaseStream.Length * 100.0;
                    _logger.LogInformation("Batch write: {PacketCount} packets, wrote {SampleCount} samples, position {Position}/{Length} ({Percent:F1}%)",
                        packetsProcessed, totalSamplesWritten, reader.BaseStream.Position, reader.BaseStream.Length, progressPercent);
                    
                    _logger.LogInformation("Reporting progress (batch): {Percent:F1}%, {Samples} samples, {Packets} packets", 
                        progressPercent, totalSamplesWritten, packetsProcessed);
                    await (ReportProgressAsync?.Invoke(progressPercent, totalSamplesWritten, packetsProcessed) ?? Task.CompletedTask);
                    lastReportedProgress = progressPercent;
                    lastReportedPackets = packetsProcessed;
                }
                else
                {
                    // Regular progress reporting every 25 packets OR every 0.1% progress change OR every 50 packets
                    if (ReportProgressAsync != null)
                    {
                        // A report goes out when the count is a multiple of 25 or when at least 50
                        // packets have passed since the last report.
                        var shouldReport = packetsProcessed % 25 == 0 || 
                                         (packetsProcessed - lastReportedPackets >= 50);
                        
                        if (shouldReport)
                        {
                            var progressPercent = (double)reader.BaseStream.Position / reader.BaseStream.Length * 100.0;
                            // Multiples of 25 that move less than 0.1% are dropped unless 50
                            // packets have built up.
                            var significantChange = (progressPercent - lastReportedProgress >= 0.1) || 
                                                   (packetsProcessed - lastReportedPackets >= 50);
                            
                            if (significantChange)
                            {
                                _logger.LogInformation("Progress report: {Percent:F1}% ({Packets} packets, {Samples} samples)", 
                                    progressPercent, packetsProcessed, totalSamplesWritten);
                                await ReportProgressAsync(progressPercent, totalSamplesWritten, packetsProcessed);
                                lastReportedProgress = progressPercent;
                                lastReportedPackets = packetsProcessed;
                            }
                        }
                    }
                }

                // Memory management: GC every 10000 packets to keep memory usage constant
                if (packetsProcessed % 10000 == 0)
                {
                    GC.Collect(0, GCCollectionMode.Optimized);
                }
            }

            // Final flush of remaining data
            var finalSamples = await FlushBuffersToStorageAsync(storage, sensorBuffers, timestampBuffers);
            totalSamplesWritten += finalSamples;

            // Final progress report to ensure we reach 100%
            _logger.LogInformation("File processing complete - Final progress report: 100.0%");
            await (ReportProgressAsync?.Invoke(100.0, totalSamplesWritten, packetsProcessed) ?? Task.CompletedTask);
            
            // Calibrate timing based on collected anchors
            FinalizeTimingCalibration();
            
            var processingDuration = DateTime.UtcNow - startTime;
            _logger.LogInformation("Completed streaming processing: {PacketCount} packets, {SampleCount} samples in {Duration:F1}s",
                packetsProcessed, totalSamplesWritten, processingDuration.TotalSeconds);

            // A run with one packet, or with timestamps that go backwards, reports a zero
            // duration.
            var sensorDataDuration = processingEndTime > processingStartTime ? 
                processingEndTime - processingStartTime : TimeSpan.Zero;

            return new ProcessingResult
            {
                TotalSamples = totalSamplesWritten,
                PacketsProcessed = packetsProcessed,
                StartTime = processingStartTime,
                EndTime = processingEndTime,
                Duration = sensorDataDuration,
                SensorCount = sensorCount,
                ProcessingTimeSeconds = processingDuration.TotalSeconds,
                Header = header
            };
        }

        private async Task<PigDataFileHeader> ParseHeaderAsync(BinaryReader reader)
        {
            // Read sync word
            var syncWord = ReadUInt16BigEndian(reader);
            // The file must start with this big-endian sync value; anything else aborts the whole
            // file.
            if (syncWord != PigDataConstants.FILE_HEADER_SYNC)
                throw new InvalidOperationException($"Invalid file header sync word: 0x{syncWord:X4}");

            var header = new PigDataFileHeader
            {
                Version = reader.ReadByte()
            };
            
            _logger.LogInformation("Detected header version: {Version}", header.Version);

            // Parse based on version (following DataService logic)
            if (header.Version >= 6)
            {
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
                header.HighRate = ReadUInt32BigEndian(reader);
                header.MediumRate = ReadUInt32BigEndian(reader);
                header.LowRate = ReadUInt32BigEndian(reader);
                header.AnalogHighRateBitmap = ReadUInt32BigEndian(reader);
                header.AnalogMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.AnalogLowRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalHighRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalMediumRateBitmap = ReadUInt32BigEndian(reader);
                header.DigitalLowRateBitmap = ReadUInt32BigEndian(reader);
                
                // For modern firmware, if rate fields are 0, use defaults
                if (header.HighRate == 0 || header.MediumRate == 0)
                {
                    header.HighRate = 476000;    // 476.000 kHz
                    header.MediumRate = 119000;  // 119.000 kHz  
                    header.LowRate = 11900;      // 11.900 kHz
                }
                
                _logger.LogInformation("Modern header - AnalogHighRate: 0x{HighRate:X8}, AnalogMediumRate: 0x{MediumRate:X8}", 
                    header.AnalogHighRateBitmap, header.AnalogMediumRateBitmap);
            }
            else // Version 4, 5
            {
                // Set default rates and bitmaps for version 4-5
                header.HighRate = 476000;    // 476.000 kHz
                header.MediumRate = 119000;  // 119.000 kHz  
                header.LowRate = 11900;      // 11.900 kHz
                // 63 sets bits 0x01 to 0x20, which turns on accel and gyro. 17 sets 0x01 and 0x10,
                // which turns on pressure channel 1 and temperature.
                header.AnalogHighRateBitmap = 63;
                header.AnalogMediumRateBitmap = 17;
            }
            
            _logger.LogInformation("Header bitmaps - AnalogHighRate: 0x{HighRate:X8}, AnalogMediumRate: 0x{MediumRate:X8}", 
                header.AnalogHighRateBitmap, header.AnalogMediumRateBitmap);
            
            return header;
        }

        /// <summary>
        /// Parse a complete data packet
        /// </summary>
        private async Task<SensorDataPacket?> ParseDataPacketAsync(BinaryReader reader, PigDataFileHeader header)
        {
            try
            {
                var startPosition = reader.BaseStream.Position;

                // Read sync word and validate (MUST match DataService)
                var syncWord = ReadUInt16BigEndian(reader);
                // Each packet must start with this sync value; SeekToNextPacketAsync looks for the
                // same value.
                if (syncWord != PigDataConstants.DATA_PACKET_SYNC)
                {
                    _logger.LogDebug("Invalid sync word at position {Position}: 0x{SyncWord:X4}, expected 0x{ExpectedSync:X4}", 
                                   startPosition, syncWord, PigDataConstants.DATA_PACKET_SYNC);
                    // Back to the bad sync word, so that the resync search starts one byte after it.
                    reader.BaseStream.Position = startPosition;
                    return null; // Invalid packet - DataService expects continuous valid packets
                }

                // Read packet header using DataService format
                var packet = new SensorDataPacket
                {
                    Timestamp = ReadUInt32BigEndian(reader),
                    InputBitmap = ReadUInt32BigEndian(reader)
                };
                // The timestamp is a whole number of seconds after EPOCH_START.
                packet.DateTime = PigDataConstants.EPOCH_START.AddSeconds(packet.Timestamp);

                // Store current packet for filled samples creation
                _currentPacket = packet;

                // Determine available data based on bitmaps (using DataService bit order)
                var hasOdometer = (header.AnalogLowRateBitmap & 0x00000004) != 0; // $04 (low rate)
                var hasPressure = (header.AnalogMediumRateBitmap & 0x00000001) != 0; // $01
                var hasAccel = (header.AnalogHighRateBitmap & 0x00000001) != 0;    // $01
                var hasGyro = (header.AnalogHighRateBitmap & 0x00000008) != 0;     // $08

                _logger.LogDebug("Parsing packet at position {Position}: timestamp={Timestamp}, hasOdometer={HasOdometer}, hasPressure={HasPressure}, hasAccel={HasAccel}, hasGyro={HasGyro}", 
                               startPosition, packet.Timestamp, hasOdometer, hasPressure, hasAccel, hasGyro);

                // Parse sensor data (order: Odometer, Temperature, Pressure, Accel, Gyro)
                
                // Odometer data first (if present)
                if (hasOdometer)
                {
                    packet.Odometer = ReadUInt32BigEndian(reader);
                }

                // Temperature and Pressure data (10 medium rate samples)
                if ((header.AnalogMediumRateBitmap & 0x000000F3) != 0) // Any medium rate sensors present (including 0xF0 high bits)
                {
                    // Always array - read 10 samples in DataService order: Temp, Pressure, PressureChannel2
                    packet.Temperature = new ushort[10];
                    for (int i = 0; i < 10; i++)
                        packet.Temperature[i] = ReadUInt16BigEndian(reader);
                    
                    packet.Pressure = new ushort[10];
                    for (int i = 0; i < 10; i++)
                        packet.Pressure[i] = ReadUInt16BigEndian(reader);
                    
                    // Check for second pressure sensor (bit 0x02)
                    if ((header.AnalogMediumRateBitmap & 0x00000002) != 0) // $02 - pressure_present_2
                    {
                        packet.PressureChannel2 = new ushort[10];
                        for (int i = 0; i < 10; i++)
                            packet.PressureChannel2[i] = ReadUInt16BigEndian(reader);
                    }
                }

                // Accelerometer data (40 high rate samples)
                if (hasAccel)
                {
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

                // Gyroscope data (40 high rate samples)
                if (hasGyro)
                {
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

                // Additional sensors
                var hasBatteryVoltageArray = (header.AnalogHighRateBitmap & 0x00000040) != 0; // $40 - Battery voltage array
                var hasGeometrySensor = (header.AnalogHighRateBitmap & 0x00000100) != 0;      // $100 - Geometry sensor

                // Only one of these two blocks is read. If both bits are set, the geometry samples
                // are never read, even though a geometry buffer is still created.
                if (hasBatteryVoltageArray)
                {
                    packet.BatteryVoltageArray = new short[40];
                    for (int i = 0; i < 40; i++)
                        packet.BatteryVoltageArray[i] = ReadInt16BigEndian(reader);
                }
                else if (hasGeometrySensor)
                {
                    packet.GeometrySensor = new short[40];
                    for (int i = 0; i < 40; i++)
                        packet.GeometrySensor[i] = ReadInt16BigEndian(reader);
                }

                var endPosition = reader.BaseStream.Position;
                _logger.LogDebug("Successfully parsed packet, read {BytesRead} bytes from position {StartPosition} to {EndPosition}", 
                               endPosition - startPosition, startPosition, endPosition);

                return packet;
            }
            catch (EndOfStreamException ex)
            {
                _logger.LogError(ex, "End of stream reached while parsing packet at position {Position}/{Length}", 
                               reader.BaseStream.Position, reader.BaseStream.Length);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing packet at position {Position}/{Length}", 
                               reader.BaseStream.Position, reader.BaseStream.Length);
                return null;
            }
        }

        /// <summary>
        /// Seek to the next packet sync word for recovery from parsing errors
        /// </summary>
        private async Task<bool> SeekToNextPacketAsync(BinaryReader reader)
        {
            var buffer = new byte[2];
            
            // Search for next sync word starting from current position
            while (reader.BaseStream.Position < reader.BaseStream.Length - 1)
            {
                // Read 2 bytes at current position
                reader.BaseStream.Position++; // Move forward by 1 byte
                
                if (reader.BaseStream.Read(buffer, 0, 2) == 2)
                {
                    var syncWord = BinaryPrimitives.ReadUInt16BigEndian(buffer);
                    
                    if (syncWord == PigDataConstants.DATA_PACKET_SYNC)
                    {
                        // Found sync word, position at the beginning of it
                        reader.BaseStream.Position -= 2;
                        return true;
                    }
                    else
                    {
                        // Not the right sync word, go back to try the next position
                        reader.BaseStream.Position -= 2;
                    }
                }
            }
            
            return false; // No more packets found
        }

        /// <summary>
        /// Initialize sensor buffers based on header configuration
        /// </summary>
        private Dictionary<SensorType, List<float>> InitializeSensorBuffers(PigDataFileHeader header)
        {
            var buffers = new Dictionary<SensorType, List<float>>();

            // High rate sensors - using bit values from DataService
            if ((header.AnalogHighRateBitmap & 0x00000001) != 0) // $01 - Accelerometer
            {
                buffers[SensorType.AccelerometerX] = new List<float>();
                buffers[SensorType.AccelerometerY] = new List<float>();
                buffers[SensorType.AccelerometerZ] = new List<float>();
                
                // Add processed sensor types when processing is enabled
                if (_processedOutputsEnabled)
                {
                    buffers[SensorType.AccelerometerXFiltered] = new List<float>();
                    buffers[SensorType.AccelerometerYFiltered] = new List<float>();
                    buffers[SensorType.AccelerometerZFiltered] = new List<float>();
                    buffers[SensorType.TiltAngle] = new List<float>();
                    buffers[SensorType.ClockPosition] = new List<float>();
                }
            }
            if ((header.AnalogHighRateBitmap & 0x00000008) != 0) // $08 - Gyroscope
            {
                buffers[SensorType.GyroscopeX] = new List<float>();
                buffers[SensorType.GyroscopeY] = new List<float>();
                buffers[SensorType.GyroscopeZ] = new List<float>();
            }

            // Medium rate sensors - using bit values from DataService
            if ((header.AnalogMediumRateBitmap & 0x00000001) != 0) // $01 - Pressure sensor/channel 1
            {
                var pressureSensorType = GetPressureSensorType(header);
                buffers[pressureSensorType] = new List<float>();
            }
            if ((header.AnalogMediumRateBitmap & 0x00000002) != 0) // $02 - Pressure sensor/channel 2  
            {
                var pressureChannel2SensorType = GetPressureChannel2SensorType(header);
                buffers[pressureChannel2SensorType] = new List<float>();
            }
            if ((header.AnalogMediumRateBitmap & 0x00000010) != 0) // $10 - Temperature
                buffers[SensorType.Temperature] = new List<float>();

            // Additional high rate sensors - using bit values from DataService
            if ((header.AnalogHighRateBitmap & 0x00000040) != 0) // $40 - BatteryVoltageArray
                buffers[SensorType.BatteryVoltageHighRate] = new List<float>();
            if ((header.AnalogHighRateBitmap & 0x00000100) != 0) // $100 - Geometry sensor
                buffers[SensorType.GeometrySensor] = new List<float>();

            // Low rate sensors - always include Digital SmartGauge if present
            if ((header.DigitalLowRateBitmap & 0x00000001) != 0) // $01 - DigitalSmartGauge
                buffers[SensorType.DigitalSmartGauge] = new List<float>();

            return buffers;
        }

        /// <summary>
        /// Initialize timestamp buffers based on header configuration
        /// </summary>
        private Dictionary<SensorType, List<long>> InitializeTimestampBuffers(PigDataFileHeader header)
        {
            var buffers = new Dictionary<SensorType, List<long>>();

            // High rate sensors - using bit values from DataService
            if ((header.AnalogHighRateBitmap & 0x00000001) != 0) // $01 - Accelerometer
            {
                buffers[SensorType.AccelerometerX] = new List<long>();
                buffers[SensorType.AccelerometerY] = new List<long>();
                buffers[SensorType.AccelerometerZ] = new List<long>();
                
                // Add timestamp buffers for processed sensor types when processing is enabled
                if (_processedOutputsEnabled)
                {
                    buffers[SensorType.AccelerometerXFiltered] = new List<long>();
                    buffers[SensorType.AccelerometerYFiltered] = new List<long>();
                    buffers[SensorType.AccelerometerZFiltered] = new List<long>();
                    buffers[SensorType.TiltAngle] = new List<long>();
                    buffers[SensorType.ClockPosition] = new List<long>();
                }
            }
            if ((header.AnalogHighRateBitmap & 0x00000008) != 0) // $08 - Gyroscope
            {
                buffers[SensorType.GyroscopeX] = new List<long>();
                buffers[SensorType.GyroscopeY] = new List<long>();
                buffers[SensorType.GyroscopeZ] = new List<long>();
            }

            // Medium rate sensors - using bit values from DataService
            if ((header.AnalogMediumRateBitmap & 0x00000001) != 0) // $01 - Pressure sensor/channel 1
            {
                var pressureSensorType = GetPressureSensorType(header);
                buffers[pressureSensorType] = new List<long>();
            }
            if ((header.AnalogMediumRateBitmap & 0x00000002) != 0) // $02 - Pressure sensor/channel 2  
            {
                var pressureChannel2SensorType = GetPressureChannel2SensorType(header);
                buffers[pressureChannel2SensorType] = new List<long>();
            }
            if ((header.AnalogMediumRateBitmap & 0x00000010) != 0) // $10 - Temperature
                buffers[SensorType.Temperature] = new List<long>();

            // Additional high rate sensors - using bit values from DataService
            if ((header.AnalogHighRateBitmap & 0x00000040) != 0) // $40 - BatteryVoltageArray
                buffers[SensorType.BatteryVoltageHighRate] = new List<long>();
            if ((header.AnalogHighRateBitmap & 0x00000100) != 0) // $100 - Geometry sensor
                buffers[SensorType.GeometrySensor] = new List<long>();

            // Low rate sensors - always include Digital SmartGauge if present
            if ((header.DigitalLowRateBitmap & 0x00000001) != 0) // $01 - DigitalSmartGauge
                buffers[SensorType.DigitalSmartGauge] = new List<long>();

            return buffers;
        }

        /// <summary>
        /// Process parsed packet into sensor buffers with precise timing calculations
        /// </summary>
        private async Task ProcessPacketIntoBuffersAsync(
            SensorDataPacket packet, 
            PigDataFileHeader header,
            Dictionary<SensorType, List<float>> sensorBuffers,
            Dictionary<SensorType, List<long>> timestampBuffers)
        {
            // DETECT TIMING ANCHORS: Check for inter-packet timestamp edges
            DetectTimingAnchor(packet, header);
            
            int totalSamplesAdded = 0;
            _logger.LogDebug("=== TIMING ANCHOR PROCESSING ===");
            _logger.LogDebug("Packet #{PacketNumber}: timestamp={Timestamp}, DateTime={DateTime}", _packetNumber, packet.Timestamp, packet.DateTime);
            _logger.LogDebug("Cumulative samples: {Cumulative}", _cumulativeSampleCount);
            
            // Generate sequential timestamps for high-rate samples based on sampling rate
            long[]? sharedHighRateTimestamps = null;
            int highRateSampleCount = 0;
            // All three accel axes come from the same packet block, each 40 long when present. The
            // first non-null length sets the timestamp count.
            if (packet.AccelX != null || packet.AccelY != null || packet.AccelZ != null)
            {
                int actualSampleCount = (packet.AccelX?.Length ?? packet.AccelY?.Length ?? packet.AccelZ?.Length ?? 0);
                sharedHighRateTimestamps = CalculateHighRateTimestamps(actualSampleCount);
                highRateSampleCount = actualSampleCount;
            }

            // Use shared timestamps for all high-rate accelerometer samples
            ProcessAccelerometerData(packet, sensorBuffers, timestampBuffers, sharedHighRateTimestamps);
            totalSamplesAdded += highRateSampleCount;

            int gyroSampleCount = 0;
            
            // Gyroscope data (high rate - uses same timestamps as accelerometer)
            if (packet.GyroX != null || packet.GyroY != null || packet.GyroZ != null)
            {
                // When accel timestamps exist, gyro samples are not added to totalSamplesAdded, so
                // _cumulativeSampleCount counts only one high-rate stream per packet.
                if (sharedHighRateTimestamps == null)
                {
                    int actualSampleCount = (packet.GyroX?.Length ?? packet.GyroY?.Length ?? packet.GyroZ?.Length ?? 0);
                    sharedHighRateTimestamps = CalculateHighRateTimestamps(actualSampleCount);
                    gyroSampleCount = actualSampleCount;
                }
            }
            
            if (packet.GyroX != null && sharedHighRateTimestamps != null)
            {
                for (int i = 0; i < packet.GyroX.Length; i++)
                {
                    var rawValue = packet.GyroX[i];
                    var scaledValue = ApplyUnitScaling(SensorType.GyroscopeX, rawValue);
                    sensorBuffers[SensorType.GyroscopeX].Add(scaledValue);
                    timestampBuffers[SensorType.GyroscopeX].Add(sharedHighRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} GyroX samples to buffer (unit scaled)", packet.GyroX.Length);
            }

            if (packet.GyroY != null && sharedHighRateTimestamps != null)
            {
                for (int i = 0; i < packet.GyroY.Length; i++)
                {
                    var rawValue = packet.GyroY[i];
                    var scaledValue = ApplyUnitScaling(SensorType.GyroscopeY, rawValue);
                    sensorBuffers[SensorType.GyroscopeY].Add(scaledValue);
                    timestampBuffers[SensorType.GyroscopeY].Add(sharedHighRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} GyroY samples to buffer (unit scaled)", packet.GyroY.Length);
            }

            if (packet.GyroZ != null && sharedHighRateTimestamps != null)
            {
                for (int i = 0; i < packet.GyroZ.Length; i++)
                {
                    var rawValue = packet.GyroZ[i];
                    var scaledValue = ApplyUnitScaling(SensorType.GyroscopeZ, rawValue);
                    sensorBuffers[SensorType.GyroscopeZ].Add(scaledValue);
                    timestampBuffers[SensorType.GyroscopeZ].Add(sharedHighRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} GyroZ samples to buffer (unit scaled)", packet.GyroZ.Length);
            }

            // Add gyro sample count (only when gyro generated the timestamps)
            totalSamplesAdded += gyroSampleCount;

            // Medium rate sensors (pressure/temp) - 10 samples per packet
            int mediumRateSampleCount = 0;
            long[]? sharedMediumRateTimestamps = null;
            
            // Pressure and temperature data (medium rate - separate timestamps)
            if (packet.Temperature != null || packet.Pressure != null || packet.PressureChannel2 != null)
            {
                int actualSampleCount = (packet.Temperature?.Length ?? packet.Pressure?.Length ?? packet.PressureChannel2?.Length ?? 0);
                sharedMediumRateTimestamps = CalculateMediumRateTimestamps(actualSampleCount);
                mediumRateSampleCount = actualSampleCount;
            }

            // Each packet carries both temperature and pressure, but a channel that the medium-rate
            // bitmap leaves out has no buffer and is skipped.
            if (packet.Temperature != null && sharedMediumRateTimestamps != null && sensorBuffers.ContainsKey(SensorType.Temperature))
            {
                for (int i = 0; i < packet.Temperature.Length; i++)
                {
                    var rawValue = packet.Temperature[i];
                    var scaledValue = ApplyUnitScaling(SensorType.Temperature, rawValue);
                    sensorBuffers[SensorType.Temperature].Add(scaledValue);
                    timestampBuffers[SensorType.Temperature].Add(sharedMediumRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} Temperature samples to buffer (unit scaled)", packet.Temperature.Length);
            }

            if (packet.Pressure != null && sharedMediumRateTimestamps != null && sensorBuffers.ContainsKey(GetPressureSensorType(header)))
            {
                var pressureSensorType = GetPressureSensorType(header);
                for (int i = 0; i < packet.Pressure.Length; i++)
                {
                    var rawValue = packet.Pressure[i];
                    var scaledValue = ApplyUnitScaling(pressureSensorType, rawValue);
                    sensorBuffers[pressureSensorType].Add(scaledValue);
                    timestampBuffers[pressureSensorType].Add(sharedMediumRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} Pressure samples to buffer (unit scaled, {SensorType})", 
                               packet.Pressure.Length, pressureSensorType);
            }

            if (packet.PressureChannel2 != null && sharedMediumRateTimestamps != null)
            {
                var pressureChannel2SensorType = GetPressureChannel2SensorType(header);
                for (int i = 0; i < packet.PressureChannel2.Length; i++)
                {
                    var rawValue = packet.PressureChannel2[i];
                    var scaledValue = ApplyUnitScaling(pressureChannel2SensorType, rawValue);
                    sensorBuffers[pressureChannel2SensorType].Add(scaledValue);
                    timestampBuffers[pressureChannel2SensorType].Add(sharedMediumRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} PressureChannel2 samples to buffer (unit scaled, {SensorType})", 
                               packet.PressureChannel2.Length, pressureChannel2SensorType);
            }

            // Add medium rate sample count
            totalSamplesAdded += mediumRateSampleCount;

            // Additional high-rate sensors: BatteryVoltageArray or GeometrySensor
            int additionalSampleCount = 0;
            if (packet.BatteryVoltageArray != null || packet.GeometrySensor != null)
            {
                // Battery or geometry samples only add to the sample count when they produced the
                // timestamps, which matches the gyro rule above.
                if (sharedHighRateTimestamps == null)
                {
                    int actualSampleCount = (packet.BatteryVoltageArray?.Length ?? packet.GeometrySensor?.Length ?? 0);
                    sharedHighRateTimestamps = CalculateHighRateTimestamps(actualSampleCount);
                    additionalSampleCount = actualSampleCount;
                }
            }

            if (packet.BatteryVoltageArray != null && sharedHighRateTimestamps != null)
            {
                for (int i = 0; i < packet.BatteryVoltageArray.Length; i++)
                {
                    var rawValue = packet.BatteryVoltageArray[i];
                    var scaledValue = ApplyUnitScaling(SensorType.BatteryVoltageHighRate, rawValue);
                    sensorBuffers[SensorType.BatteryVoltageHighRate].Add(scaledValue);
                    timestampBuffers[SensorType.BatteryVoltageHighRate].Add(sharedHighRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} BatteryVoltageHighRate samples to buffer (unit scaled)", packet.BatteryVoltageArray.Length);
            }

            if (packet.GeometrySensor != null && sharedHighRateTimestamps != null)
            {
                for (int i = 0; i < packet.GeometrySensor.Length; i++)
                {
                    var rawValue = packet.GeometrySensor[i];
                    var scaledValue = ApplyUnitScaling(SensorType.GeometrySensor, rawValue);
                    sensorBuffers[SensorType.GeometrySensor].Add(scaledValue);
                    timestampBuffers[SensorType.GeometrySensor].Add(sharedHighRateTimestamps[i]);
                }
                _logger.LogDebug("Added {Count} GeometrySensor samples to buffer (unit scaled)", packet.GeometrySensor.Length);
            }

            // Add additional sensor sample count
            totalSamplesAdded += additionalSampleCount;

            // Digital SmartGauge (video trigger) - LOW RATE: one sample per packet when available
            if ((header.DigitalLowRateBitmap & 0x00000001) != 0) // DigitalSmartGauge sensor available
            {
                // The sample takes one value per packet from bit 0 of the packet's input bitmap,
                // no matter what the other bits hold.
                bool digitalInputBit = (packet.InputBitmap & 0x00000001) != 0; // Bit 0 is Digital SmartGauge
                float scaledValue = digitalInputBit ? 1.0f : 0.0f; // Convert boolean to float
                long digitalTimestamp = CalculateLowRateTimestamp(); // Use proper low-rate timestamp
                sensorBuffers[SensorType.DigitalSmartGauge].Add(scaledValue);
                timestampBuffers[SensorType.DigitalSmartGauge].Add(digitalTimestamp);
                _logger.LogDebug("Added 1 DigitalSmartGauge sample to buffer: bit={Bit}, InputBitmap=0x{InputBitmap:X8}", 
                               digitalInputBit ? 1 : 0, packet.InputBitmap);
            }

            // Update cumulative counters
            _cumulativeSampleCount += totalSamplesAdded;
            // A second increment for the same packet; DetectTimingAnchor already advanced this
            // counter once.
            _packetNumber++;

            _logger.LogDebug("Total samples added to buffers from this packet: {TotalSamples}", totalSamplesAdded);
            _logger.LogDebug("Cumulative samples after this packet: {Cumulative}", _cumulativeSampleCount);
        }

        /// <summary>
        /// Flush all buffers to storage and clear them
        /// </summary>
        private async Task<int> FlushBuffersToStorageAsync(
            BinaryDataStorage storage,
            Dictionary<SensorType, List<float>> sensorBuffers,
            Dictionary<SensorType, List<long>> timestampBuffers)
        {
            int totalSamples = 0;

            _logger.LogInformation("=== FLUSHING BUFFERS TO STORAGE ===");
            
            foreach (var sensorType in sensorBuffers.Keys)
            {
                var values = sensorBuffers[sensorType];
                // Throws if a sensor key has no matching timestamp buffer.
                var timestamps = timestampBuffers[sensorType];

                _logger.LogInformation("Processing buffer for {SensorType}: {ValueCount} values, {TimestampCount} timestamps", 
                                     sensorType, values.Count, timestamps.Count);

                if (values.Count > 0)
                {
                    // Log first few values for verification
                    _logger.LogInformation("Sample {SensorType} values: [{First}, {Second}, ..., {Last}]", 
                                         sensorType, 
                                         values[0], 
                                         values.Count > 1 ? values[1] : 0.0f,
                                         values[values.Count - 1]);

                    // Write to storage
                    await storage.AppendSensorDataAsync(sensorType, values.ToArray(), timestamps.ToArray()).ConfigureAwait(false);
                    totalSamples += values.Count;

                    _logger.LogInformation("Successfully wrote {Count} {SensorType} samples to storage", values.Count, sensorType);

                    // Clear buffers
                    values.Clear();
                    timestamps.Clear();
                }
                else
                {
                    _logger.LogInformation("No data to write for {SensorType}", sensorType);
                }
            }

            _logger.LogInformation("=== COMPLETED BUFFER FLUSH: {TotalSamples} samples written ===", totalSamples);
            return totalSamples;
        }

        /// <summary>
        /// Create project metadata from header
        /// </summary>
        internal async Task<ProjectMetadata> CreateProjectMetadataAsync(
            BinaryDataStorage storage,
            PigDataFileHeader header,
            string projectName,
            DateTime startTime,
            DateTime endTime)
        {
            // Check if metadata already exists
            var existingMetadata = await storage.LoadMetadataAsync().ConfigureAwait(false);
            // Existing metadata is returned unchanged, so the sensor list for a reused project is
            // never rebuilt.
            if (existingMetadata != null)
                return existingMetadata;

            // Determine available sensors based on header bitmaps (matching DataService)
            var sensors = new List<SensorType>();

            // High rate sensors
            if ((header.AnalogHighRateBitmap & 0x00000001) != 0) // $01 - Accelerometer
            {
                sensors.Add(SensorType.AccelerometerX);
                sensors.Add(SensorType.AccelerometerY);
                sensors.Add(SensorType.AccelerometerZ);
            }
            if ((header.AnalogHighRateBitmap & 0x00000008) != 0) // $08 - Gyroscope  
            {
                sensors.Add(SensorType.GyroscopeX);
                sensors.Add(SensorType.GyroscopeY);
                sensors.Add(SensorType.GyroscopeZ);
            }

            // Medium rate sensors
            if ((header.AnalogMediumRateBitmap & 0x00000001) != 0) // $01 - Pressure sensor/channel 1
            {
                var pressureSensorType = GetPressureSensorType(header);
                sensors.Add(pressureSensorType);
            }
            if ((header.AnalogMediumRateBitmap & 0x00000002) != 0) // $02 - Pressure sensor/channel 2
            {
                var pressureChannel2SensorType = GetPressureChannel2SensorType(header);
                sensors.Add(pressureChannel2SensorType);
            }
            if ((header.AnalogMediumRateBitmap & 0x00000010) != 0) // $10 - Temperature
            {
                sensors.Add(SensorType.Temperature);
            }

            // Additional high rate sensors
            if ((header.AnalogHighRateBitmap & 0x00000040) != 0) // $40 - BatteryVoltageArray
            {
                sensors.Add(SensorType.BatteryVoltageHighRate);
            }
            if ((header.AnalogHighRateBitmap & 0x00000100) != 0) // $100 - Geometry sensor
            {
                sensors.Add(SensorType.GeometrySensor);
            }

            // Low rate sensors - Digital SmartGauge
            if ((header.DigitalLowRateBitmap & 0x00000001) != 0) // $01 - DigitalSmartGauge
            {
                sensors.Add(SensorType.DigitalSmartGauge);
            }

            var metadata = new ProjectMetadata
            {
                Sensors = sensors,
                HighSampleRate = header.HighRate / 1000.0,
                MediumSampleRate = header.MediumRate / 1000.0,
                StartTime = startTime,
                EndTime = endTime,
                ProjectName = projectName,
                Version = 1,
                SensorUnits = _unitConfigurations ?? new Dictionary<SensorType, PigViewAnalytics.Core.Models.UnitConfiguration>()
            };

            await storage.InitializeProjectAsync(metadata).ConfigureAwait(false);
            return metadata;
        }

        // Helper methods for binary reading
        private ushort ReadUInt16BigEndian(BinaryReader reader)
        {
            // ReadBytes returns fewer bytes at the end of the stream, and BinaryPrimitives then
            // throws, which the packet parser catches.
            return BinaryPrimitives.ReadUInt16BigEndian(reader.ReadBytes(2));
        }

        private uint ReadUInt32BigEndian(BinaryReader reader)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(reader.ReadBytes(4));
        }

        private short ReadInt16BigEndian(BinaryReader reader)
        {
            return BinaryPrimitives.ReadInt16BigEndian(reader.ReadBytes(2));
        }

        /// <summary>
        /// Counts bitmap flags, not created buffers. Example: 63 in high-rate and 17 in medium-rate
        /// give 6 + 2 = 8.
        /// </summary>
        private int CalculateSensorCount(PigDataFileHeader header)
        {
            // Calculate theoretical sensor count based on bitmaps (following DataService logic)
            int count = 0;
            if ((header.AnalogHighRateBitmap & 0x00000001) != 0) count++; // accel_x
            if ((header.AnalogHighRateBitmap & 0x00000002) != 0) count++; // accel_y
            if ((header.AnalogHighRateBitmap & 0x00000004) != 0) count++; // accel_z
            if ((header.AnalogHighRateBitmap & 0x00000008) != 0) count++; // gyro (one per packet)
            if ((header.AnalogHighRateBitmap & 0x00000010) != 0) count++; // excitation
            if ((header.AnalogHighRateBitmap & 0x00000020) != 0) count++; // charge
            if ((header.AnalogMediumRateBitmap & 0x00000001) != 0) count++; // pressure_ch1
            if ((header.AnalogMediumRateBitmap & 0x00000002) != 0) count++; // pressure_ch2
            if ((header.AnalogMediumRateBitmap & 0x00000010) != 0) count++; // temperature
            if ((header.AnalogHighRateBitmap & 0x00000040) != 0) count++; // battery_voltage_high_rate / smartgauge_rpm
            if ((header.AnalogHighRateBitmap & 0x00000100) != 0) count++; // geometry
            return count;
        }
        
        /// <summary>
        /// Detect timing anchors when packet timestamps change
        /// </summary>
        private void DetectTimingAnchor(SensorDataPacket packet, PigDataFileHeader header)
        {
            // This increment runs before ProcessPacketIntoBuffersAsync increments _packetNumber
            // again, so the counter advances by two per packet and anchors record that doubled
            // value.
            _packetNumber++;
            _packetsSinceLastEdge++;
            
            var packetTimestamp = packet.Timestamp;
            
            bool isTimestampEdge = false;
            if (_firstPacket)
            {
                // First packet always creates an anchor
                isTimestampEdge = true;
                Console.WriteLine($"🏁 FIRST PACKET: Timestamp={packetTimestamp}, DateTime={packet.DateTime:HH:mm:ss.fff}");
                DebugTimingState(packet, isTimestampEdge, "FIRST_PACKET");
            }
            else
            {
                // Detect edge where timestamp increments: 0->1, 1->2, etc. (AT LEAST +1)
                uint previousTimestamp = _previousPacketTimestamp;
                // Unsigned subtraction: a timestamp that goes backwards wraps to a huge value, so
                // it still counts as an edge; only an equal timestamp (diff 0) is not an edge.
                uint timestampDiff = packetTimestamp - previousTimestamp;
                
                isTimestampEdge = timestampDiff >= 1;
                
                if (isTimestampEdge)
                {
                    Console.WriteLine("🚩 TIMESTAMP EDGE DETECTED:");
                    Console.WriteLine($"   Previous: {previousTimestamp} -> Current: {packetTimestamp} (diff: {timestampDiff})");
                    Console.WriteLine($"   Packets since last edge: {_packetsSinceLastEdge}");
                    Console.WriteLine($"   Total samples in this segment: {_packetsSinceLastEdge * 40}");
                    Console.WriteLine($"   DateTime: {packet.DateTime:HH:mm:ss.fff}");
                    Console.WriteLine("   Expected packets per second: 11-12 (440-480 samples)");
                    
                    // Check if this matches expected pattern
                    if (_packetsSinceLastEdge < 10 || _packetsSinceLastEdge > 15) 
                    {
                        Console.WriteLine($"   ⚠️  WARNING: Unexpected packet count! Expected 11-12, got {_packetsSinceLastEdge}");
                    }
                    else 
                    {
                        Console.WriteLine($"   ✅ Packet count looks good: {_packetsSinceLastEdge}");
                    }
                    
                    DebugTimingState(packet, isTimestampEdge, "EDGE_DETECTED");
                }
            }
            
            if (isTimestampEdge)
            {
                // Create timing anchor (this is a new timestamp second)
                var anchor = new TimingAnchor
                {
                    PacketTimestamp = packetTimestamp,
                    EdgeTime = packet.DateTime, // This marks the start of a new second
                    CumulativeSampleIndex = _cumulativeSampleCount,
                    PacketNumber = _packetNumber
                };
                
                _timingCalibration.Anchors.Add(anchor);
                Console.WriteLine($"   📍 Created anchor #{_timingCalibration.Anchors.Count}: {packet.DateTime:HH:mm:ss.fff}");
                
                // CRITICAL: Use the packet count since LAST timestamp edge
                // This is the actual N: number of packets containing this timestamp
                _currentSegmentPacketCount = _packetsSinceLastEdge;
                // Reset to zero so the edge packet itself sits at position 0 of the new segment;
                // the timestamp helpers read this counter as the packet's index within the
                // segment.
                _packetsSinceLastEdge = 0; // Reset for this new timestamp second
            }
            
            _previousPacketTimestamp = packetTimestamp;
            _firstPacket = false;
            
            // Debug: Show timestamp progression
            if (_packetNumber % 100 == 0)
            {
                Console.WriteLine($"📦 Packet #{_packetNumber}: Timestamp={packetTimestamp}, PacketsSinceEdge={_packetsSinceLastEdge}");
            }
        }
        
        /// <summary>
        /// DEBUG: Build a snapshot of the timing state for troubleshooting
        /// </summary>
        private void DebugTimingState(SensorDataPacket packet, bool isEdge, string context)
        {
            var debugInfo = new
            {
                Context = context,
                PacketNumber = _packetNumber,
                Timestamp = packet.Timestamp,
                PreviousTimestamp = _previousPacketTimestamp,
                TimestampDiff = packet.Timestamp - _previousPacketTimestamp,
                PacketsSinceLastEdge = _packetsSinceLastEdge,
                SamplesSinceLastEdge = _packetsSinceLastEdge * 40,
                IsTimestampEdge = isEdge,
                DateTime = packet.DateTime,
                AnchorCount = _timingCalibration.Anchors.Count
            };
            
            // The snapshot is built and thrown away, so it has no effect on state.
            _ = debugInfo.ToString();
        }
        
        /// <summary>
        /// Create a timing segment using PacketsSinceLastEdge (N = packets containing this timestamp)
        /// </summary>
        private void CalculateTimingSegmentFromPacketCount(int packetCountSinceLastEdge)
        {
            var anchors = _timingCalibration.Anchors;
            if (anchors.Count < 2) 
            {
                return;
            }
            
            // With two or more anchors, the most recent pair brackets the second that has just
            // ended.
            var startAnchor = anchors[anchors.Count - 2]; // Previous timestamp edge (AT timestamp T)
            var endAnchor = anchors[anchors.Count - 1];   // Current timestamp edge (AT timestamp T+1)
            
            // Duration between timestamp boundaries
            var timeDuration = endAnchor.EdgeTime - startAnchor.EdgeTime;
            
            // Use PacketsSinceLastEdge (N) as the packet count, but fill only (N-1) * 40 timestamps:
            // the last packet (40 samples) is never timestamped
            int sampleCount = Math.Max(1, (packetCountSinceLastEdge - 1) * 40);
            
            // Sampling rate from packet count: N * 40 samples per second
            double totalSamples = packetCountSinceLastEdge * 40;
            // Example: 12 packets give 480 samples per second and 10,000,000 / 480 = 20833 ticks
            // per sample. The zero guard only applies if N is 0.
            long sampleIntervalTicks = totalSamples > 0 ? (long)(TimeSpan.TicksPerSecond / totalSamples) : 0;
            
            // Sample range for interpolation: 0 to sampleCount-1 (truncating last packet)
            var timingSegment = new TimingSegment
            {
                StartAnchor = startAnchor,
                EndAnchor = endAnchor,
                SampleCount = sampleCount, // Only filled sample positions (N-1)*40
                Duration = timeDuration,
                ActualSamplingRate = totalSamples,
                SampleIntervalTicks = sampleIntervalTicks,
                SampleRange = (0, sampleCount - 1) // For interpolation only
            };
            
            _timingCalibration.Segments.Add(timingSegment);
            
            _logger.LogInformation("=== TIMING SEGMENT CALCULATED (PACKET-BASED) ===");
            _logger.LogInformation("Segment {SegmentNum}: {StartTime} -> {EndTime}", 
                                  _timingCalibration.Segments.Count,
                                  startAnchor.EdgeTime,
                                  endAnchor.EdgeTime);
            _logger.LogInformation("Packets (N): {N}, Samples filled: (N-1)*40 = {SamplesFilled}", 
                                  packetCountSinceLastEdge, sampleCount);
            _logger.LogInformation("Rate: N*40 = {Rate:F1} Hz, Duration: {Duration:F3}s", 
                                  totalSamples, timeDuration.TotalSeconds);
            _logger.LogInformation("✅ CONSISTENT with timestamp filling rates");
        }

        
        /// <summary>
        /// Calculate timestamps for high-rate sensor samples (40 samples per packet)
        /// </summary>
        private long[] CalculateHighRateTimestamps(int sampleCount)
        {
            var timestamps = new long[sampleCount];
            
            var currentPacket = _currentPacket;
            if (currentPacket == null)
            {
                // Fallback: use current time
                long fallbackIntervalTicks = 21008L;
                long nowTicks = DateTime.UtcNow.Ticks;
                for (int i = 0; i < sampleCount; i++)
                {
                    timestamps[i] = nowTicks + (i * fallbackIntervalTicks);
                }
                return timestamps;
            }
            
            // Work backward from second boundary using N-packet structure
            // The timestamp edge marks t+1, so current packet samples fall BEFORE the edge
            if (_timingCalibration.Anchors.Count >= 2)
            {
                // Get timing anchors for interpolation
                var currentAnchor = _timingCalibration.Anchors.Last();      // The edge time (t+1)
                var previousAnchor = _timingCalibration.Anchors[_timingCalibration.Anchors.Count - 2]; // Previous second (t)
                
                var endTicks = currentAnchor.EdgeTime.Ticks;  // Edge time (after second boundary)
                var startTicks = previousAnchor.EdgeTime.Ticks;   // Previous second boundary
                
                // N packets contain exactly 40*N samples
                int packetCount = _currentSegmentPacketCount; // This is N - number of packets in the last segment
                int totalSamples = packetCount * 40; // True sample count
                // Example: N = 12 gives 480 samples and 479 intervals. The last sample lands
                // exactly on endTicks and the first lands on startTicks.
                int interpolationSteps = totalSamples - 1;
                
                // DEBUG: Show N-based interpolation setup
                Console.WriteLine($"📐 INTERPOLATING: {packetCount} packets = {totalSamples} samples = {interpolationSteps} intervals");
                Console.WriteLine($"   Time span: {new DateTime(startTicks):HH:mm:ss.fff} to {new DateTime(endTicks):HH:mm:ss.fff}");
                Console.WriteLine($"   Duration: {(endTicks - startTicks) / 10000:F3}ms");
                
                // When N is 0 or 1 there are no intervals to divide by, so every sample is pinned
                // to the edge time.
                if (interpolationSteps > 0)
                {
                    var timeStepTicks = (double)(endTicks - startTicks) / interpolationSteps;
                    Console.WriteLine($"   Time step: {timeStepTicks / 10_000.0:F6}ms per sample");
                    
                    // Current packet position - where in the interpolation sequence this packet falls
                    int packetPosition = _packetsSinceLastEdge * 40; // Start position for this packet
                    
                    for (int i = 0; i < sampleCount; i++)
                    {
                        int sampleIndex = packetPosition + i;
                        
                        // Sample (interpolationSteps) = endTicks
                        int timeStepIndex = interpolationSteps - sampleIndex;
                        
                        // Example: 479 intervals over 1 s is about 20877 ticks per step. Packet
                        // index 2 with i = 0 gives sample 80 and step 399, so the timestamp is
                        // endTicks - 399 * 20877.
                        timestamps[i] = (long)(endTicks - timeStepIndex * timeStepTicks);
                    }
                    
                    Console.WriteLine($"   This packet samples: {sampleCount} starting at step {packetPosition}");
                    Console.WriteLine($"   First timestamp: {new DateTime(timestamps[0]):HH:mm:ss.fff}");
                    Console.WriteLine($"   Last timestamp: {new DateTime(timestamps[sampleCount-1]):HH:mm:ss.fff}");
                }
                else
                {
                    // Single-packet edge case
                    for (int i = 0; i < sampleCount; i++)
                    {
                        timestamps[i] = endTicks; // All on the boundary
                    }
                }
            }
            else
            {
                // Fallback: standard timing from packet start using PigDataConstants
                long packetStartTicks = PigDataConstants.EPOCH_START.AddSeconds(currentPacket.Timestamp).Ticks;
                // 10,000,000 ticks / 476 is about 21008 ticks, truncated.
                long intervalTicks = 21008L; // 1/476 sec in ticks
                
                for (int i = 0; i < sampleCount; i++)
                {
                    timestamps[i] = packetStartTicks + (i * intervalTicks);
                }
            }
            
            return timestamps;
        }
        
        /// <summary>
        /// Calculate timestamp for low-rate sensor sample (one per packet)
        /// </summary>
        private long CalculateLowRateTimestamp()
        {
            var currentPacket = _currentPacket;
            if (currentPacket == null)
            {
                // Fallback: use current time
                return DateTime.UtcNow.Ticks;
            }
            
            if (_timingCalibration.Anchors.Count >= 2)
            {
                // For low-rate sensors, one timestamp per packet, positioned backward from the edge
                var currentAnchor = _timingCalibration.Anchors.Last();
                var previousAnchor = _timingCalibration.Anchors[_timingCalibration.Anchors.Count - 2];
                
                var currentPacketTimestamp = currentAnchor.EdgeTime.Ticks;
                var previousPacketTimestamp = previousAnchor.EdgeTime.Ticks;
                
                int totalPackets = _currentSegmentPacketCount;
                // Packets are spaced by (N-1) intervals across the previous second, which places
                // packet index N-1 on the newest edge.
                int packetIntervals = totalPackets - 1;
                
                if (packetIntervals > 0)
                {
                    // Average packet duration
                    var packetDuration = (double)(currentPacketTimestamp - previousPacketTimestamp) / packetIntervals;
                    
                    // Position packets backward from the edge time
                    int currentPacketIndex = _packetsSinceLastEdge;
                    // Counts back from the edge. When the current segment runs past N, packetIndex
                    // goes negative and the timestamp moves past the edge.
                    int packetIndex = totalPackets - 1 - currentPacketIndex;
                    
                    return (long)(currentPacketTimestamp - packetIndex * packetDuration);
                }
                
                // Single-packet segment - use edge time
                return currentPacketTimestamp;
            }
            
            // Fallback: standard timestamp using PigDataConstants
            return PigDataConstants.EPOCH_START.AddSeconds(currentPacket.Timestamp).Ticks;
        }

        /// <summary>
        /// Calculate timestamps for medium-rate sensor samples (10 samples per packet)
        /// </summary>
        private long[] CalculateMediumRateTimestamps(int sampleCount)
        {
            var timestamps = new long[sampleCount];
            
            var currentPacket = _currentPacket;
            if (currentPacket == null)
            {
                // Fallback: use current time
                long fallbackIntervalTicks = 84033L;
                long nowTicks = DateTime.UtcNow.Ticks;
                for (int i = 0; i < sampleCount; i++)
                {
                    timestamps[i] = nowTicks + (i * fallbackIntervalTicks);
                }
                return timestamps;
            }
            
            // USE PACKET-BASED WORKING BACKWARD APPROACH: Medium-rate sensors work backward from edge
            if (_timingCalibration.Anchors.Count >= 2)
            {
                // Get timing anchors for interpolation
                var currentAnchor = _timingCalibration.Anchors.Last();      // The edge time (t+1)
                var previousAnchor = _timingCalibration.Anchors[_timingCalibration.Anchors.Count - 2]; // Previous second (t)
                
                var endTicks = currentAnchor.EdgeTime.Ticks;  // Edge time (after second boundary)
                var startTicks = previousAnchor.EdgeTime.Ticks;   // Previous second boundary
                
                // Medium rate uses 10 samples per packet. Example: N = 12 gives 120 samples and
                // 119 intervals.
                int mediumRateSamplesPerSegment = _currentSegmentPacketCount * 10; // Medium rate = packets * 10
                int totalSamples = mediumRateSamplesPerSegment - 1; // Number of intervals
                
                if (totalSamples > 0)
                {
                    var timeStepTicks = (double)(endTicks - startTicks) / totalSamples;
                    var packetPosition = _packetsSinceLastEdge * 10; // Medium-rate sample index of this packet
                    
                    for (int i = 0; i < sampleCount; i++)
                    {
                        int medRateSampleIndex = packetPosition + i;
                        int medTimeStepIndex = totalSamples - medRateSampleIndex;
                        timestamps[i] = (long)(endTicks - medTimeStepIndex * timeStepTicks);
                    }
                }
                else
                {
                    // Single-packet edge case
                    for (int i = 0; i < sampleCount; i++)
                    {
                        timestamps[i] = endTicks;
                    }
                }
            }
            else
            {
                // Fallback: Same method as high-rate sensors
                long packetStartTicks = PigDataConstants.EPOCH_START.AddSeconds(currentPacket.Timestamp).Ticks;
                // 10,000,000 / 119 is about 84033.6 ticks, truncated.
                long intervalTicks = 84033L; // 1/119 sec in ticks
                
                for (int i = 0; i < sampleCount; i++)
                {
                    timestamps[i] = packetStartTicks + (i * intervalTicks);
                }
            }
            
            return timestamps;
        }

        /// <summary>
        /// Get base timestamp for current packet (for low-rate sensors where combined data)
        /// </summary>
        private long GetCurrentPacketBaseTime()
        {
            if (_currentPacket != null)
            {
                // Convert Unix timestamp seconds to DateTime, then to ticks
                return PigDataConstants.EPOCH_START.AddSeconds(_currentPacket.Timestamp).Ticks;
            }
            return DateTime.UtcNow.Ticks;
        }
        
        // CALIBRATE TIMING SEGMENTS: Complete timing calibration and generate summary
        private void FinalizeTimingCalibration()
        {
            // No segments means the statistics below would run on an empty array, and Average and
            // Min throw on an empty sequence.
            if (_timingCalibration.Segments.Count == 0)
            {
                _logger.LogWarning("No timing segments calculated - insufficient timestamp edges detected");
                return; // No segments calculated due to timestamp rollovers or insufficient data
            }
            
            // Calculate overall timing statistics
            var samplingRates = _timingCalibration.Segments.Select(s => s.ActualSamplingRate).ToArray();
            _timingCalibration.AverageSamplingRate = samplingRates.Average();
            _timingCalibration.MinSamplingRate = samplingRates.Min();
            _timingCalibration.MaxSamplingRate = samplingRates.Max();
            _timingCalibration.TotalSamples = _cumulativeSampleCount;
            
            // Calculate total duration from first anchor to last anchor
            _timingCalibration.TotalDuration = _timingCalibration.Anchors.Last().EdgeTime - 
                                             _timingCalibration.Anchors.First().EdgeTime;
            
            _logger.LogInformation("=== TIMING CALIBRATION SUMMARY ===");
            _logger.LogInformation("Total anchors detected: {AnchorCount}", _timingCalibration.Anchors.Count);
            _logger.LogInformation("Total timing segments: {SegmentCount}", _timingCalibration.Segments.Count);
            _logger.LogInformation("Average sampling rate: {AvgRate:F2} Hz", _timingCalibration.AverageSamplingRate);
            _logger.LogInformation("Sampling rate range: {MinRate:F2} - {MaxRate:F2} Hz", _timingCalibration.MinSamplingRate, _timingCalibration.MaxSamplingRate);
            _logger.LogInformation("Total samples: {TotalSamples:N0}", _timingCalibration.TotalSamples);
            _logger.LogInformation("Total duration: {Duration}", _timingCalibration.TotalDuration);
            
            // Log segment details for debugging
            for (int i = 0; i < _timingCalibration.Segments.Count; i++)
            {
                var segment = _timingCalibration.Segments[i];
                _logger.LogInformation("Segment {Index}: {Rate:F2} Hz, {Samples} samples, {Duration:F2}s",
                                     i + 1, segment.ActualSamplingRate, segment.SampleCount, segment.Duration.TotalSeconds);
            }
        }
        
        /// <summary>
        /// Apply unit configuration scaling to raw sensor values
        /// </summary>
        private float ApplyUnitScaling(SensorType sensorType, short rawValue)
        {
            // Without a unit map, raw counts pass through as floats. Example: -1234 becomes
            // -1234.0.
            if (_unitConfigurations == null)
                return rawValue;
            
            if (_unitConfigurations.TryGetValue(sensorType, out var config))
            {
                var scaledValue = config.Polynomial.Calculate(rawValue);
                return (float)scaledValue;
            }
            
            // No unit configuration found - return raw value
            return rawValue;
        }
        
        /// <summary>
        /// Apply unit configuration scaling to raw ushort sensor values
        /// </summary>
        private float ApplyUnitScaling(SensorType sensorType, ushort rawValue)
        {
            if (_unitConfigurations == null)
                return rawValue;
            
            if (_unitConfigurations.TryGetValue(sensorType, out var config))
            {
                var scaledValue = config.Polynomial.Calculate(rawValue);
                return (float)scaledValue;
            }
            
            // No unit configuration found - return raw value
            return rawValue;
        }
        
        /// <summary>
        /// Process accelerometer data including filtering and orientation calculations when enabled
        /// </summary>
        private void ProcessAccelerometerData(
            SensorDataPacket packet,
            Dictionary<SensorType, List<float>> sensorBuffers,
            Dictionary<SensorType, List<long>> timestampBuffers,
            long[]? sharedHighRateTimestamps)
        {
            var accelX = packet.AccelX;
            var accelY = packet.AccelY;
            var accelZ = packet.AccelZ;
            
            if (accelX == null || accelY == null || accelZ == null || sharedHighRateTimestamps == null)
                return;
                
            // Ensure all arrays have same length
            int sampleCount = Math.Min(Math.Min(accelX.Length, accelY.Length), 
                                     Math.Min(accelZ.Length, sharedHighRateTimestamps.Length));
            
            for (int i = 0; i < sampleCount; i++)
            {
                // Get raw values
                var rawAccelX = accelX[i];
                var rawAccelY = accelY[i]; 
                var rawAccelZ = accelZ[i];
                
                // Apply unit scaling first
                var scaledAccelX = ApplyUnitScaling(SensorType.AccelerometerX, rawAccelX);
                var scaledAccelY = ApplyUnitScaling(SensorType.AccelerometerY, rawAccelY);
                var scaledAccelZ = ApplyUnitScaling(SensorType.AccelerometerZ, rawAccelZ);
                
                // Add raw (unit scaled) accelerometer data
                sensorBuffers[SensorType.AccelerometerX].Add(scaledAccelX);
                sensorBuffers[SensorType.AccelerometerY].Add(scaledAccelY);
                sensorBuffers[SensorType.AccelerometerZ].Add(scaledAccelZ);
                
                // Add timestamps
                timestampBuffers[SensorType.AccelerometerX].Add(sharedHighRateTimestamps[i]);
                timestampBuffers[SensorType.AccelerometerY].Add(sharedHighRateTimestamps[i]);
                timestampBuffers[SensorType.AccelerometerZ].Add(sharedHighRateTimestamps[i]);
                
                // Each axis is filtered after unit scaling, so the cutoff acts on engineering
                // units and the filter history runs sample by sample across packets.
                if (_processedOutputsEnabled && _accelXFilter != null && _accelYFilter != null && _accelZFilter != null)
                {
                    // Apply Butterworth low-pass filter using scaled values
                    var filteredX = (float)_accelXFilter.ProcessSample(scaledAccelX);
                    var filteredY = (float)_accelYFilter.ProcessSample(scaledAccelY);
                    var filteredZ = (float)_accelZFilter.ProcessSample(scaledAccelZ);
                    
                    // Add filtered accelerometer data
                    if (sensorBuffers.ContainsKey(SensorType.AccelerometerXFiltered))
                    {
                        sensorBuffers[SensorType.AccelerometerXFiltered].Add(filteredX);
                        timestampBuffers[SensorType.AccelerometerXFiltered].Add(sharedHighRateTimestamps[i]);
                    }
                    
                    if (sensorBuffers.ContainsKey(SensorType.AccelerometerYFiltered))
                    {
                        sensorBuffers[SensorType.AccelerometerYFiltered].Add(filteredY);
                        timestampBuffers[SensorType.AccelerometerYFiltered].Add(sharedHighRateTimestamps[i]);
                    }
                    
                    if (sensorBuffers.ContainsKey(SensorType.AccelerometerZFiltered))
                    {
                        sensorBuffers[SensorType.AccelerometerZFiltered].Add(filteredZ);
                        timestampBuffers[SensorType.AccelerometerZFiltered].Add(sharedHighRateTimestamps[i]);
                    }
                    
                    // Calculate tilt angle and clock position from filtered data
                    var tiltAngle = (float)SignalProcessing.CalculateTiltAngle(filteredX, filteredY, filteredZ);
                    var clockPosition = (float)SignalProcessing.CalculateClockPosition(filteredY, filteredZ);
                    
                    // Add orientation data
                    if (sensorBuffers.ContainsKey(SensorType.TiltAngle))
                    {
                        sensorBuffers[SensorType.TiltAngle].Add(tiltAngle);
                        timestampBuffers[SensorType.TiltAngle].Add(sharedHighRateTimestamps[i]);
                    }
                    
                    if (sensorBuffers.ContainsKey(SensorType.ClockPosition))
                    {
                        sensorBuffers[SensorType.ClockPosition].Add(clockPosition);
                        timestampBuffers[SensorType.ClockPosition].Add(sharedHighRateTimestamps[i]);
                    }
                }
            }
            
            _logger.LogDebug("Processed {Count} accelerometer samples with {ProcessedFlag} processing", 
                sampleCount, _processedOutputsEnabled ? "filtered/orientation" : "standard");
        }
        
        /// <summary>
        /// Determines the appropriate pressure sensor type based on file header channel configuration
        /// </summary>
        private SensorType GetPressureSensorType(PigDataFileHeader header)
        {
            // Channel field indicates which pressure range is being measured
            // Channel 0 = Low Range (0-1000 PSI by default)
            // Channel 1 = High Range (0-3000 PSI by default)
            return header.Channel switch
            {
                1 => SensorType.PressureHighRange,
                _ => SensorType.PressureLowRange  // Default to low range for channel 0 or unknown values
            };
        }

        /// <summary>
        /// Determines the appropriate pressure channel 2 sensor type based on file header channel configuration
        /// </summary>
        private SensorType GetPressureChannel2SensorType(PigDataFileHeader header)
        {
            // Channel field indicates which pressure range is being measured for channel 2
            // Channel 0 = Low Range (0-1000 PSI by default)
            // Channel 1 = High Range (0-3000 PSI by default)
            return header.Channel switch
            {
                1 => SensorType.PressureChannel2HighRange,
                _ => SensorType.PressureChannel2LowRange  // Default to low range for channel 0 or unknown values
            };
        }
    }
}
