/*
 * Waits for two stages of a peer connection attempt and records each outcome on the attempt's
 * trace. WaitForChannelOpenAsync loops on short polls. Each pass races the data channel's open
 * signal against a hard deadline, a terminal ICE signal and the poll, and checks for a handshake
 * stall after ICE connected. On a terminal ICE signal it may defer the abort while a TCP punch is
 * running or has succeeded, then allows one bounded grace window. WaitForGatheringCompleteAsync
 * returns when ICE gathering completes, a srflx candidate appears, the timeout passes or the token
 * is cancelled, and it always detaches its handlers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using NortaRel.Core;

namespace NortaRel.Services
{
    internal sealed partial class PeerService
    {
        /// <summary>
        /// The members have explicit numeric values, so each keeps its number if the members are
        /// reordered.
        /// </summary>
        public enum AudioSourceMode
        {
            SystemOnly = 0,
            MicOnly = 1,
            SystemPlusMic = 2,
        }

        private async Task<bool> WaitForChannelOpenAsync(int hardDeadlineMs, CancellationToken ct, ConnectionAttemptTrace trace, TaskCompletionSource<bool> openTcs)
        {
            // The clamp runs before the delay is created, so the deadline_ms written to logs and
            // trace is the delay actually used.
            hardDeadlineMs = ConnectRetryPolicy.ClampDataChannelTimeoutMs(hardDeadlineMs);
            // The deadline is created once, outside the loop, so it measures the whole wait and
            // not one poll; cancelling ct also ends this delay early.
            var hardDeadlineTask = Task.Delay(hardDeadlineMs, ct);
            // The ICE terminal task is captured once, so a TaskCompletionSource assigned to
            // _iceTerminalTcs after this point is not observed by this wait.
            var iceTerminalTcs = _iceTerminalTcs?.Task;
            // With no terminal source, an infinite delay is awaited instead, and it completes only
            // when ct is cancelled.
            var iceTerminalWaitTask = iceTerminalTcs ?? Task.Delay(System.Threading.Timeout.Infinite, ct);
            // Heartbeat snapshots are written every 5000 ms; starting at elapsed 1200 the next is
            // due at 6200, and because the loop wakes at least every 250 ms it lands shortly
            // after.
            var nextHeartbeatMs = trace.ElapsedMilliseconds + 5000;
            RecordConnectionSnapshot(trace, "checking");
            while (true)
            {
                if (trace.ElapsedMilliseconds >= nextHeartbeatMs)
                {
                    RecordConnectionSnapshot(trace, "checking");
                    nextHeartbeatMs = trace.ElapsedMilliseconds + 5000;
                }
                if (ct.IsCancellationRequested)
                {
                    Log("DC open wait cancelado (takeover) - abortando tentativa");
                    trace.Event("datachannel_wait_end", "result=cancelled");
                    return false;
                }

                // The 250 ms poll keeps the heartbeat and the post-ICE stall check running even
                // when no other signal fires.
                var poll = Task.Delay(250, ct);
                var completed = await Task.WhenAny(openTcs.Task, hardDeadlineTask, iceTerminalWaitTask, poll).ConfigureAwait(false);
                // Cancellation completes the delay tasks, so this check stops a cancelled deadline
                // from being reported as a hard timeout.
                if (ct.IsCancellationRequested)
                {
                    Log("DC open wait cancelado durante delay - abortando tentativa");
                    trace.Event("datachannel_wait_end", "result=cancelled_during_wait");
                    return false;
                }
                if (completed == openTcs.Task)
                {
                    // A false result means the channel signalled closed; only a true result
                    // confirms the direct path and stops UDP punching.
                    var opened = await openTcs.Task;
                    if (opened)
                    {
                        // Evidência real do caminho direto.
                        _pc?.GetRtpChannel()?.X_ConfirmDirectPath();
                        CancelUdpPunch();
                    }
                    trace.Event("datachannel_wait_end", $"result={(opened ? "opened" : "closed")} total_ms={trace.ElapsedMilliseconds}");
                    return opened;
                }
                if (completed == iceTerminalWaitTask)
                {
                    string terminalState = iceTerminalTcs != null
                        ? await iceTerminalTcs.ConfigureAwait(false)
                        : "estado terminal";
                    // The punch task field is read once with Volatile.Read, so the null check, the
                    // activity check and the later await all use the same task.
                    var punchTask = Volatile.Read(ref _tcpPunchTask);
                    bool punchActive = punchTask != null && !punchTask.IsCompleted;
                    long punchSuccesses = TcpPunchSuccesses;
                    // The decision to defer depends on the terminal state text, whether a punch is
                    // still running and how many punches have succeeded.
                    if (TransportTerminalRescuePolicy.ShouldDeferTerminal(
                            terminalState,
                            punchActive,
                            punchSuccesses))
                    {
                        Log($"DC terminal adiado: {terminalState}; tcp_punch_active={(punchActive ? 1 : 0)} " +
                            $"tcp_punch_successes={punchSuccesses}");
                        trace.Event(
                            "transport_terminal_deferred",
                            $"terminal={terminalState.Replace(' ', '_')} punch_active={(punchActive ? 1 : 0)} " +
                            $"punch_successes={punchSuccesses}");
                        // If the terminal is deferred but no punch is running, this block is
                        // skipped and the code goes straight to the grace window.
                        if (punchActive && punchTask != null)
                        {
                            // The hard deadline still bounds this race, and because that delay is
                            // tied to ct, cancellation also ends it.
                            var rescueCompleted = await Task.WhenAny(
                                    openTcs.Task,
                                    punchTask,
                                    hardDeadlineTask)
                                .ConfigureAwait(false);
                            if (ct.IsCancellationRequested)
                            {
                                trace.Event("datachannel_wait_end", "result=cancelled_during_tcp_rescue");
                                return false;
                            }
                            if (rescueCompleted == openTcs.Task)
                            {
                                var opened = await openTcs.Task.ConfigureAwait(false);
                                trace.Event(
                                    "datachannel_wait_end",
                                    $"result={(opened ? "opened_tcp_rescue" : "closed_tcp_rescue")} total_ms={trace.ElapsedMilliseconds}");
                                return opened;
                            }
                            if (rescueCompleted == hardDeadlineTask)
                            {
                                Log($"DC open timeout ({hardDeadlineMs}ms) durante resgate TCP");
                                trace.Event("datachannel_wait_end", $"result=hard_timeout_tcp_rescue deadline_ms={hardDeadlineMs} total_ms={trace.ElapsedMilliseconds}");
                                return false;
                            }

                            // The success count is read again after the punch task finished; zero
                            // or less means the terminal state stands and the attempt fails.
                            punchSuccesses = TcpPunchSuccesses;
                            if (punchSuccesses <= 0)
                            {
                                Log($"DC terminal confirmado apos TCP punch falhar: {terminalState}; " +
                                    $"punch_reason={LastTcpPunchReason}");
                                trace.Event(
                                    "datachannel_wait_end",
                                    $"result=terminal_after_punch_failed terminal={terminalState.Replace(' ', '_')} " +
                                    $"punch_reason={LastTcpPunchReason.Replace(' ', '_')} total_ms={trace.ElapsedMilliseconds}");
                                return false;
                            }
                        }

                        // SCTP may need a short window after the RTP transport
                        // reports failure. Give it one bounded grace period.
                        var postPunchGraceTask = Task.Delay(6000, ct);
                        var postPunchCompleted = await Task.WhenAny(
                                openTcs.Task,
                                hardDeadlineTask,
                                postPunchGraceTask)
                            .ConfigureAwait(false);
                        if (ct.IsCancellationRequested)
                        {
                            trace.Event("datachannel_wait_end", "result=cancelled_after_tcp_rescue");
                            return false;
                        }
                        if (postPunchCompleted == openTcs.Task)
                        {
                            var opened = await openTcs.Task.ConfigureAwait(false);
                            trace.Event(
                                "datachannel_wait_end",
                                $"result={(opened ? "opened_after_tcp_rescue" : "closed_after_tcp_rescue")} total_ms={trace.ElapsedMilliseconds}");
                            return opened;
                        }

                        // Cancellation was handled above, so here only the hard deadline or the
                        // grace delay can have won.
                        var timeoutReason = postPunchCompleted == hardDeadlineTask
                            ? "hard_timeout_after_tcp_rescue"
                            : "post_punch_grace_timeout";
                        Log($"DC open nao abriu apos TCP punch ({timeoutReason}, terminal inicial={terminalState})");
                        trace.Event(
                            "datachannel_wait_end",
                            $"result={timeoutReason} terminal={terminalState.Replace(' ', '_')} total_ms={trace.ElapsedMilliseconds}");
                        return false;
                    }

                    // When the policy does not defer, a terminal ICE state ends the attempt at
                    // once.
                    Log($"DC open abortado imediatamente: {terminalState}");
                    trace.Event("datachannel_wait_end", $"result=terminal terminal={terminalState.Replace(' ', '_')} total_ms={trace.ElapsedMilliseconds}");
                    return false;
                }
                // Stall em pós-ICE: ICE chegou a conectar mas o handshake SCTP/DTLS
                // não completa.
                var iceConnectedTick = Volatile.Read(ref _iceConnectedTickMs);
                long sinceIceMs = iceConnectedTick > 0 ? Environment.TickCount64 - iceConnectedTick : -1;
                // The open state is read from the channel itself, not from openTcs, and is passed
                // to the stall policy.
                bool openFlag = _channel?.readyState == RTCDataChannelState.open;
                if (PostIceHandshakePolicy.ShouldAbort(sinceIceMs, openFlag))
                {
                    Log($"DC open abortado: ICE nominado ha {sinceIceMs}ms e o canal nao abriu " +
                        "(limite 6000ms) - rediscando");
                    trace.Event("datachannel_wait_end", $"result=post_ice_handshake_stalled since_ice_ms={sinceIceMs} total_ms={trace.ElapsedMilliseconds}");
                    return false;
                }
                // If the poll or ICE-terminal wait wins without matching anything above, the loop
                // goes round again.
                if (completed == hardDeadlineTask)
                {
                    Log($"DC open timeout ({hardDeadlineMs}ms hard deadline)");
                    trace.Event("datachannel_wait_end", $"result=hard_timeout deadline_ms={hardDeadlineMs} total_ms={trace.ElapsedMilliseconds}");
                    return false;
                }
            }
        }

        /// <summary>
        /// The method never throws on timeout or cancellation; it records the result and returns so
        /// the caller can continue.
        /// </summary>
        private async Task WaitForGatheringCompleteAsync(RTCPeerConnection pc, int timeoutMs, CancellationToken ct, ConnectionAttemptTrace trace)
        {
            trace.Event("ice_gathering_wait_start", $"timeout_ms={timeoutMs}");
            // This check avoids subscribing at all when gathering has already finished.
            if (pc.iceGatheringState == RTCIceGatheringState.complete)
            {
                trace.Event("ice_gathering_wait_end", "result=already_complete");
                return;
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the ICE event handler that calls TrySetResult. Several srflx candidates or state
            // events may arrive; TrySetResult lets only the first one complete the wait.
            var signals = new IceGatheringSignals
            {
                ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            };
            var ready = signals.ready;
            // Re-check + subscribe sequence to close the subscribe/complete gap:
            // the state may have ticked to `complete` between the first check
            // and the `+=`, in which case `onicegatheringstatechange` would
            // never fire again and we would block until the timeout.
            pc.onicecandidate += signals.OnIceCandidate;
            pc.onicegatheringstatechange += signals.OnGatheringStateChanged;
            try
            {
                if (pc.iceGatheringState == RTCIceGatheringState.complete)
                {
                    trace.Event("ice_gathering_wait_end", "result=complete_after_subscribe");
                    return;
                }
                // A srflx candidate already in the ICE channel's candidate list
                // means there is nothing left to wait for.
                var rtpIce = pc.GetRtpChannel();
                // Only the candidates already held by the RTP channel are checked; a null channel
                // falls through to the timed wait.
                if (rtpIce != null && rtpIce.Candidates.Any(c => c.type == RTCIceCandidateType.srflx))
                {
                    trace.Event("ice_gathering_wait_end", "result=srflx_already_available");
                    return;
                }

                // If ct is cancelled, the delay completes and WhenAny returns, so the cancellation
                // is detected just below rather than thrown.
                var completed = await Task.WhenAny(ready.Task, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    trace.Event("ice_gathering_wait_end", "result=cancelled");
                    return;
                }
                // A timeout only writes a log line and a trace event, and the method then returns
                // normally.
                if (completed != ready.Task)
                {
                    Log($"ICE gathering: sem srflx em {timeoutMs}ms - SDP parcial, trickle cobre o resto");
                    trace.Event("ice_gathering_wait_end", $"result=timeout timeout_ms={timeoutMs}");
                }
                else
                {
                    // The label prefers srflx, then complete, then a plain signal, according to
                    // which flags the handlers set before completing ready.
                    trace.Event("ice_gathering_wait_end", $"result={(signals.srflxSeen ? "srflx" : signals.gatheringComplete ? "complete" : "signaled")} elapsed_ms={trace.ElapsedMilliseconds}");
                }
            }
            finally
            {
                // Because of the finally block, every return after subscribing, including the
                // early ones, detaches both handlers from pc.
                pc.onicecandidate -= signals.OnIceCandidate;
                pc.onicegatheringstatechange -= signals.OnGatheringStateChanged;
            }
        }
    }
}
