using PigViewAnalytics.Core.DeviceComms;

namespace PigViewAnalytics.Tests;

public class DeviceProtocolTests
{
    [Fact]
    public void BuiltTimeSetPacketIsFoundAgainAfterJunkAndItsUpdateDecodes()
    {
        var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var packet = DeviceProtocol.BuildTimeSetPacket(time);
        var stream = new byte[] { 0x01, 0xBD, 0x02 }.Concat(packet).ToArray();

        var id = DeviceProtocol.TryParsePacket(stream, stream.Length, out var command, out var payload, out var consumed);

        Assert.Equal(DeviceProtocol.CommandId.TimeSet, id);
        Assert.Equal(DeviceProtocol.CommandId.TimeSet, command);
        Assert.Equal(stream.Length, consumed);
        // The TimeSet payload has the TimeUpdate layout: flags then seconds since the device epoch.
        var status = DeviceProtocol.ParseTimeUpdate(payload);
        Assert.Equal(1, status.TimeFlags);
        Assert.Equal(time, status.DeviceTimeUtc);
    }
}
