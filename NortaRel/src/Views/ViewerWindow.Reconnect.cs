using System.Windows;
using System.Windows.Threading;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Tick of the last pong from the host (0 = none yet). The network-change probation reads it
    /// as proof that the control path survived the change.
    /// </summary>
    private long _lastPongTick;

    /// <summary>
    /// 1 once any frame of this window has decoded.
    /// </summary>
    private long _firstFrameDecoded;

    /// <summary>
    /// Tick of the last video frame received from the transport (0 = none yet).
    /// </summary>
    private long _lastReceiveTickValue;

    /// <summary>
    /// Tick at which a network change was last found survived without a reconnect.
    /// </summary>
    private long _lastNetworkMigrationTick;

    /// <summary>
    /// Alternate described-transport profiles admitted during network transitions, and the
    /// connection types already fallen back from.
    /// </summary>
    private int _networkTransitionFallbacks;
    private readonly HashSet<string> _networkTransitionFallbackFrom = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shows a status line in the bar. The next ping refresh replaces it.
    /// </summary>
    private void ShowStatus(string text)
    {
        _lastViewerStatusText = text;
        FpsText.Text = text;
    }

    /// <summary>
    /// Admits one fallback to an alternate described profile per connection type left; a type
    /// already fallen back from is refused, so probation cannot bounce between the same routes.
    /// </summary>
    private bool TryAdmitNetworkTransitionFallback(string? connectionType)
    {
        lock (_networkTransitionLock)
        {
            if (!_networkTransitionFallbackFrom.Add(connectionType ?? string.Empty))
                return false;
            _networkTransitionFallbacks++;
            return true;
        }
    }

    /// <summary>
    /// Records a phase the network-change probation ended in (terminal, or stale while it keeps
    /// probing). A terminal phase also emits the transition's summary.
    /// </summary>
    private void NotifyNetworkTransitionTerminal(NetworkTransitionState transition, string attrs)
    {
        Log("NetworkChange: " + attrs);
        _qualityTelemetry.Event("network_transition_phase", attrs);
        AnomalyTelemetryRecorder.Record("network_transition_phase", attrs);
        if (transition.TerminalMs > 0)
            EmitNetworkTransitionSummary(transition.TerminalReason, transition.Id);
    }

    /// <summary>
    /// Reconnects to the same host without registering the old route as dead, so the transport
    /// memory learned for this peer is kept. Only one disconnect is handled at a time: when one
    /// is already being handled, it owns the reconnect.
    /// </summary>
    private void ReconnectPreservedTransportMemory(string reason, long transitionId)
    {
        if (Interlocked.Exchange(ref _disconnectHandled, 1) != 0)
        {
            Log($"Reconnect ({reason}) ignored: a disconnect is already being handled");
            return;
        }
        _inputSender.SetConnectionActive(false);
        Log($"Reconnect ({reason}) transition={transitionId}: transport memory kept");
        _qualityTelemetry.Event(
            "reconnect_preserved_transport_memory",
            $"reason={reason} transition_id={transitionId} connection={_peer.ConnectionType}");
        var scope = new ReconnectScope(this, _reconnectLifetimeCts.Token);
        _ = scope.RunReconnectLoopAsync();
    }

    private sealed partial class ReconnectScope
    {
        public ReconnectScope(ViewerWindow viewer, CancellationToken token)
        {
            Viewer = viewer;
            ReconnectToken = token;
        }

        public ViewerWindow Viewer;

        public CancellationToken ReconnectToken;

        /// <summary>
        /// Runs on the UI thread after a reconnect: a new stream epoch, the per-stream counters
        /// and baselines from zero, the picture back on screen.
        /// </summary>
        internal void ResetStreamState()
        {
            var v = Viewer;
            v.FpsText.Text = Strings.ViewerReconnected;
            if (v._wbmp != null && v.ScreenImage.Source != v._wbmp)
                v.ScreenImage.Source = v._wbmp;
            v._dataPktCount = 0;
            Interlocked.Increment(ref v._streamEpoch);
            Interlocked.Exchange(ref v._streamReceivedFrames, 0);
            Volatile.Write(ref v._transportFirstFrameTick, 0);
            Interlocked.Exchange(ref v._earlyUdpDropRecordedForTransport, 0);
            Interlocked.Exchange(ref v._stableUdpHistoryRecorded, 0);
            Interlocked.Exchange(ref v._stableRouteQualityRecorded, 0);
            Interlocked.Exchange(ref v._streamDecodedFrames, 0);
            Interlocked.Exchange(ref v._streamRenderedFrames, 0);
            Interlocked.Exchange(ref v._streamDecodeFailures, 0);
            Interlocked.Exchange(ref v._streamConcealedFrames, 0);
            Interlocked.Exchange(ref v._streamDecoderRejects, 0);
            Interlocked.Exchange(ref v._streamAwaitingIdrSkips, 0);
            Volatile.Write(ref v._expectedVclNalCount, 0);
            v.ResetVisualProbeState();
            Interlocked.Exchange(ref v._visualProbeReceived, 0);
            Interlocked.Exchange(ref v._visualProbeResults, 0);
            Interlocked.Exchange(ref v._visualProbeWarnings, 0);
            Interlocked.Exchange(ref v._visualProbeFailures, 0);
            Interlocked.Exchange(ref v._visualRenderDrops, 0);
            Interlocked.Exchange(ref v._lastVisualWarningTick, 0);
            Interlocked.Exchange(ref v._lastVisualFailureTick, 0);
            Interlocked.Exchange(ref v._lastVisualRenderDropTick, 0);
            // The peer's Rx totals are cumulative, so per-stream counts are taken relative to
            // these baselines.
            v._streamRxMissingBaseline = v._peer.RxMissingEstimatedTotal;
            v._streamRxOutOfOrderBaseline = v._peer.RxOutOfOrderTotal;
            v._streamRxMarkerBaseline = v._peer.RxMarkerAnomaliesTotal;
            v._streamRxAbandonedBaseline = v._peer.RxAbandonedFramesTotal;
            v._streamRxSecurityBaseline = v._peer.RxSecurityRejectTotal;
            v._streamRxReorderBaseline = v._peer.RxReorderDroppedTotal;
            v._healthMissingObserved = 0;
            v._healthSecurityObserved = 0;
            v._healthReorderObserved = 0;
            v._lastConnectionFaultTick = 0;
            v._healthAudioDecodeErrorsObserved = 0;
            v._healthAudioOverflowsObserved = 0;
            v._lastAudioFaultTick = 0;
            Interlocked.Exchange(ref v._firstRenderLogged, 0);
            Interlocked.Exchange(ref v._pipelineStableTelemetryScheduled, 0);
            Interlocked.Exchange(ref v._startupRecoveryStage, 0);
            Interlocked.Exchange(ref v._startupRecoveryStartedTick, 0L);
            Interlocked.Exchange(ref v._firstDecodedAttemptMs, 0L);
            Interlocked.Exchange(ref v._startupSafeModeTriggered, 0);
            Interlocked.Exchange(ref v._startupTransportReconnectTriggered, 0);
            Interlocked.Exchange(ref v._startupRemoteRecoveryLastTick, 0L);
        }
    }
}
