using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class MainWindowPolicyTests
{
    /// <summary>
    /// Fixed UTC instant, so every time window below is measured from a known start.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void VideoDeadUdpTeardownPinsTheRouteToTcpAcrossRestarts()
    {
        using var dir = new TempFolder();
        var path = Path.Combine(dir.Path, "history.json");
        var history = new TransportRouteHistory(path);
        // Recording "udp" for this peer and network is what later makes TCP preferred.
        history.Record(TransportRouteHistory.Key("PEER", "wifi"), Now, "udp");

        // A new instance on the same path shows the record survives a restart through the file.
        var reloaded = new TransportRouteHistory(path);
        Assert.True(reloaded.ShouldPreferTcp("PEER", "wifi", Now.AddMinutes(5), learnedPreferTcp: false, latestTcpFailed: false));
        // The pin is per network, so the same peer on "lte" is unaffected.
        Assert.False(reloaded.ShouldPreferTcp("PEER", "lte", Now.AddMinutes(5), false, false));
        // A failed latest TCP attempt overrides the pin.
        Assert.False(reloaded.ShouldPreferTcp("PEER", "wifi", Now.AddMinutes(5), false, latestTcpFailed: true));
    }

    [Fact]
    public void SecondEarlyUdpDeathEscalatesAndStableUdpOrQuietTimeUndoesIt()
    {
        using var dir = new TempFolder();
        var history = new TransportRouteHistory(Path.Combine(dir.Path, "history.json"));
        // One early UDP failure scores 1 and is not enough to prefer TCP.
        Assert.Equal(1, history.RecordEarlyUdpFailure("R", Now));
        Assert.False(history.ShouldPreferTcpForEarlyUdpInstability("R", Now));
        Assert.Equal(2, history.RecordEarlyUdpFailure("R", Now.AddMinutes(1)));
        // A null network still sees the escalation, because early failures are keyed by peer
        // alone.
        Assert.True(history.ShouldPreferTcp("R", null, Now.AddMinutes(1), false, false));

        // A stable UDP run lowers the score by one, from 2 to 1, which is below the threshold.
        Assert.Equal(1, history.RecordStableUdp("R", Now.AddMinutes(2)));
        Assert.False(history.ShouldPreferTcpForEarlyUdpInstability("R", Now.AddMinutes(2)));
        // With no further events, the score reaches zero 11 minutes after the last one.
        Assert.Equal(0, history.GetUdpInstabilityScore("R", Now.AddMinutes(13)));
    }

    [Fact]
    public void UnreadableRouteHistoryFileStartsEmpty()
    {
        using var dir = new TempFolder();
        var path = Path.Combine(dir.Path, "history.json");
        // Corrupt JSON must not throw. The history starts empty and stays writable.
        File.WriteAllText(path, "{ not json");
        var history = new TransportRouteHistory(path);
        Assert.Null(history.Get("PEER", Now));
        Assert.Equal(1, history.RecordEarlyUdpFailure("PEER", Now));
    }

    /// <summary>
    /// The "v" prefix and "-beta" suffix are ignored, and missing parts count as zero. Null ranks
    /// below "0.1", "abc" equals null, and "1.x" ranks below "0.0.1".
    /// </summary>
    [Theory]
    [InlineData("2.40.10", "2.40.9", 1)]
    [InlineData("2.38", "2.38.0", 0)]
    [InlineData("v2.38.3", "2.38.3-beta", 0)]
    [InlineData(null, "0.1", -1)]
    [InlineData("abc", null, 0)]
    [InlineData("1.x", "0.0.1", -1)]
    public void VersionsCompareNumericallyPartByPart(string? left, string? right, int expected)
        => Assert.Equal(expected, VersionComparer.Compare(left, right));

    [Theory]
    [InlineData(7, "update", "2.41.0", true, "ok")]
    [InlineData(7, null, "2.41.0", true, "ok")]
    [InlineData(7, "rollback", "2.39.0", true, "ok")]
    [InlineData(0, "update", "2.41.0", false, "invalid_command_id")]
    [InlineData(7, "wipe_disk", "2.41.0", false, "unsupported_command_type")]
    [InlineData(7, "update", "", false, "invalid_target_version")]
    [InlineData(7, "update", "2.40.155", false, "already_on_target")]
    [InlineData(7, "update", "2.39.0", false, "target_not_newer")]
    [InlineData(7, "rollback", "2.41.0", false, "rollback_target_not_older")]
    public void RemoteUpdateRunsOnlyForwardOrAsAnExplicitRollback(long id, string? type, string target, bool expected, string expectedReason)
    {
        // The current version is 2.40.155. A null type acts as "update", which needs a newer
        // target; "rollback" needs an older one. An equal target is refused as already_on_target.
        Assert.Equal(expected, RemoteUpdateCommandPolicy.ShouldExecute(id, type, target, "2.40.155", out var reason));
        Assert.Equal(expectedReason, reason);
    }

    [Fact]
    public void DownloadedManifestMustNameTheCommandedVersion()
    {
        // "2.41" matches "2.41.0" because parts compare numerically. A missing manifest version
        // never matches.
        Assert.True(RemoteUpdateCommandPolicy.ManifestMatchesTarget("2.41.0", "2.41"));
        Assert.False(RemoteUpdateCommandPolicy.ManifestMatchesTarget("2.41.0", "2.41.1"));
        Assert.False(RemoteUpdateCommandPolicy.ManifestMatchesTarget(null, "2.41.0"));
    }

    [Fact]
    public void OnlyForcedCommandsInstallOverActiveSessionsAndTheyEndThemFirst()
    {
        // A plain update waits while unsafe. force_update installs anyway, and it tears sessions
        // down only when unsafe.
        Assert.False(RemoteMaintenanceForcePolicy.MayInstallNow("update", safe: false));
        Assert.True(RemoteMaintenanceForcePolicy.MayInstallNow("force_update", safe: false));
        Assert.True(RemoteMaintenanceForcePolicy.RequiresSessionTeardown("force_update", safe: false));
        Assert.False(RemoteMaintenanceForcePolicy.RequiresSessionTeardown("force_update", safe: true));
        Assert.True(RemoteMaintenanceForcePolicy.RequiresRestartSessionTeardown(safe: false));
        // Any viewer session blocks a silent install.
        Assert.False(UpdateInstallPolicy.CanInstallSilently(false, false, false, hasViewerSessions: true));
        Assert.True(UpdateInstallPolicy.CanInstallSilently(false, false, false, false));
    }

    [Fact]
    public void BusyMachinePostponesTheUpdateAndEveryOtherFailureFailsIt()
    {
        // Only a machine that turned busy mid-download postpones. Every other reason, null
        // included, fails.
        Assert.Equal("postponed", UpdateFailurePolicy.AckStatus("became_busy_during_download"));
        Assert.Equal("failed", UpdateFailurePolicy.AckStatus("hash_mismatch"));
        Assert.Equal("failed", UpdateFailurePolicy.AckStatus(null));
        // A blank detail is reported as "unknown".
        Assert.Equal("unknown", UpdateFailurePolicy.AckDetail(" "));
    }
}
