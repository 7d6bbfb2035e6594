/*
 * Drives the viewer's reconnection after a dropped peer session with an attempt loop. The loop
 * ends when the reconnect token is cancelled, the remote never becomes ready, a license denial is
 * reported or an attempt succeeds. Each attempt waits a backoff delay, then waits for remote
 * readiness and refreshes the transport profile. It then calls the peer's reconnect with answer
 * and data-channel timeouts chosen for that attempt, emitting quality telemetry around every
 * stage. On success it restores audio and microphone, clears fallback, stall and decode state,
 * resets the stream on the UI thread and raises Reconnected.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    private sealed partial class ReconnectScope
    {
        /// <summary>
        /// Ordinary exceptions in an attempt are logged and the loop moves to the next attempt.
        /// Cancellation or disposal exceptions only end the loop when the token is actually
        /// cancelled; otherwise they count as a failed attempt.
        /// </summary>
        internal async Task RunReconnectLoopAsync()
        {
            CancellationToken token = ReconnectToken;
            int[] delaysMs = s_reconnectDelaysMs;
            for (int attemptIndex = 0; !token.IsCancellationRequested; attemptIndex++)
            {
                try
                {
                    // Past the end of the configured table, retries continue every 15 s
                    // indefinitely. With a three-entry table, attempts 1 to 3 use its delays and
                    // are labeled "1/3" to "3/3", while attempt 4 waits 15000 ms and is labeled
                    // "continua #4".
                    int delayMs = ((attemptIndex >= delaysMs.Length) ? 15000 : delaysMs[attemptIndex]);
                    string msg = ((attemptIndex < delaysMs.Length) ? $"{attemptIndex + 1}/{delaysMs.Length}" : $"continua #{attemptIndex + 1}");
                    // Attempts with attemptIndex 0 to 3 are marked rapid. This flag also feeds the
                    // learned data channel timeout.
                    bool fastMapping = attemptIndex < SessionTuning.RapidReconnectAttempts;
                    Log(fastMapping ? ("Reconexão P2P rápida " + msg + " (novo mapeamento UDP)...") : ("Reconexão tentativa " + msg + "..."));
                    Viewer._qualityTelemetry.Event("reconnect_attempt_scheduled", $"attempt={attemptIndex + 1} rapid={(fastMapping ? 1 : 0)} delay_ms={delayMs}");
                    Stopwatch delayWatch = Stopwatch.StartNew();
                    // A false result is treated as cancellation during backoff: it is logged as
                    // reconnect_attempt_cancelled and the loop ends before any connect is tried.
                    if (!(await Viewer.WaitReconnectDelayAsync(delayMs, token)))
                    {
                        Viewer._qualityTelemetry.Event("reconnect_attempt_cancelled", $"attempt={attemptIndex + 1} stage=backoff elapsed_ms={delayWatch.ElapsedMilliseconds}");
                        return;
                    }
                    Viewer._qualityTelemetry.Event("reconnect_backoff_end", $"attempt={attemptIndex + 1} elapsed_ms={delayWatch.ElapsedMilliseconds}");
                    Viewer._qualityTelemetry.Event("remote_ready_wait_start", $"attempt={attemptIndex + 1}");
                    Stopwatch remoteReadyWatch = Stopwatch.StartNew();
                    bool remoteReady = await Viewer._peer.WaitForRemoteReadyAsync(token);
                    Viewer._qualityTelemetry.Event("remote_ready_wait_end", $"attempt={attemptIndex + 1} success={(remoteReady ? 1 : 0)} elapsed_ms={remoteReadyWatch.ElapsedMilliseconds}");
                    // If the remote never reports ready, the whole loop stops instead of
                    // scheduling another attempt.
                    if (!remoteReady)
                    {
                        return;
                    }
                    MainWindow.RefreshReconnectTransportProfile(Viewer._peer);
                    // The answer timeout follows the 1-based attempt number: 8 s, then 10 s, then
                    // 15 s for attempts 3 and 4, and 20 s from attempt 5 onward.
                    int answerTimeoutSeconds = ((attemptIndex + 1 <= 4) ? ((attemptIndex + 1) switch
                    {
                        1 => 8,
                        2 => 10,
                        _ => 15,
                    }) : 20);
                    // The policy receives the rapid flag, the protocol recorded for the last dead
                    // path and this remote's connection history, with the remote marked as ready.
                    int dataChannelTimeoutMs = ReconnectBudgetPolicy.LearnedDataChannelTimeoutMs(fastMapping, Volatile.Read(ref Viewer._lastDeadPathProtocol), PeerConnectHistory.Get(Viewer._peer.RemoteProfileKey), hasReadyPeer: true);
                    // Only a transition not yet emitted is updated: its start tick is set once, by
                    // the first attempt to get here, and Attempts never decreases.
                    lock (Viewer._networkTransitionLock)
                    {
                        NetworkTransitionState networkTransition = Viewer._networkTransition;
                        if (networkTransition != null && !networkTransition.Emitted)
                        {
                            if (networkTransition.ReconnectStartTick == 0L)
                            {
                                networkTransition.ReconnectStartTick = Environment.TickCount64;
                            }
                            networkTransition.Attempts = Math.Max(networkTransition.Attempts, attemptIndex + 1);
                        }
                    }
                    Viewer._qualityTelemetry.Event("reconnect_attempt_start", $"attempt={attemptIndex + 1} answer_timeout_s={answerTimeoutSeconds} dc_timeout_ms={dataChannelTimeoutMs} " + $"rapid={(fastMapping ? 1 : 0)} last_path={Volatile.Read(ref Viewer._lastDeadPathProtocol) ?? "-"}");
                    Stopwatch attemptWatch = Stopwatch.StartNew();
                    bool ok = await Viewer._peer.ReconnectAsync(answerTimeoutSeconds, dataChannelTimeoutMs, token);
                    Viewer._qualityTelemetry.Event("reconnect_attempt_end", $"attempt={attemptIndex + 1} success={(ok ? 1 : 0)} elapsed_ms={attemptWatch.ElapsedMilliseconds} " + $"peer_epoch={Viewer._peer.CurrentSessionEpoch} connection={Viewer._peer.ConnectionType}");
                    // Telemetry is reported for every attempt, successful or not, before the
                    // outcome is acted on.
                    MainWindow.ReportConnectAttemptTelemetry(Viewer._peer, attemptIndex + 1, ok, attemptWatch.ElapsedMilliseconds, token.IsCancellationRequested, Viewer._peer.GetIceAttemptDiagnostics(), ok || Viewer._peer.SignalingLicenseDenied, "reconnect");
                    // A license denial ends reconnection for good; the message is written to the
                    // UI only while the token is not cancelled.
                    if (!ok && Viewer._peer.SignalingLicenseDenied)
                    {
                        Viewer._qualityTelemetry.Event("reconnect_stopped", "license_required");
                        if (!token.IsCancellationRequested)
                        {
                            await Viewer.Dispatcher.InvokeAsync(() => Viewer.FpsText.Text = Strings.LicenseInvalidConnect);
                        }
                        return;
                    }
                    if (ok)
                    {
                        MainWindow.RecordTransportPerformance(Viewer._peer.RemoteProfileKey, Viewer._peer, attemptWatch.ElapsedMilliseconds);
                        long transitionId = 0L;
                        lock (Viewer._networkTransitionLock)
                        {
                            NetworkTransitionState networkTransition = Viewer._networkTransition;
                            if (networkTransition != null && !networkTransition.Emitted)
                            {
                                networkTransition.ReconnectEndTick = Environment.TickCount64;
                                networkTransition.Outcome = "reconnected";
                                // transitionId stays 0 unless the transition has already recorded
                                // a first render, and it is passed to
                                // ScheduleRecoveredTransitionSummary either way.
                                if (networkTransition.FirstRenderTick > 0)
                                {
                                    transitionId = networkTransition.Id;
                                }
                            }
                        }
                        Viewer.ScheduleRecoveredTransitionSummary(transitionId);
                        Log("Reconexão OK");
                        // Audio and microphone are restored according to the viewer's flags; each
                        // failure is logged so the remaining reset steps still run.
                        if (Viewer._audioEnabled)
                        {
                            try
                            {
                                Viewer._peer.EnableAudioPlayback();
                                Viewer._peer.AudioPlaybackVolume = UserPrefs.Current.AudioVolume;
                                Log("AudioPlayback re-habilitado apos reconexao");
                            }
                            catch (Exception ex)
                            {
                                Log("Re-enable audio ERR: " + ex.Message);
                            }
                        }
                        if (Viewer._micEnabled)
                        {
                            try
                            {
                                Viewer._peer.EnableAudioCapture(PeerService.AudioSourceMode.MicOnly);
                                Log("AudioCapture (mic) re-habilitado apos reconexao");
                            }
                            catch (Exception ex)
                            {
                                Log("Re-enable mic ERR: " + ex.Message);
                            }
                        }
                        // Fallback, fast-probe, GPU presenter and stall-recovery state is cleared
                        // so the new session does not inherit decisions made for the failed one.
                        Interlocked.Exchange(ref Viewer._sessionVideoFallbackMask, 0);
                        Volatile.Write(ref Viewer._fallbackFastProbeUsed, 0);
                        Volatile.Write(ref Viewer._sessionVideoFallbackReason, "none");
                        Interlocked.Exchange(ref Viewer._sessionFallbackHealthySinceTick, 0L);
                        Volatile.Write(ref Viewer._gpuPresenterDisabled, 0);
                        Interlocked.Exchange(ref Viewer._runtimeStallRecoveryStage, 0);
                        Interlocked.Exchange(ref Viewer._runtimeStallRecoveryStartedTick, 0L);
                        Interlocked.Exchange(ref Viewer._stallReconnectRequested, 0);
                        Viewer._videoOkSent = false;
                        Viewer.RearmDecodeProgress();
                        Viewer._pliBackoff.Reset();
                        lock (Viewer._stallPliLock)
                        {
                            Viewer._stallPliBackoff.Reset();
                        }
                        Viewer.SendSessionStateAsync("reconnect");
                        // Invoke is synchronous, so the stream is reset on the UI thread before
                        // input is reactivated and the disconnect flag is cleared.
                        Viewer.Dispatcher.Invoke(new Action(ResetStreamState));
                        Viewer._inputSender.SetConnectionActive(true);
                        // Set back to 0 only after the stream and input have been restored.
                        Interlocked.Exchange(ref Viewer._disconnectHandled, 0);
                        Interlocked.Increment(ref Viewer._reconnectCount);
                        Viewer._qualityTelemetry.Event("reconnected", $"session={Viewer._peer.TelemetrySessionId} stream_epoch={Volatile.Read(ref Viewer._streamEpoch)} " + $"peer_epoch={Viewer._peer.CurrentSessionEpoch} connection={Viewer._peer.ConnectionType}");
                        try
                        {
                            // A handler exception is logged, and the loop returns either way.
                            Viewer.Reconnected?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Log("Reconnected handler ERR: " + ex.Message);
                        }
                        return;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (ObjectDisposedException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // After logging, the loop goes on to the next attempt index with its longer
                    // delay.
                    Log($"Reconexão tentativa {attemptIndex + 1} ERR: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// ApplyCursor assigns the stored cursor to the viewer's ScreenImage and returns that same
    /// cursor; both fields must be set before it is called.
    /// </summary>
    private sealed class CursorHolder
    {
        public ViewerWindow Viewer;

        public Cursor cursor;

        internal Cursor ApplyCursor()
        {
            return Viewer.ScreenImage.Cursor = cursor;
        }
    }
}
