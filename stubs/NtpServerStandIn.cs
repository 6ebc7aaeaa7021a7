// Stand-in for the public NTP time servers that NtpClient asks, which these machines cannot reach.
// It answers NTP client requests (mode 3) on a loopback address with this machine's clock, in the
// NTP packet layout: a 48-byte server reply (mode 4) whose receive and transmit timestamps are
// seconds since 1900 with a 32-bit fraction, big-endian, and whose originate timestamp echoes the
// request's transmit timestamp.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace PigViewAnalytics.Stubs;

public sealed class NtpServerStandIn : IDisposable
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Starts answering on the address and port (NTP's own port, 123, by default).</summary>
    public NtpServerStandIn(IPAddress address, int port = 123)
    {
        _udp = new UdpClient(new IPEndPoint(address, port));
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await _udp.ReceiveAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            if (request.Buffer.Length < 48 || (request.Buffer[0] & 0x07) != 3)
                continue;

            var receiveTime = DateTime.UtcNow;
            var reply = new byte[48];
            reply[0] = (byte)((request.Buffer[0] & 0x38) | 4); // no leap warning, the client's version, server mode
            reply[1] = 1;                                         // stratum 1: this machine's clock is the reference
            reply[2] = request.Buffer[2];                         // poll interval as asked
            reply[3] = unchecked((byte)-20);                      // precision about 1 µs
            "LOCL"u8.CopyTo(reply.AsSpan(12));                     // reference id: local clock
            WriteTimestamp(reply, 16, receiveTime);               // reference time
            request.Buffer.AsSpan(40, 8).CopyTo(reply.AsSpan(24)); // originate = the client's transmit time
            WriteTimestamp(reply, 32, receiveTime);
            WriteTimestamp(reply, 40, DateTime.UtcNow);
            await _udp.SendAsync(reply, request.RemoteEndPoint);
        }
    }

    private static void WriteTimestamp(byte[] packet, int offset, DateTime utc)
    {
        var seconds = (utc - NtpEpoch).TotalSeconds;
        var whole = Math.Floor(seconds);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset), (uint)whole);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(offset + 4), (uint)((seconds - whole) * 4_294_967_296.0));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
