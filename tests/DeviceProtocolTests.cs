/*
 * Checks the device packet format from both directions: builders must emit a two-byte sync word, a
 * total-length field and a command byte followed by the payload, and the parser must find packets
 * after junk or false sync words and report how many bytes it used. The update parsers turn fixed
 * byte payloads into typed status values, and they must return empty values instead of throwing
 * when a payload is short.
 */
using PigViewAnalytics.Core.DeviceComms;

namespace PigViewAnalytics.Tests;

/// <summary>Device packets.</summary>
public class DeviceProtocolTests
{
    [Fact]
    public void BuiltTimeSetPacketIsFoundAgainAfterJunkAndItsUpdateDecodes()
    {
        var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var packet = DeviceProtocol.BuildTimeSetPacket(time);
        // A lone 0xBD that is not followed by 0xC3 must be skipped along with the bytes around it.
        var stream = new byte[] { 0x01, 0xBD, 0x02 }.Concat(packet).ToArray();

        // The parser returns the command id and also sets it through an out parameter, and it
        // reports as consumed the three junk bytes plus the whole packet.
        var id = DeviceProtocol.TryParsePacket(stream, stream.Length, out var command, out var payload, out var consumed);

        Assert.Equal(DeviceProtocol.CommandId.TimeSet, id);
        Assert.Equal(DeviceProtocol.CommandId.TimeSet, command);
        Assert.Equal(stream.Length, consumed);
        // The TimeSet payload has the TimeUpdate layout: flags then seconds since the device epoch.
        var status = DeviceProtocol.ParseTimeUpdate(payload);
        Assert.Equal(1, status.TimeFlags);
        Assert.Equal(time, status.DeviceTimeUtc);
    }

    [Fact]
    public void BuildersWriteHeaderLengthAndCommand()
    {
        // The fourth byte equals the total packet length: 6 for a bare command, and 10 for
        // SensorSet with its four-byte payload.
        Assert.Equal(new byte[] { 0xBD, 0xC3, 0, 6, 0, 0x13 }, DeviceProtocol.BuildShutdownPacket());
        Assert.Equal(new byte[] { 0xBD, 0xC3, 0, 6, 0, 0x15 }, DeviceProtocol.BuildFormatStartPacket());
        Assert.Equal(new byte[] { 0xBD, 0xC3, 0, 6, 0, 0x28 }, DeviceProtocol.BuildRequestPacket(DeviceProtocol.CommandId.BatteryRequest));
        // The flags are 1 and 0, followed by 500 written big-endian as 0x01 0xF4.
        Assert.Equal(new byte[] { 0xBD, 0xC3, 0, 10, 0, 0x2A, 1, 0, 0x01, 0xF4 }, DeviceProtocol.BuildSensorSetPacket(true, false, 500));
    }

    [Fact]
    public void FalseSyncAndSplitPacketsAreHandled()
    {
        var packet = DeviceProtocol.BuildSensorSetPacket(false, true, 7);
        // A sync word with an impossible length (2) is skipped; the real packet arrives in two parts.
        var buffer = new byte[] { 0xBD, 0xC3, 0x00, 0x02, 0x55 }.Concat(packet.Take(6)).ToArray();

        // This returns -1 and consumes the five false-sync bytes, so the caller drops them and
        // keeps the six-byte partial packet for the next read.
        Assert.Equal(-1, DeviceProtocol.TryParsePacket(buffer, buffer.Length, out _, out _, out var consumed));
        Assert.Equal(5, consumed);
        var rest = buffer.Skip(consumed).Concat(packet.Skip(6)).ToArray();
        // With the rest of the packet appended, the SensorSet packet parses, and its payload holds
        // the flags 0 and 1 and the value 7 big-endian.
        Assert.Equal(DeviceProtocol.CommandId.SensorSet, DeviceProtocol.TryParsePacket(rest, rest.Length, out _, out var payload, out consumed));
        Assert.Equal(new byte[] { 0, 1, 0, 7 }, payload);
        Assert.Equal(10, consumed);

        var noise = new byte[20];
        // On 20 bytes of zeros, the parser discards 15 and keeps the last five.
        Assert.Equal(-1, DeviceProtocol.TryParsePacket(noise, noise.Length, out _, out _, out consumed));
        Assert.Equal(15, consumed);
    }

