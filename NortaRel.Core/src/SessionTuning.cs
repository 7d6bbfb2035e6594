namespace NortaRel.Core;

/// <summary>
/// Single source of truth for reconnection and in-session liveness timing.
/// </summary>
public static class SessionTuning
{
    public const int InitialDxgiAcquireTimeoutMs = 80;

    /// <summary>
    /// Indexed by attempt; the first retry is immediate, and the last value is 20 s.
    /// </summary>
    public static readonly int[] ReconnectDelaysMs = { 0, 500, 1000, 2000, 8000, 15000, 20000, 20000 };

    /// <summary>
    /// Attempts up to this count fall in the short part of ReconnectDelaysMs.
    /// </summary>
    public const int RapidReconnectAttempts = 4;

    /// Covers a peer that has Open DataChannel but has not accepted the offer
    /// yet (HaveLocalOffer). Retry ERR_PEER_NEGOTIATING shortly without spending
    /// the full display reconnection envelope.
    public const int PeerNegotiatingRetryDelayMs = 500;
    public const int PeerNegotiatingRetryAttempts = 12;

    /// A UDP DataChannel may lawfully remain CONNECTING behind firewall/NAT
    /// mapping loss. Keep this a modest availability SLO rather than an
    /// infinite wait.
    public const int RapidReconnectDataChannelTimeoutMs = 5500;

    /// TCP-family ICE has an ordinary worst-case setup budget close to the full
    /// envelope, so it gets a longer DataChannel deadline than UDP.
    public const int RapidReconnectTcpDataChannelTimeoutMs = 9500;

    /// Send a no-op video heartbeat when the stream is idle for this long, so a
    /// truly stalled connection is detectable rather than looking frozen.
    public const int VideoHeartbeatIntervalMs = 5000;

    /// First decoded/latest-local-capture video recovery check, its period and
    /// the point after which startup keyframe requests stop.
    public const int StartupKeyframeFirstRetryMs = 1000;
    public const int StartupKeyframePeriodMs = 800;
    public const int StartupKeyframeMaximumMs = 2800;

    /// <summary>
    /// Host-side capture silence longer than this counts as a stall.
    /// </summary>
    public const int HostCaptureStallThresholdMs = 6500;

    /// No decoded video for this long → treat the connection as stalled and
    /// restart, so the viewer resumes streaming instead of looping forever on
    /// a dead WebRTC peer. While RTP is actively arriving, a shorter dedicated
    /// decode-stall watchdog applies.
    public const int ActiveRtpDecodeStallThresholdMs = 2500;
    /// <summary>
    /// RTP counts as actively arriving only if a packet was seen within this window.
    /// </summary>
    public const int ActiveRtpFreshnessMs = 1200;
    /// <summary>
    /// StallThresholdMs is the no-decoded-video limit; StallReconnectMs is a later, longer limit.
    /// </summary>
    public const int StallThresholdMs = 8_000;
    public const int StallReconnectMs = 14_000;

    public static bool IsVideoHeartbeatDue(long elapsedSinceLastFrameMs) =>
        elapsedSinceLastFrameMs >= VideoHeartbeatIntervalMs;

    /// A full no-op heartbeat is useful after a genuine silence; between paced
    /// frames a lighter, more frequent heartbeat keeps liveness fresh. After the
    /// source has had a genuine idle spell, restore the ordinary heartbeat.
    public const int VideoHeartbeatLightIntervalMs = 1_500;
    public const int VideoHeartbeatDeepIdleThresholdMs = 10_000;

    /// <summary>
    /// Before 10 s of idle the heartbeat is due after 1.5 s without a frame; after that the 5 s
    /// interval applies.
    /// </summary>
    public static bool IsVideoHeartbeatDue(long elapsedSinceLastFrameMs, long idleDurationMs) =>
        elapsedSinceLastFrameMs >= (idleDurationMs >= VideoHeartbeatDeepIdleThresholdMs
            ? VideoHeartbeatIntervalMs
            : VideoHeartbeatLightIntervalMs);

    /// Send at most one PLI within this window.
    public const int StallPliCooldownMs = 4_000;

    public const int NetworkChangeActiveProbeMs = 1800;
    public const int NetworkChangeMaximumProbeMs = 3200;

    /// Probe timeout after a network change, scaled with the round-trip time
    /// and bounded by the active and maximum probe budgets.
    public static int NetworkChangeProbeTimeoutMs(double rttMs)
    {
        // Without a usable RTT, the active probe budget is used.
        if (!double.IsFinite(rttMs) || rttMs <= 0) return NetworkChangeActiveProbeMs;
        // 600 ms plus two round trips, kept between 1800 and 3200 ms; e.g. 900 ms RTT gives 2400.
        var dynamicMs = (int)Math.Ceiling(600 + rttMs * 2);
        return Math.Clamp(Math.Max(NetworkChangeActiveProbeMs, dynamicMs),
            NetworkChangeActiveProbeMs, NetworkChangeMaximumProbeMs);
    }

    public static int RemoteReadyPollDelayMs(int failedPolls)
    {
        // Poll 1 or lower waits 1000 ms, poll 5 and later wait 15000 ms.
        var index = Math.Clamp(failedPolls - 1, 0, RemoteReadyPollDelaysMs.Length - 1);
        return RemoteReadyPollDelaysMs[index];
    }

    /// Bounded discovery poll set; the last delay repeats for further polls.
    public static readonly int[] RemoteReadyPollDelaysMs = { 1000, 2000, 5000, 10000, 15000 };
}

public static class SessionVideoFallbackProfile
{
    /// Treat the persisted diagnostic value as an exact bitset. A legacy or
    /// corrupt non-zero preference remains visible as its known components.
    public static SessionVideoFallbackComponents Normalize(int raw)
        => (SessionVideoFallbackComponents)raw & SessionVideoFallbackComponents.All;

