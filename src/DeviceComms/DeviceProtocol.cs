/*
 * Builds and parses the binary packets exchanged with the device. Every packet has a 6-byte
 * big-endian header: the sync word, then the total packet length including the header, then the
 * command id. The builders write that header with WriteBE16 and append the command's fields.
 * TryParsePacket finds the next whole packet in a receive buffer and returns its command id and
 * payload; the caller then passes the payload to the matching Parse method. Each Parse method
 * returns a default-constructed result when the payload is shorter than its required fields, and
 * reads trailing optional fields only when enough bytes remain.
 */
using System;

namespace PigViewAnalytics.Core.DeviceComms
{
    /// <summary>
    /// Helper for the PigView device packet structure: a sync word, the total packet length and a command id,
    /// all big-endian, followed by the payload.
    /// </summary>
    public static class DeviceProtocol
    {
        public const ushort SyncWord = 0xBDC3; // 48435
        /// <summary>
        /// Two bytes each for the sync word, the length and the command id.
        /// </summary>
        public const int HeaderSize = 6;
        /// <summary>
        /// A length field above this, or below HeaderSize, means the sync word found is not treated
        /// as a packet start.
        /// </summary>
        public const int MaxPacketSize = 256;

        /// <summary>
        /// These values go on the wire unchanged as the 16-bit command field at bytes 4–5.
        /// </summary>
        public static class CommandId
        {
            public const ushort InfoRequest = 0x00;
            public const ushort InfoUpdate = 0x01;
            public const ushort TxCtrlRequest = 0x05;
            public const ushort TxCtrlUpdate = 0x07;
            public const ushort SlogRequest = 0x08;
            public const ushort SlogUpdate = 0x0A;
            public const ushort TimeRequest = 0x10;
            public const ushort TimeSet = 0x11;
            public const ushort TimeUpdate = 0x12;
            public const ushort Shutdown = 0x13;
            public const ushort FormatStart = 0x15;
            public const ushort FormatStarted = 0x16;
            public const ushort FormatCompleted = 0x17;
            public const ushort FormatFailed = 0x18;
            public const ushort StartupRequest = 0x19;
            public const ushort StartupUpdate = 0x1B;
            public const ushort SensorRequest = 0x1C;
            public const ushort SensorUpdate = 0x1E;
            public const ushort OptionsRequest = 0x27;
            public const ushort OptionsUpdate = 0x26;
            public const ushort BatteryRequest = 0x28;
            public const ushort BatteryUpdate = 0x29;
            public const ushort SensorSet = 0x2A;
        }

