using System.Net;
using PigViewAnalytics.Core.Services;
using PigViewAnalytics.Stubs;

namespace PigViewAnalytics.Tests;

/// <summary>Network time, against NTP stand-ins on loopback addresses of this machine.</summary>
public class NtpTests
{
    [Fact]
    public async Task TimeComesFromTheServersTheSettingNames()
    {
        using var first = new NtpServerStandIn(IPAddress.Parse("127.0.0.21"));
        using var second = new NtpServerStandIn(IPAddress.Parse("127.0.0.22"));

        var single = await NtpClient.QueryServerAsync("127.0.0.21", 2000);
        Assert.True(single.Success, single.Error);
        Assert.Equal("127.0.0.21", single.Server);
        // The reply must lie within two seconds of this machine's clock.
        Assert.InRange(single.UtcTime, DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow.AddSeconds(2));

        var servers = NtpClient.Servers;
        NtpClient.Servers = new[] { "127.0.0.21", "127.0.0.23", "127.0.0.22" };
        try
        {
            var best = await NtpClient.GetAccurateTimeAsync(2000);
            Assert.True(best.Success, best.Error);
            // Either working server may win; the silent one must never be picked.
            Assert.Contains(best.Server, new[] { "127.0.0.21", "127.0.0.22" });
            Assert.InRange(best.RoundTripTime, TimeSpan.Zero, TimeSpan.FromSeconds(1));

            NtpClient.Servers = new[] { "127.0.0.23" };
            // With only the silent address left, the whole call fails with the fixed message
            // below.
            var none = await NtpClient.GetAccurateTimeAsync(500);
            Assert.False(none.Success);
            Assert.Equal("All NTP servers failed", none.Error);
        }
        finally
        {
            NtpClient.Servers = servers;
        }
    }

    [Fact]
    public async Task SilentOrUnknownServersGiveFailedResults()
    {
        // Nothing answers here, so the 300 ms timeout runs out, and the error names the server.
        var silent = await NtpClient.QueryServerAsync("127.0.0.24", 300);
        Assert.False(silent.Success);
        Assert.Contains("127.0.0.24", silent.Error);

        // The .invalid top-level domain never resolves, so this failure comes from name lookup,
        // not a timeout.
        var unknown = await NtpClient.QueryServerAsync("no-such-host.invalid", 300);
        Assert.False(unknown.Success);
    }
}
