using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class ConnectAndTransportTests
{
    /// <summary>
    /// The peer being dialled is always "A". The same peer while connecting as viewer is a
    /// duplicate, and a new peer as viewer takes over. While hosting, any new attempt is refused as
    /// busy.
    /// </summary>
    [Theory]
    [InlineData(false, false, "B", ConnectAttemptGate.Decision.Proceed)]
    [InlineData(true, false, "A", ConnectAttemptGate.Decision.RejectBusy)]
    [InlineData(true, true, "A", ConnectAttemptGate.Decision.IgnoreDuplicate)]
    [InlineData(true, true, "B", ConnectAttemptGate.Decision.TakeOver)]
    public void AttemptGateDecidesByStateRoleAndPeer(bool connecting, bool asViewer, string newPeer, ConnectAttemptGate.Decision expected)
        => Assert.Equal(expected, ConnectAttemptGate.Decide(connecting, "A", newPeer, asViewer));

    [Fact]
    public void RetryWindowsGrowWithAttemptsAndLearnedConnectTime()
    {
        // Attempt 2 waits 12 s and the last attempt 30 s. Attempts count from 1, and 0 throws.
        Assert.Equal(12, ConnectRetryPolicy.AnswerTimeoutSeconds(2));
        Assert.Equal(30, ConnectRetryPolicy.AnswerTimeoutSeconds(ConnectRetryPolicy.MaxAttempts));
        // With no learned time the wait is 30 s. A learned 20 s gives 33 s, and 26 s reaches the
        // cap.
        Assert.Equal(30_000, ConnectRetryPolicy.DataChannelTimeoutMs(1, lastKnownConnectMs: 0));
        Assert.Equal(33_000, ConnectRetryPolicy.DataChannelTimeoutMs(1, lastKnownConnectMs: 20_000));
        Assert.Equal(ConnectRetryPolicy.KnownConnectCapMs, ConnectRetryPolicy.DataChannelTimeoutMs(1, lastKnownConnectMs: 26_000));
        Assert.Throws<ArgumentOutOfRangeException>(() => ConnectRetryPolicy.AnswerTimeoutSeconds(0));
    }

    [Fact]
    public void SignalingWaitSlowsTheRetryPause()
    {
        // No remote candidates, checks or pairs means signaling has not arrived. One remote
        // candidate is enough to leave that state.
        var waiting = IceAttemptDiagnostics.Unavailable("new") with { RemoteCandidates = 0, ChecksSent = 0, ChecklistPairs = 0 };
        Assert.True(ConnectRetryPolicy.IsSignalingWait(waiting));
        Assert.False(ConnectRetryPolicy.IsSignalingWait(waiting with { RemoteCandidates = 1 }));
        Assert.Equal(TimeSpan.FromMilliseconds(1500), ConnectRetryPolicy.PauseAfterFailedAttempt(signalingWait: true));
        Assert.Equal(TimeSpan.FromMilliseconds(250), ConnectRetryPolicy.PauseAfterFailedAttempt(signalingWait: false));
    }

    [Fact]
    public void VideoDeadTeardownOnUdpEscalatesTheNextDialToTcp()
    {
        // A fixed UTC instant keeps the 30-minute window checks deterministic.
        var now = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        Assert.True(TransportEscalationPolicy.IsVideoDeadTeardown("video stalled for 9000 ms"));
        Assert.True(TransportEscalationPolicy.IsVideoDeadTeardown("input_channel_unresponsive: ACK_retries_exhausted"));
        Assert.False(TransportEscalationPolicy.IsVideoDeadTeardown("user closed"));

        var teardown = ("PEER1", now.AddMinutes(-10), (string?)"udp");
        // TCP is preferred only for the same peer, after a UDP teardown, less than 30 minutes ago,
        // and not in the future.
        Assert.True(TransportEscalationPolicy.ShouldPreferTcp("PEER1", teardown, now));
        Assert.False(TransportEscalationPolicy.ShouldPreferTcp("PEER2", teardown, now));
        Assert.False(TransportEscalationPolicy.ShouldPreferTcp("PEER1", teardown with { Item3 = "tcp" }, now));
        Assert.False(TransportEscalationPolicy.ShouldPreferTcp("PEER1", teardown with { Item2 = now.AddMinutes(-31) }, now));
        Assert.False(TransportEscalationPolicy.ShouldPreferTcp("PEER1", teardown with { Item2 = now.AddSeconds(1) }, now));
        // A TCP preference removes the race delay. A learned delay of -1 falls back to the initial
        // delay.
        Assert.Equal(0, TransportRacePolicy.TcpFallbackDelayMs(preferTcpTransport: true));
        Assert.Equal(TransportRacePolicy.InitialConnectTcpDelayMs, TransportRacePolicy.TcpFallbackDelayMs(false, learnedDelayMs: -1));
    }

    [Fact]
    public void EarlyUdpDeathAndStartupNoRtpRetryOnlyApplyToTheirPaths()
    {
        // The transport name is matched case-insensitively. Early death needs some frames received
        // and a short session, so 10 s qualifies but 30 s does not.
        Assert.True(TransportEscalationPolicy.IsEarlyUdpMediaDeath("UDP", 10_000, receivedFrames: 5));
        Assert.False(TransportEscalationPolicy.IsEarlyUdpMediaDeath("udp", 10_000, receivedFrames: 0));
        Assert.False(TransportEscalationPolicy.IsEarlyUdpMediaDeath("udp", 30_000, receivedFrames: 5));
        Assert.False(TransportEscalationPolicy.IsEarlyUdpMediaDeath("tcp", 10_000, receivedFrames: 5));

        Assert.True(TransportEscalationPolicy.ShouldRetryPreferredTcpAfterStartupNoRtp("startup video RTP timeout", "tcp", true, false));
        // The startup retry over TCP is allowed once, and a consumed retry blocks it.
        Assert.False(TransportEscalationPolicy.ShouldRetryPreferredTcpAfterStartupNoRtp("startup video RTP timeout", "tcp", true, retryAlreadyConsumed: true));
    }

    [Fact]
    public void TerminalSilenceNeedsBothDataAndRtpQuiet()
    {
        // Both silences must pass the 8,000 threshold. Activity 100 ms ago, or a restart already
        // running, holds recovery back.
        Assert.True(TransportRecoveryPolicy.ShouldRecoverTerminal(9_000, 8_000, 9_000, restartInProgress: false));
        Assert.False(TransportRecoveryPolicy.ShouldRecoverTerminal(9_000, 8_000, 100, restartInProgress: false));
        Assert.False(TransportRecoveryPolicy.ShouldRecoverTerminal(9_000, 8_000, 9_000, restartInProgress: true));
        Assert.True(TransportRecoveryPolicy.ShouldExtendGrace(1_000, 200, controlChannelOpen: true));
        // Grace extends only below its maximum.
        Assert.False(TransportRecoveryPolicy.ShouldExtendGrace(TransportRecoveryPolicy.MaximumGraceMs, 200, controlChannelOpen: true));
    }
}