    /// <summary>
    /// True only when every bit of component is set; an empty component is always included.
    /// </summary>
    public static bool Includes(
        SessionVideoFallbackComponents value,
        SessionVideoFallbackComponents component)
        => (value & component) == component;

    /// The optional field is absent on old Agents; absent or empty values
    /// mean the full fallback set.
    public static SessionVideoFallbackComponents FromWire(int? raw)
    {
        if (raw is null)
        {
            return SessionVideoFallbackComponents.All;
        }
        var normalized = Normalize(raw.Value);
        // Zero means none is known, which is read as the full set rather than "no fallback".
        return normalized == SessionVideoFallbackComponents.None
            ? SessionVideoFallbackComponents.All
            : normalized;
    }

    public static string Describe(SessionVideoFallbackComponents value)
    {
        // Unknown bits are dropped before describing, so the text lists only named components
        // joined by "+".
        value = Normalize((int)value);
        if (value == SessionVideoFallbackComponents.None) return "none";
        if (value == SessionVideoFallbackComponents.All) return "all";
        var parts = new List<string>(4);
        if (Includes(value, SessionVideoFallbackComponents.Capture)) parts.Add("capture");
        if (Includes(value, SessionVideoFallbackComponents.Transport)) parts.Add("transport");
        if (Includes(value, SessionVideoFallbackComponents.Decoder)) parts.Add("decoder");
        if (Includes(value, SessionVideoFallbackComponents.Presenter)) parts.Add("presenter");
        return string.Join('+', parts);
    }

    /// Runtime liveness can identify the stage that actually failed: active
    /// receiver RTP is decoder/presenter evidence, while fresh control traffic
    /// points to capture/transport. When neither side is fresh, retain the
    /// conservative full recovery baseline.
    public static SessionVideoFallbackComponents ForRuntimeStall(
        bool activeRtp,
        bool controlFresh)
    {
        // Active RTP is checked first, so it wins when control traffic is also fresh.
        if (activeRtp)
        {
            return SessionVideoFallbackComponents.Decoder
                | SessionVideoFallbackComponents.Presenter;
        }
        if (controlFresh)
        {
            return SessionVideoFallbackComponents.Capture
                | SessionVideoFallbackComponents.Transport;
        }
        return SessionVideoFallbackComponents.All;
    }
}

/// <summary>
/// Pure restoration guard for same-session H.264 compatibility. The caller owns
/// all diagnostic state; this class only proves that the session healthy interval
/// and its newest measured local/remote observations are all fresh enough.
/// </summary>
public static class SessionVideoFallbackRestorePolicy
{
    public const int HealthyDurationMs = 30_000;
    public const int FastHealthyDurationMs = 5_000;
    public const int FastMinimumFrames = 30;
    public const int FastMaxFrameAgeMs = 500;
    public const int MaxRenderAgeMs = 6_000;
    public const int MaxDecodedAgeMs = 6_000;

    public static bool ShouldRestore(
        bool sessionFallbackActive,
        bool persistentSafeMode,
        long healthyForMs,
        long renderAgeMs,
        long decodedAgeMs,
        SessionFallbackRecoveryEvidence evidence = default)
    {
        if (!sessionFallbackActive) return false;
        // A negative age means nothing has been rendered or decoded yet. It blocks both restore
        // paths, as does an age over 6 s.
        if (renderAgeMs is < 0 or > MaxRenderAgeMs) return false;
        if (decodedAgeMs is < 0 or > MaxDecodedAgeMs) return false;
        // The slow path needs 30 s healthy and ignores evidence. The fast path needs a clean
        // probe, 5 s healthy, both ages ≤500 ms, ≥30 rendered and decoded frames, and queue depth
        // 0–4.
        if (healthyForMs >= HealthyDurationMs) return true;

        // Restauração rápida: exige sonda limpa, frames recentes renderizados e
        // decodificados em quantidade suficiente e fila de decodificação curta.
        return evidence.ProbeAvailable
            && evidence.Clean
            && healthyForMs >= FastHealthyDurationMs
            && renderAgeMs <= FastMaxFrameAgeMs
            && decodedAgeMs <= FastMaxFrameAgeMs
            && evidence.RenderedFrames >= FastMinimumFrames
            && evidence.DecodedFrames >= FastMinimumFrames
            && evidence.DecodeQueueDepth >= 0
            && evidence.DecodeQueueDepth <= 4;
    }
}

/// <summary>
/// Pure watchdog/copy decisions extracted from the interactive client so they can
/// be covered without constructing the WinForms/WebView/media object graph.
/// </summary>
public static class SessionWatchdogCore
{
    public static bool ShouldReset(
        string? statusText,
        string sharingPrefix,
        Func<bool> hostSessionDead)
    {
        ArgumentNullException.ThrowIfNull(sharingPrefix);
        ArgumentNullException.ThrowIfNull(hostSessionDead);
        // Only a status showing the sharing prefix can trigger a reset; the dead-session check is
        // not called otherwise.
        if (!(statusText ?? String.Empty).Contains(sharingPrefix, StringComparison.Ordinal)) return false;
        return hostSessionDead();
    }

    public static string ReadyText(
        bool licenseValid,
        bool hasMyInfo,
        string readyWithIdFormat,
        string identityId,
        string readyPasteId)
    {
        ArgumentNullException.ThrowIfNull(readyWithIdFormat);
        ArgumentNullException.ThrowIfNull(readyPasteId);
        // The id format uses the current UI culture, unlike telemetry, because this text is shown
        // to the user.
        return licenseValid && hasMyInfo
            ? String.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                readyWithIdFormat,
                identityId)
            : readyPasteId;
    }
}
