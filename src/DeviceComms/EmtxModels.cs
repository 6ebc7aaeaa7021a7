/*
 * Plain data holders for status and identity values read from a transmitter and logger device,
 * with computed properties that turn the raw bytes and bitfields into display strings and flags.
 * Each mapping switch ends in a fallback arm, so out-of-range codes give an "Unknown (n)" style
 * text or zero instead of throwing. DeviceProfile combines a DeviceInfo and a ProductOptions to
 * name the product and derive its capabilities. No parsing or I/O happens here, and callers fill
 * the setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PigViewAnalytics.Core.DeviceComms
{
    /// <summary>
    /// Identity block whose computed strings join the raw fields, e.g. ProductId 21, RevMajor 2,
    /// RevMinor 3, UnitNumber 1045 gives SerialString "TR-21-2R3-1045", and firmware 1, 4, 12 gives
    /// "1.4.12".
    /// </summary>
    public class DeviceInfo
    {
        public byte ProtocolMajor { get; set; }
        public byte ProtocolMinor { get; set; }
        public byte FirmwareMajor { get; set; }
        public byte FirmwareMinor { get; set; }
        public byte FirmwareBuild { get; set; }
        public ushort ProductId { get; set; }
        public ushort RevMajor { get; set; }
        public ushort RevMinor { get; set; }
        public uint UnitNumber { get; set; }

        public string FirmwareVersion => $"{FirmwareMajor}.{FirmwareMinor}.{FirmwareBuild}";
        public string ProtocolVersion => $"{ProtocolMajor}.{ProtocolMinor}";
        public string SerialString => $"TR-{ProductId}-{RevMajor}R{RevMinor}-{UnitNumber}";
    }

    /// <summary>
    /// Holds settings for two output channels that mirror each other field for field, with
    /// StatusFlags kept as a raw byte that no property here decodes.
    /// </summary>
    public class TxCtrlStatus
    {
        public bool PrimaryEnabled { get; set; }
        public bool SecondaryEnabled { get; set; }
        public double PrimaryFreqHz { get; set; }
        public byte PrimaryAmpPercent { get; set; }
        public ushort PrimaryOnTimeMs { get; set; }
        public ushort PrimaryOffTimeMs { get; set; }
        public double SecondaryFreqHz { get; set; }
        public byte SecondaryAmpPercent { get; set; }
        public ushort SecondaryOnTimeMs { get; set; }
        public ushort SecondaryOffTimeMs { get; set; }
        public byte StatusFlags { get; set; }
        public byte PrimaryMode { get; set; }
        public double PrimaryFreqBHz { get; set; }
        public double PrimaryFreqCHz { get; set; }
        public ushort PrimaryLengthMs { get; set; }
        public byte SecondaryMode { get; set; }
        public double SecondaryFreqBHz { get; set; }
        public double SecondaryFreqCHz { get; set; }
        public ushort SecondaryLengthMs { get; set; }

        /// <summary>
        /// PrimaryModeString and SecondaryModeString use the same code table, so a new mode must be
        /// added to both switches.
        /// </summary>
        public string PrimaryModeString => PrimaryMode switch
        {
            0 => "CW",
            1 => "Sweep",
            2 => "FSK",
            _ => $"Unknown ({PrimaryMode})"
        };

        public string SecondaryModeString => SecondaryMode switch
        {
            0 => "CW",
            1 => "Sweep",
            2 => "FSK",
            _ => $"Unknown ({SecondaryMode})"
        };
    }

    /// <summary>
    /// ControlMode and StatusIndex are decoded independently, and neither string depends on the
    /// other value.
    /// </summary>
    public class SlogStatus
    {
        public byte ControlMode { get; set; }
        public byte StatusIndex { get; set; }

        public string ControlModeString => ControlMode switch
        {
            0 => "Off",
            1 => "Recording",
            2 => "Waiting for Pressure",
            3 => "Recording (Pressure Armed)",
            4 => "Waiting for Motion",
            5 => "Recording (Motion Armed)",
            _ => $"Unknown ({ControlMode})"
        };

        public string StatusString => StatusIndex switch
        {
            0 => "Ready",
            1 => "No Disk",
            2 => "Running",
            3 => "No Filesystem",
            4 => "Formatting",
            _ => $"Unknown ({StatusIndex})"
        };

        /// <summary>
        /// Only StatusIndex 2 counts as recording, so a ControlMode of 1, 3 or 5 alone does not
        /// make this true.
        /// </summary>
        public bool IsRecording => StatusIndex == 2;
    }

    public class TimeStatus
    {
        public byte TimeFlags { get; set; }
        public DateTime DeviceTimeUtc { get; set; }
    }

    public class StartupStatus
    {
        public ushort StartupMode { get; set; }
        public bool TimedStartEnabled { get; set; }
        public bool UseSecondarySettings { get; set; }
        public ushort StartupTimeMins { get; set; }
        public uint TimeStartupDelayMins { get; set; }
        public bool IsStartupTimeActive { get; set; }

        /// <summary>
        /// Modes above 4 fall to the default arm and render as "Unknown (n)".
        /// </summary>
        public string StartupModeString => StartupMode switch
        {
            0 => "None",
            1 => "Water Contact",
            2 => "Water Contact (Auto Shutdown)",
            3 => "Timed",
            4 => "Water Contact or Timed",
            _ => $"Unknown ({StartupMode})"
        };
    }

    public class SensorStatus
    {
        public ushort TriggerSource { get; set; }
        public bool PressureGateEnabled { get; set; }
        public ushort PressureThreshold { get; set; }
        public byte MotionSensitivity { get; set; }
        public byte SensorWord { get; set; }
        public bool IsSecondaryActive { get; set; }
        public bool PressureStartsRecord { get; set; }

        public string TriggerSourceString => TriggerSource switch
        {
            0 => "None",
            1 => "Motion",
            2 => "Pressure",
            3 => "Water Contact",
            4 => "Gauge",
            _ => $"Unknown ({TriggerSource})"
        };

        /// <summary>
        /// Unlike the other decoders, values above 2 are shown as "Level n" rather than "Unknown".
        /// </summary>
        public string MotionSensitivityString => MotionSensitivity switch
        {
            0 => "Low",
            1 => "Medium",
            2 => "High",
            _ => $"Level {MotionSensitivity}"
        };
    }

    /// <summary>
    /// SensorBitfield is read as single-bit flags; bits 0x0100 through 0x2000 are not read by any
    /// property here. BatteryType codes 14 to 17 form a two-by-two grid: 14 and 15 are LiFePO4, 16
    /// and 17 Li-Ion, and even codes are 18650 cells while odd ones are 21700.
    /// </summary>
    public class ProductOptions
    {
        public uint SensorBitfield { get; set; }
        public byte PressureChannels { get; set; }
        public byte GeometryChannels { get; set; }
        public byte BatteryType { get; set; }
        public byte BatterySeriesCount { get; set; }
        public byte BatteryParallelCount { get; set; }
        public ushort PressurePmax1Kpa { get; set; }
        public ushort PressurePmax2Kpa { get; set; }

        public bool HasAccelerometer => (SensorBitfield & 0x0001u) != 0;
        public bool HasGyroscope => (SensorBitfield & 0x0002u) != 0;
        public bool HasStdGauge => (SensorBitfield & 0x0004u) != 0;
        public bool HasMultiHitGauge => (SensorBitfield & 0x0008u) != 0;
        public bool HasPressure => (SensorBitfield & 0x0010u) != 0;
        public bool HasTemperature => (SensorBitfield & 0x0020u) != 0;
        public bool HasSwitch => (SensorBitfield & 0x0040u) != 0;
        public bool HasBatteryMonitor => (SensorBitfield & 0x0080u) != 0;
        public bool HasGeometry => (SensorBitfield & 0x4000u) != 0;
        public bool IsProductionMode => (SensorBitfield & 0x8000u) != 0;
        public bool HasTimeOptions => (SensorBitfield & 0x10000u) != 0;
        public bool IsRechargeable => BatteryType >= 14 && BatteryType <= 17;
        public bool IsLiFePO4 => BatteryType is 14 or 15;
        public bool IsLiIon => BatteryType is 16 or 17;
        public bool Is18650 => BatteryType is 14 or 16;
        public bool Is21700 => BatteryType is 15 or 17;

        /// <summary>
        /// Codes 0 to 8 share 1.5 V even though ChemistryString splits them into two chemistries;
        /// codes above 17 give 0.0, which NominalPackVoltage and BatteryDescription treat as
        /// unknown.
        /// </summary>
        public double NominalCellVoltage => BatteryType switch
        {
            >= 0 and <= 4 => 1.5,
            >= 5 and <= 8 => 1.5,
            >= 9 and <= 13 => 3.6,
            14 or 15 => 3.2,
            16 or 17 => 3.7,
            _ => 0.0
        };

        /// <summary>
        /// For example, BatteryType 16 with BatterySeriesCount 3 gives 3.7 × 3 = 11.1 V; a series
        /// count of 0 gives 0.
        /// </summary>
        public double NominalPackVoltage => NominalCellVoltage * BatterySeriesCount;

        public string CellSizeString => BatteryType switch
        {
            14 or 16 => "18650",
            15 or 17 => "21700",
            _ => ""
        };

        public string ChemistryString => BatteryType switch
        {
            >= 0 and <= 4 => "Alkaline",
            >= 5 and <= 8 => "Lithium Iron Disulfide",
            >= 9 and <= 13 => "Lithium Primary (SAFT)",
            14 or 15 => "LiFePO4",
            16 or 17 => "Li-Ion",
            _ => $"Unknown ({BatteryType})"
        };

        /// <summary>
        /// Empty when there are no series cells, but the parallel count is printed as-is, so 3
        /// series and 0 parallel gives "3S0P".
        /// </summary>
        public string ConfigString => BatterySeriesCount > 0 ? $"{BatterySeriesCount}S{BatteryParallelCount}P" : "";

        public string BatteryDescription
        {
            get
            {
                // Each empty or zero part is skipped, e.g. type 16 in 3S2P gives "Li-Ion 18650
                // 3S2P (11.1V nominal)", while type 2 in 4S1P gives "Alkaline 4S1P (6.0V
                // nominal)". The F1 format follows the current culture's decimal separator.
                var parts = new List<string> { ChemistryString };
                if (!string.IsNullOrEmpty(CellSizeString)) parts.Add(CellSizeString);
                if (!string.IsNullOrEmpty(ConfigString)) parts.Add(ConfigString);
                if (NominalPackVoltage > 0) parts.Add($"({NominalPackVoltage:F1}V nominal)");
                return string.Join(" ", parts);
            }
        }
    }

    /// <summary>
    /// VoltageVolts is derived only from VoltageMillivolts, e.g. 3712 gives 3.712; RawAdc is stored
    /// alongside and not used in that conversion.
    /// </summary>
    public class BatteryStatus
    {
        public ushort RawAdc { get; set; }
        public ushort VoltageMillivolts { get; set; }
        public double VoltageVolts => VoltageMillivolts / 1000.0;
    }

    public class DeviceProfile
    {
        /// <summary>
        /// Both parts start as new instances, so the computed properties work before a caller
        /// assigns them, and ProductId 0 then reads as "Unknown (ID 0)".
        /// </summary>
        public DeviceInfo Info { get; set; } = new();
        public ProductOptions Options { get; set; } = new();

        /// <summary>
        /// IDs 52 to 59 are not listed one by one; the model number is computed as 540 + (ProductId
        /// - 52), so ID 55 yields "EMTX 543".
        /// </summary>
        public string ProductName => Info.ProductId switch
        {
            9 => "EMTX C Cell",
            10 => "EMTX D Cell",
            19 => "EMTX A (540)",
            20 => "EMTX B (541)",
            21 => "EMTX A PDL",
            22 => "EMTX B PDL",
            23 => "EMTX A Smart Gauge",
            24 => "EMTX B Smart Gauge",
            25 => "EMTX A Caliper",
            26 => "EMTX B Caliper",
            28 => "EMTX A Smart Gauge MH",
            29 => "EMTX B Smart Gauge MH",
            32 => "EMTX A Low Power",
            33 => "EMTX B Low Power",
            34 => "EMTX C Low Power",
            35 => "EMTX D Low Power",
            44 => "EMTX A PDLDP",
            45 => "EMTX B PDLDP",
            46 => "EMTX C PDLDP",
            47 => "EMTX D PDLDP",
            48 => "EMTX A Lite",
            49 => "EMTX B Lite",
            50 => "EMTX C Lite",
            51 => "EMTX D Lite",
            >= 52 and <= 59 => $"EMTX {540 + Info.ProductId - 52}",
            _ => $"Unknown (ID {Info.ProductId})"
        };

        /// <summary>
        /// The 19 to 59 range is wider than the IDs named in ProductName, so for example ID 27
        /// counts here while ProductName gives "Unknown (ID 27)".
        /// </summary>
        public bool IsEmtxDevice => Info.ProductId is (>= 19 and <= 59) or 9 or 10;
        public bool IsRechargeable => Options.IsRechargeable;
        /// <summary>
        /// The transmitter check is the same product-ID test as IsEmtxDevice and does not look at
        /// any option bit.
        /// </summary>
        public bool HasTransmitter => IsEmtxDevice;
        /// <summary>
        /// Temperature, gauge or switch sensors alone do not make a device count as a logger; it
        /// needs an accelerometer, gyroscope or pressure bit.
        /// </summary>
        public bool HasDataLogger => Options.HasAccelerometer || Options.HasGyroscope || Options.HasPressure;
        public string BatteryChemistry => Options.ChemistryString;
        public string BatteryDescription => Options.BatteryDescription;
    }
}
