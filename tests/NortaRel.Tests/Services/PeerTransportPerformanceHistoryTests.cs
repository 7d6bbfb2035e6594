using NortaRel.Services;

namespace NortaRel.Tests.Services;

public sealed class PeerTransportPerformanceHistoryTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private string FilePath => Path.Combine(_dir.Path, "peer-transport-performance.json");

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void HistoryPersistsAndReloadsTheFastestRoute()
    {
        var now = DateTime.UtcNow;
        var history = new PeerTransportPerformanceHistory(FilePath);
        // Mixed-case "UDP" and "IPv4" come back in lower case.
        history.RecordSuccess("peer-1", "UDP", "IPv4", "srflx", 2_400, now.AddMinutes(-3));
        history.RecordSuccess("peer-1", "tcp", "ipv6", "host", 600, now.AddMinutes(-2));
        // This quic sample is not counted: two samples remain, and tcp at 600 ms wins over udp at
        // 2400 ms.
        history.RecordSuccess("peer-1", "quic", "ipv4", "host", 100, now.AddMinutes(-1));

        // A new instance on the same file reads what the first one saved.
        var reloaded = new PeerTransportPerformanceHistory(FilePath).GetProfile("peer-1", nowUtc: now);

        Assert.Equal(2, reloaded.SampleCount);
        Assert.Equal(("tcp", "ipv6", "host"), (reloaded.PreferredProtocol, reloaded.PreferredFamily, reloaded.PreferredIceType));
        // Profiles compare by value, so the reloaded profile must equal the live one field for
        // field.
        Assert.Equal(history.GetProfile("peer-1", nowUtc: now), reloaded);
    }

    [Fact]
    public void AFailedRouteLosesItsPreferenceAfterReload()
    {
        var now = DateTime.UtcNow;
        var history = new PeerTransportPerformanceHistory(FilePath);
        history.RecordSuccess("peer-1", "tcp", "ipv4", "host", 500, now.AddMinutes(-2), sessionKey: "s1");
        history.RecordSuccess("peer-1", "udp", "ipv4", "srflx", 1_500, now.AddMinutes(-1), sessionKey: "s2");
        // The session key ties this outcome to the tcp sample of "s1". A failed outcome takes the
        // preference from tcp even though it connected faster, 500 ms against 1500 ms.
        history.RecordMediaOutcome("peer-1", "s1", firstFrameMs: 700, stableMediaMs: 5_000, failed: true);

        var profile = new PeerTransportPerformanceHistory(FilePath).GetProfile("peer-1", nowUtc: now);

        Assert.Equal("udp", profile.PreferredProtocol);
        Assert.True(profile.LatestTcpFailed);
    }

    [Fact]
    public void StaleSamplesAndAMalformedFileLeaveNoHistory()
    {
        var history = new PeerTransportPerformanceHistory(FilePath);
        // A sample 31 days old is not kept.
        history.RecordSuccess("old-peer", "udp", "ipv4", "host", 900, DateTime.UtcNow.AddDays(-31));
        Assert.Equal(0, new PeerTransportPerformanceHistory(FilePath).GetProfile("old-peer").SampleCount);

        File.WriteAllText(FilePath, "{ not json");
        var empty = new PeerTransportPerformanceHistory(FilePath).GetProfile("old-peer");
        Assert.Equal(0, empty.SampleCount);
        // An empty profile reports an empty protocol, not null.
        Assert.Equal("", empty.PreferredProtocol);
    }
}
