using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PigViewAnalytics.Core.Services
{
    /// <summary>
    /// Queries NTP servers to get accurate UTC time.
    /// Bypasses system clock manipulation.
    /// </summary>
    public static class NtpClient
    {
        private static readonly string[] DefaultServers = new[]
        {
            "time.google.com",
            "time.windows.com",
            "pool.ntp.org"
        };

        /// <summary>
        /// The servers GetAccurateTimeAsync asks; a setting, so that it can point at this machine.
        /// </summary>
        public static string[] Servers { get; set; } = DefaultServers;

        private const int NtpPort = 123;
        private const int NtpPacketSize = 48;

        // NTP epoch starts at Jan 1 1900
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Get accurate time from the fastest NTP server.
        /// Returns a failed result if all servers fail.
        /// </summary>
        public static async Task<NtpResult> GetAccurateTimeAsync(int timeoutMs = 3000, System.Threading.CancellationToken ct = default)
        {
            // All servers are queried at once, so the total wait is about one timeout rather than
            // one timeout per server.
            var tasks = new Task<NtpResult>[Servers.Length];
            for (int i = 0; i < Servers.Length; i++)
            {
                tasks[i] = QueryServerAsync(Servers[i], timeoutMs, ct);
            }

            // Wait for all to complete (or timeout)
            await Task.WhenAll(tasks);

            // Find the most accurate result (lowest round-trip time)
            NtpResult? best = null;
            foreach (var task in tasks)
            {
                // Result does not block here because WhenAll has already finished. Each query
                // turns its own errors into a failed result, so no task is faulted.
                var result = task.Result;
                if (result.Success)
                {
                    // The lowest round trip wins because the half-delay correction is least
                    // uncertain there. The order of Servers sets no priority.
                    if (best == null || result.RoundTripTime < best.RoundTripTime)
                    {
                        best = result;
                    }
                }
            }

            // A null best means every server failed or timed out; callers must check Success
            // before reading UtcTime.
            return best ?? NtpResult.Fail("All NTP servers failed");
        }

        /// <summary>
        /// Query a single NTP server.
        /// </summary>
        public static async Task<NtpResult> QueryServerAsync(string server, int timeoutMs = 3000, System.Threading.CancellationToken ct = default)
        {
            try
            {
                var ntpData = new byte[NtpPacketSize];
                // Only the first byte is set; the other 47 bytes of the request stay zero.
                ntpData[0] = 0x23; // LI=0, VN=4, Mode=3 (client request)

                using var udp = new UdpClient();
                udp.Client.SendTimeout = timeoutMs;
                udp.Client.ReceiveTimeout = timeoutMs;

                var endpoint = new IPEndPoint((await Dns.GetHostAddressesAsync(server)).Length > 0 
                    ? (await Dns.GetHostAddressesAsync(server))[0] 
                    : throw new Exception($"Cannot resolve {server}"), NtpPort);

                var sendTime = DateTime.UtcNow;
                await udp.SendAsync(ntpData, NtpPacketSize, endpoint);

                var receiveTask = udp.ReceiveAsync();
                var delayTask = Task.Delay(timeoutMs, ct);

                // The receive races a delay. On timeout the pending receive is abandoned and the
                // socket is disposed when the method returns.
                if (await Task.WhenAny(receiveTask, delayTask) == delayTask)
                {
                    return NtpResult.Fail($"Timeout from {server}");
                }

                var receiveTime = DateTime.UtcNow;
                var receivedData = receiveTask.Result.Buffer;

                // Replies under 48 bytes cannot hold the transmit timestamp read from offsets 40
                // to 47.
                if (receivedData.Length < NtpPacketSize)
                {
                    return NtpResult.Fail($"Short response from {server}");
                }

                // Transmit timestamp is at offset 40 (seconds) and 44 (fraction)
                ulong seconds = ((ulong)receivedData[40] << 24) | ((ulong)receivedData[41] << 16) |
                               ((ulong)receivedData[42] << 8) | receivedData[43];
                ulong fraction = ((ulong)receivedData[44] << 24) | ((ulong)receivedData[45] << 16) |
                                ((ulong)receivedData[46] << 8) | receivedData[47];

                // The fraction is 32-bit fixed point, e.g. 0x80000000 / 2^32 = 0.5 s. The sum is
                // in seconds and goes to AddSeconds.
                double secondsSinceEpoch = seconds + fraction / 4_294_967_296.0;
                var utcTime = NtpEpoch.AddSeconds(secondsSinceEpoch);

                // Adjust for round-trip delay
                var roundTrip = receiveTime - sendTime;
                // This assumes the path is symmetric, so half the round trip is added: an 80 ms
                // trip adds 40 ms.
                var adjustedTime = utcTime.AddMilliseconds(roundTrip.TotalMilliseconds / 2);

                return new NtpResult
                {
                    Success = true,
                    UtcTime = adjustedTime,
                    RoundTripTime = roundTrip,
                    Server = server
                };
            }
            catch (Exception ex)
            {
                // Every failure, including DNS resolution and cancellation, becomes a failed
                // result, so WhenAll in GetAccurateTimeAsync never throws.
                return NtpResult.Fail($"{server}: {ex.Message}");
            }
        }

        public class NtpResult
        {
            public DateTime UtcTime { get; init; }
            public TimeSpan RoundTripTime { get; init; }
            public bool Success { get; init; }
            public string? Error { get; init; }
            public string Server { get; init; } = "";

            public static NtpResult Fail(string error) => new() { Success = false, Error = error };
        }
    }
}