        /// <summary>
        /// Device time is carried as whole seconds counted from this UTC instant.
        /// </summary>
        public static readonly DateTime TimeEpoch = new DateTime(2017, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds a header-only request packet for the given command.
        /// </summary>
        public static byte[] BuildRequestPacket(ushort commandId)
        {
            // For a command id of 0x10, for example, the bytes are BD C3 00 06 00 10.
            byte[] packet = new byte[HeaderSize];
            WriteBE16(packet, 0, SyncWord);
            WriteBE16(packet, 2, 6);
            WriteBE16(packet, 4, commandId);
            return packet;
        }

        /// <summary>
        /// Builds a packet that sets the device clock to the given UTC time, in seconds since the device epoch.
        /// </summary>
        public static byte[] BuildTimeSetPacket(DateTime utcTime)
        {
            // The time is rounded to whole seconds before being sent. For example, 90.4 s after
            // the epoch becomes 90, sent as 00 00 00 5A.
            uint seconds = (uint)Math.Round((utcTime - TimeEpoch).TotalSeconds);
            // Layout: 6 header bytes, one byte at offset 6 that is always set to 1, then the
            // 4-byte seconds value at offsets 7–10.
            byte[] packet = new byte[6 + 5];
            WriteBE16(packet, 0, SyncWord);
            WriteBE16(packet, 2, (ushort)packet.Length);
            WriteBE16(packet, 4, CommandId.TimeSet);
            packet[HeaderSize] = 1;
            WriteBE32(packet, 7, seconds);
            return packet;
        }

        /// <summary>
        /// Builds a packet that shuts the device down.
        /// </summary>
        public static byte[] BuildShutdownPacket()
        {
            return BuildRequestPacket(CommandId.Shutdown);
        }

        /// <summary>
        /// Builds a packet that starts formatting the device storage.
        /// </summary>
        public static byte[] BuildFormatStartPacket()
        {
            return BuildRequestPacket(CommandId.FormatStart);
        }

        /// <summary>
        /// Builds a packet that sets the pressure sensor options.
        /// </summary>
        public static byte[] BuildSensorSetPacket(bool pressureGatesTx, bool pressureStartsRecord, ushort pressureThresholdRaw)
        {
            // Layout: 6 header bytes, two flag bytes holding 1 or 0 at offsets 6 and 7, then the
            // 16-bit raw threshold at offsets 8–9.
            byte[] packet = new byte[10];
            WriteBE16(packet, 0, SyncWord);
            WriteBE16(packet, 2, (ushort)packet.Length);
            WriteBE16(packet, 4, CommandId.SensorSet);
            packet[6] = (byte)(pressureGatesTx ? 1 : 0);
            packet[7] = (byte)(pressureStartsRecord ? 1 : 0);
            WriteBE16(packet, 8, pressureThresholdRaw);
            return packet;
        }

        /// <summary>
        /// Searches the buffer for the next complete packet. Returns its command id, or -1 if none is complete yet;
        /// <paramref name="consumed"/> tells how many bytes may be dropped from the buffer.
        /// </summary>
        public static int TryParsePacket(byte[] buffer, int length, out ushort commandId, out byte[] payload, out int consumed)
        {
            commandId = 0;
            payload = Array.Empty<byte>();
            consumed = 0;

            // Only positions that still leave a full 6-byte header in the buffer are checked, so a
            // sync word in the last 5 bytes is not examined on this call.
            for (int index = 0; index <= length - 6; index++)
            {
                if (ReadBE16(buffer, index) != SyncWord)
                {
                    continue;
                }

                ushort totalLength = ReadBE16(buffer, index + 2);
                // A sync pattern followed by an impossible length is skipped, and the scan moves
                // on by one byte.
                if (totalLength < HeaderSize || totalLength > MaxPacketSize)
                {
                    continue;
                }

                // The packet is not complete yet. Any bytes before the sync word may be dropped,
                // but the partial packet must stay in the buffer until more data arrives.
                if (length - index < totalLength)
                {
                    if (index > 0)
                    {
                        consumed = index;
                        return -1;
                    }

                    return -1; 
                }

                // The command id is returned as an int, so any real id from 0 to 65535 is distinct
                // from the -1 used for "no packet".
                commandId = ReadBE16(buffer, index + 4);
                int payloadLength = totalLength - HeaderSize;
                payload = new byte[payloadLength];

                if (payloadLength > 0)
                {
                    Array.Copy(buffer, index + HeaderSize, payload, 0, payloadLength);
                }

                // Everything up to the end of this packet can be dropped. For example, a 10-byte
                // packet found at index 3 gives consumed = 13 and a 4-byte payload.
                consumed = index + totalLength;
                return commandId;
            }

            // No usable packet start was found, so all but the last 5 bytes are dropped in case a
            // header begins there. For example, length 20 gives 15; a buffer of 5 bytes or fewer
            // gives 0.
            consumed = Math.Max(0, length - (HeaderSize - 1));
            return -1;
        }

        public static DeviceInfo ParseInfoUpdate(byte[] payload)
        {
            // Fields: five single bytes at 0–4, three 16-bit values at 5–10 and a 32-bit unit
            // number at 11–14.
            if (payload.Length < 18) return new DeviceInfo();

            return new DeviceInfo
            {
                ProtocolMajor = payload[0],
                ProtocolMinor = payload[1],
                FirmwareMajor = payload[2],
                FirmwareMinor = payload[3],
                FirmwareBuild = payload[4],
                ProductId = ReadBE16(payload, 5),
                RevMajor = ReadBE16(payload, 7),
                RevMinor = ReadBE16(payload, 9),
                UnitNumber = ReadBE32(payload, 11)
            };
        }

        public static TxCtrlStatus ParseTxCtrlUpdate(byte[] payload)
        {
            // 23 bytes cover the flag byte, two blocks of frequency, amplitude and on/off times,
            // the status and mode bytes, and the primary B/C frequencies and length.
            if (payload.Length < 23) return new TxCtrlStatus();

            int idx = 0;
            TxCtrlStatus status = new TxCtrlStatus();

            byte flags = payload[idx++];
            status.PrimaryEnabled = (flags & 0x01) != 0;
            status.SecondaryEnabled = (flags & 0x02) != 0;

            // Frequencies are sent in hundredths of a hertz, so a raw value of 1250 becomes 12.5
            // Hz.
            status.PrimaryFreqHz = ReadBE16(payload, idx) / 100.0; idx += 2;
            status.PrimaryAmpPercent = payload[idx++];
            status.PrimaryOnTimeMs = ReadBE16(payload, idx); idx += 2;
            status.PrimaryOffTimeMs = ReadBE16(payload, idx); idx += 2;

            status.SecondaryFreqHz = ReadBE16(payload, idx) / 100.0; idx += 2;
            status.SecondaryAmpPercent = payload[idx++];
            status.SecondaryOnTimeMs = ReadBE16(payload, idx); idx += 2;
            status.SecondaryOffTimeMs = ReadBE16(payload, idx); idx += 2;

            status.StatusFlags = payload[idx++];
            status.PrimaryMode = payload[idx++];
            status.PrimaryFreqBHz = ReadBE16(payload, idx) / 100.0; idx += 2;
            status.PrimaryFreqCHz = ReadBE16(payload, idx) / 100.0; idx += 2;
            status.PrimaryLengthMs = ReadBE16(payload, idx); idx += 2;

            // The secondary mode block needs 7 more bytes (one byte plus three 16-bit values), so
            // it is read only from payloads of at least 30 bytes.
            if (idx + 7 <= payload.Length)
            {
                status.SecondaryMode = payload[idx++];
                status.SecondaryFreqBHz = ReadBE16(payload, idx) / 100.0; idx += 2;
                status.SecondaryFreqCHz = ReadBE16(payload, idx) / 100.0; idx += 2;
                status.SecondaryLengthMs = ReadBE16(payload, idx);
            }

            return status;
        }

        public static SlogStatus ParseSlogUpdate(byte[] payload)
        {
            if (payload.Length < 2) return new SlogStatus();
            return new SlogStatus
            {
                ControlMode = payload[0],
                StatusIndex = payload[1]
            };
        }

        public static TimeStatus ParseTimeUpdate(byte[] payload)
        {
            if (payload.Length < 5) return new TimeStatus();

            byte flags = payload[0];
            uint seconds = ReadBE32(payload, 1);
            // The milliseconds field is optional; with only 5 or 6 bytes the time has whole-second
            // resolution.
            ushort millis = payload.Length >= 7 ? ReadBE16(payload, 5) : (ushort)0;

            return new TimeStatus
            {
                TimeFlags = flags,
                DeviceTimeUtc = TimeEpoch.AddSeconds(seconds).AddMilliseconds(millis)
            };
        }

        public static StartupStatus ParseStartupUpdate(byte[] payload)
        {
            // The 9 required bytes are a 16-bit mode, one flag byte, a 16-bit start time and a
            // 32-bit delay; a tenth byte, if present, is the active flag.
            if (payload.Length < 9) return new StartupStatus();

            int idx = 0;
            StartupStatus status = new StartupStatus();

            status.StartupMode = ReadBE16(payload, idx); idx += 2;
            byte flags = payload[idx++];
            status.TimedStartEnabled = (flags & 0x01) != 0;
            status.UseSecondarySettings = (flags & 0x02) != 0;

            status.StartupTimeMins = ReadBE16(payload, idx); idx += 2;
            status.TimeStartupDelayMins = ReadBE32(payload, idx); idx += 4;

            if (idx < payload.Length)
            {
                status.IsStartupTimeActive = payload[idx] != 0;
            }

            return status;
        }

        public static SensorStatus ParseSensorUpdate(byte[] payload)
        {
            // The 6 required bytes are a 16-bit trigger source, a gate byte, a 16-bit threshold
            // and a sensitivity byte. The three trailing bytes are each read only if present, in
            // order.
            if (payload.Length < 6) return new SensorStatus();

            int idx = 0;
            SensorStatus status = new SensorStatus();

            status.TriggerSource = ReadBE16(payload, idx); idx += 2;
            status.PressureGateEnabled = payload[idx++] != 0;
            status.PressureThreshold = ReadBE16(payload, idx); idx += 2;
            status.MotionSensitivity = payload[idx++];

            if (idx < payload.Length) status.SensorWord = payload[idx++];
            if (idx < payload.Length) status.IsSecondaryActive = payload[idx++] != 0;
            if (idx < payload.Length) status.PressureStartsRecord = payload[idx] != 0;

            return status;
        }

        public static ProductOptions ParseOptionsUpdate(byte[] payload)
        {
            // The 9 required bytes are a 32-bit sensor bitfield and five single-byte counts; each
            // of the two 16-bit pressure maxima is read only if its bytes are present.
            if (payload.Length < 9) return new ProductOptions();

            int idx = 0;
            ProductOptions options = new ProductOptions();

            options.SensorBitfield = ReadBE32(payload, idx); idx += 4;
            options.PressureChannels = payload[idx++];
            options.GeometryChannels = payload[idx++];
            options.BatteryType = payload[idx++];
            options.BatterySeriesCount = payload[idx++];
            options.BatteryParallelCount = payload[idx++];

            if (idx + 2 <= payload.Length) { options.PressurePmax1Kpa = ReadBE16(payload, idx); idx += 2; }
            if (idx + 2 <= payload.Length) { options.PressurePmax2Kpa = ReadBE16(payload, idx); }

            return options;
        }

        public static BatteryStatus ParseBatteryUpdate(byte[] payload)
        {
            if (payload.Length < 4) return new BatteryStatus();
            return new BatteryStatus
            {
                RawAdc = ReadBE16(payload, 0),
                VoltageMillivolts = ReadBE16(payload, 2)
            };
        }

        public static ushort ReadBE16(byte[] buf, int offset)
        {
            // The byte at offset is the high-order byte, so bytes BD C3 read as 0xBDC3.
            return (ushort)((buf[offset] << 8) | buf[offset + 1]);
        }

        public static uint ReadBE32(byte[] buf, int offset)
        {
            // The first byte is the most significant; 00 00 00 5A reads as 90.
            return ((uint)buf[offset] << 24) | ((uint)buf[offset + 1] << 16) | ((uint)buf[offset + 2] << 8) | buf[offset + 3];
        }

        public static void WriteBE16(byte[] buf, int offset, ushort value)
        {
            // The high byte is written first, matching ReadBE16, so a value written here reads
            // back unchanged.
            buf[offset] = (byte)(value >> 8);
            buf[offset + 1] = (byte)value;
        }

        public static void WriteBE32(byte[] buf, int offset, uint value)
        {
            // The most significant byte goes first, mirroring ReadBE32.
            buf[offset] = (byte)(value >> 24);
            buf[offset + 1] = (byte)(value >> 16);
            buf[offset + 2] = (byte)(value >> 8);
            buf[offset + 3] = (byte)value;
        }
    }
}
