using NortaRel.Services;

namespace NortaRel.Tests.Services;

[Collection(ProcessWideState.Name)]
public sealed class PeerEndpointHistoryTests : IDisposable
{
    private readonly TempFolder _dir = new();
    /// <summary>
    /// The history is static and shared by the process. Its file path is pointed at a temp folder
    /// and put back afterwards.
    /// </summary>
    private readonly string _originalPath = PeerEndpointHistory.PathName;
    private string FilePath => Path.Combine(_dir.Path, "peer-endpoint-history.json");

    public PeerEndpointHistoryTests() => PeerEndpointHistory.PathName = FilePath;

    public void Dispose()
    {
        PeerEndpointHistory.PathName = _originalPath;
        _dir.Dispose();
    }

    /// <summary>
    /// Setting the path, even to the value it already has, makes the history read its file again.
    /// This shows what a save kept.
    /// </summary>
    private static void Reload() => PeerEndpointHistory.PathName = PeerEndpointHistory.PathName;

    [Fact]
    public void RememberedRoutesPersistAndReloadFastestFirst()
    {
        var now = DateTime.UtcNow;
        PeerEndpointHistory.RecordSuccessfulRoute("peer-1", "198.51.100.7", 40000, "srflx", 50000, "UDP", 3000, now.AddMinutes(-3));
        // Only the case of the protocol differs from the line above ("UDP" against "udp"), so both
        // samples count toward one route.
        PeerEndpointHistory.RecordSuccessfulRoute("peer-1", "198.51.100.7", 40000, "srflx", 50000, "udp", 3400, now.AddMinutes(-2));
        PeerEndpointHistory.RecordSuccessfulRoute("peer-1", "203.0.113.9", 41000, "host", 50002, "udp", 900, now.AddMinutes(-1));
        PeerEndpointHistory.RecordPunchModeSuccess("peer-1", 3, now);

        Reload();

        var ranked = PeerEndpointHistory.GetRankedUdp("peer-1", 2);
        Assert.Equal(2, ranked.Count);
        // With a limit of 2, the 900 ms route comes first.
        Assert.Equal(("203.0.113.9", 41000, 900L), (ranked[0].Address, ranked[0].Port, ranked[0].ConnectMs));
        // The route seen twice ranks by its median, 3200 ms.
        Assert.Equal(("198.51.100.7", 3200L), (ranked[1].Address, ranked[1].ConnectMs));
        // Get returns the newest route, recorded a minute ago, with its protocol in lower case.
        Assert.Equal(("203.0.113.9", "udp"), (PeerEndpointHistory.Get("peer-1")!.Value.Address, PeerEndpointHistory.Get("peer-1")!.Value.Protocol));
        // The local port comes from the latest record, 50002, not 50000.
        Assert.Equal(50002, PeerEndpointHistory.GetLocalPort("peer-1"));
        Assert.True(PeerEndpointHistory.ShouldPreferPunchRace("peer-1", now));
    }

    [Fact]
    public void ForgottenPunchModeAndListenerFailureSurviveReload()
    {
        PeerEndpointHistory.Record("peer-2", "198.51.100.20", 42000, "srflx", 51000, "udp");
        PeerEndpointHistory.RecordPunchModeSuccess("peer-2", 3);
        // Forgetting after an actual race clears the punch preference recorded just above.
        PeerEndpointHistory.ForgetPunchModeSuccess("peer-2", 3, actualRace: true);
        PeerEndpointHistory.MarkPunchListenerFailed("peer-2");
        // Only the local port (51000) is dropped; the remote address and port are still there
        // after the reload.
        PeerEndpointHistory.ForgetLocalPort("peer-2");

        Reload();

        Assert.False(PeerEndpointHistory.ShouldPreferPunchRace("peer-2"));
        Assert.True(PeerEndpointHistory.ShouldAvoidPunchListener("peer-2"));
        Assert.Equal(0, PeerEndpointHistory.GetLocalPort("peer-2"));
        Assert.Equal(("198.51.100.20", 42000), (PeerEndpointHistory.Get("peer-2")!.Value.Address, PeerEndpointHistory.Get("peer-2")!.Value.Port));
    }

    [Fact]
    public void InvalidExpiredAndNonUdpRoutesAreNotRemembered()
    {
        var now = DateTime.UtcNow;
        // Each route fails for one reason: tcp, a port above 65535, a sample 31 days old, an empty
        // address.
        PeerEndpointHistory.RecordSuccessfulRoute("peer-3", "198.51.100.30", 43000, "srflx", 0, "tcp", 500, now);
        PeerEndpointHistory.RecordSuccessfulRoute("peer-3", "198.51.100.31", 70000, "srflx", 0, "udp", 500, now);
        PeerEndpointHistory.RecordSuccessfulRoute("peer-3", "198.51.100.32", 43000, "srflx", 0, "udp", 500, now.AddDays(-31));
        PeerEndpointHistory.Record("peer-3", "", 43000, "srflx");

        Reload();

        Assert.Empty(PeerEndpointHistory.GetRankedUdp("peer-3"));
        Assert.Null(PeerEndpointHistory.Get("peer-3"));
    }

    [Fact]
    public void AMalformedFileLoadsAsEmptyAndIsReplacedOnTheNextSave()
    {
        File.WriteAllText(FilePath, "{ not json");
        Reload();

        Assert.Null(PeerEndpointHistory.Get("peer-4"));

        PeerEndpointHistory.Record("peer-4", "198.51.100.40", 44000, "host");
        // A second reload proves the save replaced the malformed file instead of failing on it.
        Reload();
        Assert.Equal(44000, PeerEndpointHistory.Get("peer-4")!.Value.Port);
    }
}