    [Fact]
    public void UpdatePayloadsDecode()
    {
        // The serial string ends in 1234, which comes from the big-endian bytes 0x04 0xD2.
        var info = DeviceProtocol.ParseInfoUpdate(new byte[] { 2, 1, 3, 4, 5, 0, 55, 0, 1, 0, 3, 0, 0, 0x04, 0xD2, 0, 0, 0 });
        Assert.Equal(("2.1", "3.4.5", "TR-55-1R3-1234"), (info.ProtocolVersion, info.FirmwareVersion, info.SerialString));
        Assert.Equal("EMTX 543", new DeviceProfile { Info = info }.ProductName);

        var tx = new byte[30];
        // Bytes 1 and 2 hold 0x3039, which is 12345, read as 123.45 Hz, so the frequency is in
        // hundredths of a hertz.
        tx[0] = 0x03; tx[1] = 0x30; tx[2] = 0x39; tx[3] = 80; tx[16] = 2;
        var txStatus = DeviceProtocol.ParseTxCtrlUpdate(tx);
        Assert.Equal((true, true, 123.45, (byte)80, "FSK"), (txStatus.PrimaryEnabled, txStatus.SecondaryEnabled, txStatus.PrimaryFreqHz, txStatus.PrimaryAmpPercent, txStatus.PrimaryModeString));

        // An older payload ends before the optional secondary extended block.
        Assert.Equal(123.45, DeviceProtocol.ParseTxCtrlUpdate(tx[..23]).PrimaryFreqHz);

        var slog = DeviceProtocol.ParseSlogUpdate(new byte[] { 1, 2 });
        Assert.Equal(("Recording", true), (slog.ControlModeString, slog.IsRecording));

        var startup = DeviceProtocol.ParseStartupUpdate(new byte[] { 0, 3, 0x01, 0, 90, 0, 0, 0, 30, 1 });
        Assert.Equal(("Timed", true, (ushort)90, 30u, true), (startup.StartupModeString, startup.TimedStartEnabled, startup.StartupTimeMins, startup.TimeStartupDelayMins, startup.IsStartupTimeActive));

        var sensor = DeviceProtocol.ParseSensorUpdate(new byte[] { 0, 2, 1, 0x01, 0xF4, 2, 9, 0, 1 });
        Assert.Equal(("Pressure", true, (ushort)500, "High", true), (sensor.TriggerSourceString, sensor.PressureGateEnabled, sensor.PressureThreshold, sensor.MotionSensitivityString, sensor.PressureStartsRecord));

        var options = DeviceProtocol.ParseOptionsUpdate(new byte[] { 0, 0, 0x40, 0x33, 2, 0, 17, 4, 2, 0x03, 0xE8 });
        Assert.Equal((true, true, true, "Li-Ion 21700 4S2P (14.8V nominal)", (ushort)1000), (options.HasAccelerometer, options.HasPressure, options.HasGeometry, options.BatteryDescription, options.PressurePmax1Kpa));

        // 0x0FA0 is a raw ADC value of 4000, and 0x39D0 is 14800 mV, which is 14.8 V.
        var battery = DeviceProtocol.ParseBatteryUpdate(new byte[] { 0x0F, 0xA0, 0x39, 0xD0 });
        Assert.Equal((4000, 14.8), ((int)battery.RawAdc, battery.VoltageVolts));

        // Short payloads give empty results rather than exceptions.
        Assert.Equal(0, DeviceProtocol.ParseBatteryUpdate(new byte[] { 1 }).VoltageMillivolts);
        // A four-byte time payload gives the default DateTime.
        Assert.Equal(default, DeviceProtocol.ParseTimeUpdate(new byte[4]).DeviceTimeUtc);
    }
}
