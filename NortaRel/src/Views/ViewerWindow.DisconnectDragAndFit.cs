/*
 * Handles the viewer side of a lost peer connection, host messages for route migration,
 * window-drag hints and cursor shape, plus toolbar layout and automatic window sizing. On
 * disconnect it runs once per armed flag: it records the network transition, decides from the dead
 * ICE path and disconnect reason whether the next connection should prefer TCP, and emits
 * telemetry without scheduling an automatic retry. Drag hints are stored under
 * `_windowDragHintLock` with their arrival tick. `BeginWindowDragPreview` uses a hint only while
 * it is fresh, and `UpdateWindowDragPreview` maps the computed remote rectangle onto the displayed
 * image through `TryMapRemoteRectToViewer`. Window fitting is coalesced by `_windowFitQueued` and
 * runs on the dispatcher after layout, reading the stream size and the toolbar arrangement set by
 * `ApplyToolbarResponsiveLayout`.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NortaRel.Core;
using NortaRel.Media;
using NortaRel.Network;
using NortaRel.Services;

namespace NortaRel.Views
{
    public partial class ViewerWindow : Window
    {
        private void OnPeerDisconnected()
        {
            // The exchange sets the flag to 1 and returns its old value, so only a call that finds
            // it at 0 runs the handling; any concurrent or repeated call logs and returns.
            if (Interlocked.Exchange(ref _disconnectHandled, 1) != 0)
            {
                Log("OnPeerDisconnected ignored (already handling)");
                return;
            }
            // Clearing `_hasScreenConfiguration` makes `TryMapRemoteRectToViewer` and
            // `FitWindowToRemoteAspect` return early, and turns off the portrait check in the
            // toolbar layout.
            _inputSender.SetConnectionActive(false);
            _hasScreenConfiguration = false;

            string? deadPath;
            bool orphanDisconnect;
            long disconnectTick = Environment.TickCount64;
            NetworkTransitionState? currentTransition;
            // If no transition is pending, or the pending one was already emitted, a new one is
            // opened with the outcome "disconnect_without_os_event". Otherwise the pending
            // transition gets this disconnect tick, but only if it has none yet, so the first
            // disconnect time is kept.
            lock (_networkTransitionLock)
            {
                currentTransition = _networkTransition;
                if (currentTransition == null || currentTransition.Emitted)
                {
                    _networkTransition = new NetworkTransitionState
                    {
                        Id = Interlocked.Increment(ref _networkTransitionSequence),
                        DetectedTick = disconnectTick,
                        OldConnection = _peer.ConnectionType,
                        FramesBefore = Interlocked.Read(ref _renderedFramesTotal),
                        Outcome = "disconnect_without_os_event",
                        DisconnectTick = disconnectTick
                    };
                }
                else if (currentTransition.DisconnectTick == 0)
                {
                    currentTransition.DisconnectTick = disconnectTick;
                }
            }

            TelemetryService.RequestUrgentUpload();
            // The protocol of the active ICE path is preferred, falling back to the peer's active
            // ICE protocol; it may still be null and is then reported as "unknown".
            deadPath = _peer.GetActiveIcePath()?.Protocol ?? _peer.GetActiveIceProtocol();
            _lastDeadPathProtocol = deadPath;
            orphanDisconnect = string.Equals(
                _peer.LastDisconnectReason,
                "signaling_session_orphan",
                StringComparison.Ordinal);
            long nowTick = Environment.TickCount64;
            long firstFrameTick = Volatile.Read(ref _transportFirstFrameTick);
            // Lifetime is -1 when no first frame tick was recorded. Otherwise it is the
            // non-negative elapsed time, e.g. first frame at tick 10000 and now 12500 gives 2500
            // ms.
            long mediaLifetimeMs = firstFrameTick > 0 ? Math.Max(0, nowTick - firstFrameTick) : -1;
            long receivedMediaFrames = Interlocked.Read(ref _streamReceivedFrames);
            // An early UDP drop is registered only for a non-orphan disconnect the user did not
            // cause, and the CompareExchange lets only the first qualifying disconnect record it
            // while the flag stays 1.
            if (!orphanDisconnect
                && Volatile.Read(ref _viewerClosingByUser) == 0
                && TransportEscalationPolicy.IsEarlyUdpMediaDeath(deadPath, mediaLifetimeMs, receivedMediaFrames)
                && Interlocked.CompareExchange(ref _earlyUdpDropRecordedForTransport, 1, 0) == 0)
            {
                MainWindow.RegisterEarlyUdpDrop(
                    _peer.RemoteProfileKey,
                    mediaLifetimeMs,
                    _peer.TransportHistoryContext);
                _qualityTelemetry.Event(
                    "transport_learning",
                    $"early_udp_drop=1 media_alive_ms={mediaLifetimeMs} " +
                    $"received_frames={receivedMediaFrames}");
            }

            bool serverVideoDead = TransportEscalationPolicy.IsVideoDeadTeardown(_peer.LastDisconnectReason);
            // Stable media time is reported only if at least one frame was rendered, and a -1
            // lifetime becomes 0. The early-drop input here also counts a server-side video-dead
            // teardown, unlike the one-shot registration above.
            MainWindow.RecordTransportMediaOutcome(
                _peer,
                startupLatencyMs: 0,
                stableMediaMs: Volatile.Read(ref _streamRenderedFrames) > 0 ? Math.Max(0, mediaLifetimeMs) : 0,
                earlyUdpDrop: !orphanDisconnect && (serverVideoDead ||
                    TransportEscalationPolicy.IsEarlyUdpMediaDeath(
                        deadPath,
                        mediaLifetimeMs,
                        receivedMediaFrames)));
            bool wasOnTcp = TcpPathAdaptationPolicy.IsTcpProtocol(deadPath);
            bool startupRetryAlreadyUsed = Volatile.Read(
                ref _tcpStartupNoRtpRetryConsumed) != 0;
            // The one-shot startup retry on preferred TCP is considered only for a video-dead
            // teardown, and the policy receives whether it was already used.
            bool startupRetryTcp = serverVideoDead &&
                TransportEscalationPolicy.ShouldRetryPreferredTcpAfterStartupNoRtp(
                    _peer.LastDisconnectReason,
                    deadPath,
                    _peer.PreferTcpTransport,
                    startupRetryAlreadyUsed);

            // When the startup TCP retry is taken, the teardown is not registered against the
            // remote profile.
            if (!startupRetryTcp)
            {
                MainWindow.RegisterVideoDeadTeardown(
                    _peer.RemoteProfileKey,
                    _peer.LastDisconnectReason,
                    deadPath,
                    _peer.TransportHistoryContext);
            }
            if (serverVideoDead)
            {
                // The retry flag is set when the retry is taken and cleared when the dead path was
                // not TCP. It is left as is when a TCP path died without a retry.
                if (startupRetryTcp)
                    Interlocked.Exchange(ref _tcpStartupNoRtpRetryConsumed, 1);
                else if (!wasOnTcp)
                    Interlocked.Exchange(ref _tcpStartupNoRtpRetryConsumed, 0);

                // Resulting preference: retry taken gives TCP first; no retry after a non-TCP path
                // gives TCP first; no retry after a TCP path gives false.
                _peer.PreferTcpTransport = startupRetryTcp || !wasOnTcp;

                _qualityTelemetry.Event("transport_escalation",
                    $"viewer_reconnect_tcp_first={(_peer.PreferTcpTransport ? 1 : 0)} " +
                    $"previous={deadPath ?? "unknown"} " +
                    $"startup_no_rtp_retry={(startupRetryTcp ? 1 : 0)} " +
                    $"preserve_prior_route={(startupRetryTcp ? 1 : 0)} " +
                    $"retry_consumed={Volatile.Read(ref _tcpStartupNoRtpRetryConsumed)}");
            }

            Log($"OnPeerDisconnected — tentando reconectar");
            _qualityTelemetry.Event(
                "disconnect_detected",
                $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")} received_total={Volatile.Read(ref _dataPktCount)}");
            ReportVideoPipelineTelemetry(
                "watchdog_action",
                "disconnect_detected",
                0,
                0,
                0,
                "peer_disconnect",
                Volatile.Read(ref _lastRenderedRtpTimestamp));
            AnomalyTelemetryRecorder.Trigger(
                "disconnect_detected",
                $"rtt_ms={_peer.RttMs:F1} received_total={Volatile.Read(ref _dataPktCount)}",
                _peer.TelemetrySessionId);
            // Invoke blocks until the status is shown; a cancelled or unavailable dispatcher is
            // ignored so the disconnect handling still finishes.
            try
            {
                Dispatcher.Invoke(() => ShowStatus("Conexão instável — tentando reconectar…"));
            }
            catch (TaskCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            // The token is read before the task starts; if it is already cancelled the delegate
            // does not run. The task only logs that reconnection is left to the user.
            var reconnectToken = _reconnectLifetimeCts.Token;
            _ = Task.Run(async () =>
            {
                if (Volatile.Read(ref _viewerClosingByUser) == 0)
                {
                    Log("Conexão concluída pelo host ou problema de transporte; aguardando seleção manual.");
                    _qualityTelemetry.Event("session_end_no_retry", "policy=single_client_manual_reconnect");
                }
            }, reconnectToken);
        }

        /// <summary>
        /// A missing or null "reason" falls back to "network_change".
        /// </summary>
        private void OnRouteMigrationRequest(JsonElement root)
        {
            string reason = root.TryGetProperty("reason", out var reasonElement)
                ? reasonElement.GetString() ?? "network_change"
                : "network_change";
            // Migration runs off the calling thread and stops with the reconnect lifetime token.
            // After a successful migration a keyframe is requested so decoding resumes from a full
            // frame on the new route.
            _ = Task.Run(async () =>
            {
                try
                {
                    bool success = await _peer.HandleNetworkRouteMigrationRequestAsync(
                        reason,
                        _reconnectLifetimeCts.Token).ConfigureAwait(false);
                    _qualityTelemetry.Event(
                        "route_migration_request_handled",
                        $"side=viewer success={(success ? 1 : 0)}");
                    if (success)
                        _peer.RequestKeyframe();
                }
                catch (OperationCanceledException)
                {
                }
                catch (InvalidOperationException error)
                {
                    Log("Route migration request state ERR: " + error.Message);
                }
            });
        }

        /// <summary>
        /// An unknown mode clears the stored hint, so a stale hint cannot start a later preview.
        /// </summary>
        private void OnWindowDragHint(JsonElement root)
        {
            try
            {
                string modeText = root.TryGetProperty("mode", out var modeElement)
                    ? modeElement.GetString() ?? "none"
                    : "none";
                if (!RemoteWindowDragProtocol.TryParse(modeText, out var mode))
                {
                    lock (_windowDragHintLock)
                        _windowDragHint = null;
                    return;
                }

                // The host sends x/y/w/h, where w and h carry the right and bottom edges.
                int left = root.GetProperty("x").GetInt32();
                int top = root.GetProperty("y").GetInt32();
                int right = root.GetProperty("w").GetInt32();
                int bottom = root.GetProperty("h").GetInt32();
                // Each edge is bounded to ±100000 before the rectangle is built.
                left = Math.Clamp(left, -100000, 100000);
                top = Math.Clamp(top, -100000, 100000);
                right = Math.Clamp(right, -100000, 100000);
                bottom = Math.Clamp(bottom, -100000, 100000);
                var rect = new RemoteWindowRect(left, top, right, bottom);
                // Rectangles smaller than 40×30 or larger than 100000 on a side also clear the
                // stored hint instead of keeping an older one.
                if (rect.Width < 40 || rect.Height < 30 ||
                    rect.Width > 100000 || rect.Height > 100000)
                {
                    lock (_windowDragHintLock)
                        _windowDragHint = null;
                    return;
                }

                // The receive tick is what `BeginWindowDragPreview` checks against its 350 ms
                // freshness limit.
                lock (_windowDragHintLock)
                    _windowDragHint = new WindowDragHintState(mode, rect, Environment.TickCount64);
                // If the button is already held when the hint arrives, the preview starts from the
                // recorded press point and catches up to the last pointer position. The condition
                // is checked again on the UI thread because the button or drag state can change
                // before the posted action runs.
                if (_leftButtonDown && _activeWindowDrag == null)
                {
                    try
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_leftButtonDown && _activeWindowDrag == null)
                            {
                                BeginWindowDragPreview(_leftDragStartX, _leftDragStartY);
                                UpdateWindowDragPreview(_lastPointerX, _lastPointerY);
                            }
                        }));
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            catch (KeyNotFoundException error)
            {
                // `GetProperty` throws `KeyNotFoundException` when x, y, w or h is absent;
                // `GetInt32` and `GetString` throw `InvalidOperationException` for values of the
                // wrong JSON kind.
                Log("Window drag hint missing prop: " + error.Message);
            }
            catch (InvalidOperationException error)
            {
                Log("Window drag hint value ERR: " + error.Message);
            }
            catch (JsonException error)
            {
                Log("Window drag hint JSON ERR: " + error.Message);
            }
        }

        /// <summary>
        /// No preview starts without a hint, with a hint older than 350 ms, or with a rectangle
        /// under 40×30. The start point and the original rectangle are kept for later deltas.
        /// </summary>
        private void BeginWindowDragPreview(int startX, int startY)
        {
            WindowDragHintState? hint;
            lock (_windowDragHintLock)
                hint = _windowDragHint;
            if (hint == null || Environment.TickCount64 - hint.ReceivedTick > 350)
                return;
            if (hint.Rect.Width < 40 || hint.Rect.Height < 30)
                return;
            _activeWindowDrag = new ActiveWindowDragState(hint.Mode, hint.Rect, startX, startY, Environment.TickCount64);
        }

        /// <summary>
        /// The preview is recomputed from the total movement since the press, not from the last
        /// step, so the original rectangle is never modified.
        /// </summary>
        private void UpdateWindowDragPreview(int currentX, int currentY)
        {
            var drag = _activeWindowDrag;
            if (!_leftButtonDown || drag == null)
                return;
            int deltaX = currentX - drag.StartX;
            int deltaY = currentY - drag.StartY;
            // Movement under 3 pixels on both axes leaves the preview unchanged.
            if (Math.Abs(deltaX) < 3 && Math.Abs(deltaY) < 3)
                return;
            var preview = RemoteWindowDragProtocol.ComputePreview(
                drag.Mode,
                drag.OriginalRect,
                deltaX,
                deltaY,
                80,
                60);
            // If the rectangle cannot be mapped, for example when no screen configuration is known
            // or it lies fully off the remote screen, the overlay is hidden.
            if (!TryMapRemoteRectToViewer(preview, out var viewerRect))
            {
                WindowDragPreviewCanvas.Visibility = Visibility.Collapsed;
                return;
            }
            Canvas.SetLeft(WindowDragPreviewBorder, viewerRect.Left);
            Canvas.SetTop(WindowDragPreviewBorder, viewerRect.Top);
            WindowDragPreviewBorder.Width = Math.Max(1, viewerRect.Width);
            WindowDragPreviewBorder.Height = Math.Max(1, viewerRect.Height);
            WindowDragPreviewCanvas.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The remote rectangle is clamped to the remote screen, scaled into the stream's content
        /// area, then scaled uniformly into `ScreenImage` and centred. Example: remote and stream
        /// 1920×1080 with full content, display 960×600: scale = min(0.5, 0.5556) = 0.5, offsetY =
        /// (600 − 540) / 2 = 30, so remote (100, 200) maps to (50, 130).
        /// </summary>
        private bool TryMapRemoteRectToViewer(RemoteWindowRect remoteRect, out Rect viewerRect)
        {
            viewerRect = Rect.Empty;
            double displayWidth = ScreenImage.ActualWidth;
            double displayHeight = ScreenImage.ActualHeight;
            if (!_hasScreenConfiguration ||
                displayWidth <= 0 || displayHeight <= 0 ||
                _remoteW <= 0 || _remoteH <= 0 ||
                _streamW <= 0 || _streamH <= 0)
            {
                return false;
            }
            int left = Math.Clamp(remoteRect.Left, 0, _remoteW);
            int top = Math.Clamp(remoteRect.Top, 0, _remoteH);
            int right = Math.Clamp(remoteRect.Right, 0, _remoteW);
            int bottom = Math.Clamp(remoteRect.Bottom, 0, _remoteH);
            // A rectangle that collapses to zero width or height after clamping cannot be shown.
            if (right <= left || bottom <= top)
                return false;

            double streamLeft = _streamContentX + (double)left / _remoteW * _streamContentW;
            double streamTop = _streamContentY + (double)top / _remoteH * _streamContentH;
            double streamRight = _streamContentX + (double)right / _remoteW * _streamContentW;
            double streamBottom = _streamContentY + (double)bottom / _remoteH * _streamContentH;

            // The smaller ratio keeps the whole stream visible, and the offsets centre the
            // letterboxed image.
            double displayScale = Math.Min(displayWidth / _streamW, displayHeight / _streamH);
            if (!double.IsFinite(displayScale) || displayScale <= 0)
                return false;
            double offsetX = (displayWidth - _streamW * displayScale) / 2.0;
            double offsetY = (displayHeight - _streamH * displayScale) / 2.0;
            viewerRect = new Rect(
                offsetX + streamLeft * displayScale,
                offsetY + streamTop * displayScale,
                Math.Max(1, (streamRight - streamLeft) * displayScale),
                Math.Max(1, (streamBottom - streamTop) * displayScale));
            return true;
        }

        /// <summary>
        /// The drag state is cleared before the overlay is hidden, so telemetry is sent only when a
        /// drag was actually active, whatever the reason.
        /// </summary>
        private void EndWindowDragPreview(string reason)
        {
            var drag = _activeWindowDrag;
            _activeWindowDrag = null;
            try
            {
                WindowDragPreviewCanvas.Visibility = Visibility.Collapsed;
            }
            catch (InvalidOperationException)
            {
            }
            if (drag != null)
            {
                _qualityTelemetry.Event(
                    "window_drag_preview_end",
                    $"mode={RemoteWindowDragProtocol.ToWireValue(drag.Mode)} " +
                    $"reason={reason} elapsed_ms={Math.Max(0, Environment.TickCount64 - drag.StartedTick)}");
            }
        }

        private void OnRemoteCursorShape(JsonElement root)
        {
            try
            {
                var shapeText = root.TryGetProperty("shape", out var shapeElement)
                    ? shapeElement.GetString()
                    : null;
                if (!RemoteCursorShapeProtocol.TryParse(shapeText, out var shape))
                    shape = RemoteCursorShapeKind.Arrow;
                int shapeForInterlocked = (int)shape;
                // Exchange both stores the new shape and detects repeats. A repeated shape returns
                // with no telemetry and no UI change. An unparsable or missing shape becomes
                // Arrow.
                int previousShape = Interlocked.Exchange(ref _lastRemoteCursorShape, shapeForInterlocked);
                if (previousShape == shapeForInterlocked)
                    return;

                // Hidden maps to no cursor, and any shape not listed falls back to the arrow.
                Cursor cursor = shape switch
                {
                    RemoteCursorShapeKind.IBeam => Cursors.IBeam,
                    RemoteCursorShapeKind.Wait => Cursors.Wait,
                    RemoteCursorShapeKind.Cross => Cursors.Cross,
                    RemoteCursorShapeKind.UpArrow => Cursors.UpArrow,
                    RemoteCursorShapeKind.SizeNWSE => Cursors.SizeNWSE,
                    RemoteCursorShapeKind.SizeNESW => Cursors.SizeNESW,
                    RemoteCursorShapeKind.SizeWE => Cursors.SizeWE,
                    RemoteCursorShapeKind.SizeNS => Cursors.SizeNS,
                    RemoteCursorShapeKind.SizeAll => Cursors.SizeAll,
                    RemoteCursorShapeKind.No => Cursors.No,
                    RemoteCursorShapeKind.Hand => Cursors.Hand,
                    RemoteCursorShapeKind.AppStarting => Cursors.AppStarting,
                    RemoteCursorShapeKind.Help => Cursors.Help,
                    RemoteCursorShapeKind.Hidden => Cursors.None,
                    _ => Cursors.Arrow
                };
                _qualityTelemetry.Event(
                    "cursor_shape_applied",
                    $"shape={RemoteCursorShapeProtocol.ToWireValue(shape)}");
                // The cursor is set directly on the UI thread and posted otherwise; the shape is
                // already stored, so the repeat check above does not wait for the UI update.
                if (Dispatcher.CheckAccess())
                    ScreenImage.Cursor = cursor;
                else
                    Dispatcher.BeginInvoke(() => ScreenImage.Cursor = cursor);
            }
            catch (InvalidOperationException error)
            {
                Log("Cursor shape UI ERR: " + error.Message);
            }
            catch (JsonException error)
            {
                Log("Cursor shape JSON ERR: " + error.Message);
            }
        }

        /// <summary>
        /// Returns before loading or with an unusable width. Every call sets every property, so the
        /// layout can switch between stacked and single-row modes.
        /// </summary>
        private void ApplyToolbarResponsiveLayout()
        {
            if (!IsLoaded)
                return;
            double width = ActualWidth;
            if (!double.IsFinite(width) || width <= 0)
                return;

            // A portrait remote screen gets the title and the toolbar
            // stacked in compact rows.
            bool portraitRemote = _hasScreenConfiguration &&
                _remoteH > _remoteW;
            // Narrow applies only to a landscape or unknown remote screen below 1180 wide; very
            // narrow applies only to a portrait one below 560. So a stacked layout always uses the
            // wider fonts and padding.
            bool narrow = !portraitRemote && width < 1180;
            bool veryNarrow = portraitRemote && width < 560;
            bool stacked = portraitRemote;

            ConnectionTitlePanel.Visibility = Visibility.Visible;
            ConnectionTitlePanel.HorizontalAlignment = stacked
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;
            ConnectionTitlePanel.Margin = stacked
                ? new Thickness(10, 7, 10, 2)
                : narrow ? new Thickness(8, 0, 6, 0) : new Thickness(12, 0, 10, 0);
            TitleText.FontSize = narrow ? 10.5 : 11;
            TitleText.MaxWidth = stacked
                ? Math.Max(180, width - 44)
                : (narrow ? 125 : 170);

            Grid.SetRow(ConnectionTitlePanel, 0);
            Grid.SetColumn(ConnectionTitlePanel, 0);
            // When stacked, the title spans both columns on row 0, and the toolbar moves to row 1
            // across both columns.
            Grid.SetColumnSpan(ConnectionTitlePanel, stacked ? 2 : 1);

            Grid.SetRow(ToolbarButtons, stacked ? 1 : 0);
            Grid.SetColumn(ToolbarButtons, stacked ? 0 : 1);
            Grid.SetColumnSpan(ToolbarButtons, stacked ? 2 : 1);
            ToolbarButtons.HorizontalAlignment = stacked
                ? HorizontalAlignment.Stretch
                : HorizontalAlignment.Right;
            // A star-sized first column lets the primary group take the available width when
            // stacked; side by side it sizes to its content.
            ToolbarButtons.ColumnDefinitions[0].Width = stacked
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;
            ToolbarButtons.Margin = stacked
                ? new Thickness(8, 2, 8, 7)
                : narrow ? new Thickness(0, 6, 7, 6) : new Thickness(0, 8, 10, 8);
            Grid.SetRow(PrimaryToolbarGroup, 0);
            Grid.SetColumn(PrimaryToolbarGroup, 0);
            // When stacked, the media group drops below the primary group inside the toolbar grid.
            Grid.SetRow(MediaToolbarGroup, stacked ? 1 : 0);
            Grid.SetColumn(MediaToolbarGroup, stacked ? 0 : 1);
            PrimaryToolbarGroup.HorizontalAlignment = HorizontalAlignment.Center;
            MediaToolbarGroup.HorizontalAlignment = HorizontalAlignment.Center;
            MediaToolbarGroup.Margin = stacked
                ? new Thickness(0, 5, 0, 0)
                : new Thickness(0);

            ChatLabel.Visibility = Visibility.Visible;
            FilesLabel.Visibility = Visibility.Visible;
            FullscreenLabel.Visibility = Visibility.Visible;
            double buttonFont = narrow ? 10.5 : 11;
            ChatBtn.FontSize = buttonFont;
            CtrlAltDelBtn.FontSize = buttonFont;
            FilesBtn.FontSize = buttonFont;
            FullscreenBtn.FontSize = buttonFont;
            AudioBtn.FontSize = buttonFont;
            MicBtn.FontSize = buttonFont;
            CtrlAltDelLabel.FontSize = buttonFont;
            Thickness buttonPadding = narrow
                ? new Thickness(7, 6, 7, 6)
                : new Thickness(9, 7, 9, 7);
            ChatBtn.Padding = buttonPadding;
            CtrlAltDelBtn.Padding = narrow ? new Thickness(7, 6, 7, 6) : buttonPadding;
            FilesBtn.Padding = buttonPadding;
            FullscreenBtn.Padding = buttonPadding;
            AudioBtn.Padding = buttonPadding;
            MicBtn.Padding = buttonPadding;

            Thickness buttonMargin = stacked
                ? new Thickness(0, 0, 6, 6)
                : new Thickness(0, 0, 6, 0);
            MonitorBtn.Margin = buttonMargin;
            ChatBtn.Margin = buttonMargin;
            CtrlAltDelBtn.Margin = buttonMargin;
            FilesBtn.Margin = buttonMargin;
            FullscreenBtn.Margin = buttonMargin;
            MonitorBtn.MinWidth = narrow ? 58 : 82;
            AudioBtn.MinWidth = narrow ? 68 : 82;
            MicBtn.MinWidth = narrow ? 68 : 82;
            // The separator only divides the two groups when they share a row.
            ToolbarSeparator.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
            ToolbarSeparator.Margin = narrow ? new Thickness(2, 0, 5, 0) : new Thickness(5, 0, 9, 0);
            // Slider width is 50 when very narrow, 56 when narrow, otherwise 66.
            VolumeSlider.Width = veryNarrow ? 50 : (narrow ? 56 : 66);
            VolumeSlider.Margin = stacked
                ? new Thickness(4, 0, 8, 0)
                : (narrow ? new Thickness(2, 0, 5, 0) : new Thickness(2, 0, 9, 0));
        }

        /// <summary>
        /// Only one fit is queued at a time. It runs at Loaded priority, below layout and render,
        /// so the actual sizes it reads are up to date.
        /// </summary>
        private void QueueWindowFitToRemoteAspect()
        {
            if (Interlocked.Exchange(ref _windowFitQueued, 1) != 0)
                return;
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // The flag is cleared before fitting, so a request made during the fit queues
                    // another pass.
                    Interlocked.Exchange(ref _windowFitQueued, 0);
                    FitWindowToRemoteAspect();
                }));
            }
            catch (TaskCanceledException)
            {
                // If posting fails, the flag is reset so later requests are not blocked forever.
                Interlocked.Exchange(ref _windowFitQueued, 0);
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref _windowFitQueued, 0);
            }
        }

        /// <summary>
        /// Fitting applies only to a normal, loaded window with a known stream size; maximized or
        /// minimized windows are left alone.
        /// </summary>
        private void FitWindowToRemoteAspect()
        {
            try
            {
                if (!IsLoaded || !_hasScreenConfiguration ||
                    WindowState != WindowState.Normal ||
                    _streamW <= 0 || _streamH <= 0)
                    return;
                double videoWidth = VideoHost.ActualWidth;
                double videoHeight = VideoHost.ActualHeight;
                double windowWidth = ActualWidth;
                double windowHeight = ActualHeight;
                if (!double.IsFinite(videoWidth) || !double.IsFinite(videoHeight) ||
                    !double.IsFinite(windowWidth) || !double.IsFinite(windowHeight) ||
                    videoWidth <= 1 || videoHeight <= 1 ||
                    windowWidth <= 1 || windowHeight <= 1)
                    return;

                // The border is everything around the video host, including the title bar and the
                // toolbar, so sizes can be converted between video and window.
                double borderWidth = Math.Max(0, windowWidth - videoWidth);
                double borderHeight = Math.Max(0, windowHeight - videoHeight);
                double aspect = (double)_streamW / _streamH;
                Rect work = SystemParameters.WorkArea;
                // The window is kept 16 units inside the work area and never planned below
                // 320×240.
                double maxWidth = Math.Max(320, work.Width - 16);
                double maxHeight = Math.Max(240, work.Height - 16);
                // With the toolbar on its own row, the width must fit the wider of title and
                // toolbar; side by side it must fit both together. The result is capped at
                // `maxWidth`.
                double minWidth = Grid.GetRow(ToolbarButtons) > 0
                    ? Math.Max(320,
                        Math.Max(ConnectionTitlePanel.DesiredSize.Width,
                                 ToolbarButtons.DesiredSize.Width) +
                        borderWidth + 24)
                    : Math.Max(320,
                        ConnectionTitlePanel.DesiredSize.Width +
                        ToolbarButtons.DesiredSize.Width + borderWidth + 12);
                minWidth = Math.Min(minWidth, maxWidth);

                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // The policy decides whether the window can show the stream at one device pixel
                // per stream pixel. Otherwise the width follows the current video height, e.g.
                // video height 540, stream 1920×1080 and border 16 give 540 × 1.7778 + 16 = 976.
                var pixelDecision = NortaRel.Core.ViewerPixelPerfectSizingPolicy.Evaluate(
                    _streamW,
                    _streamH,
                    dpi.DpiScaleX,
                    dpi.DpiScaleY,
                    borderWidth,
                    borderHeight,
                    minWidth,
                    maxWidth,
                    maxHeight);

                double height = pixelDecision.UsePixelPerfect
                    ? pixelDecision.WindowHeightDip
                    : windowHeight;
                double width = pixelDecision.UsePixelPerfect
                    ? pixelDecision.WindowWidthDip
                    : videoHeight * aspect + borderWidth;
                string mode = pixelDecision.UsePixelPerfect
                    ? "physical-1to1"
                    : "aspect-fit";

                // Each clamp recomputes the other side to keep the aspect, in the order minimum
                // width, maximum width, maximum height, minimum height. The last step caps the
                // width at `maxWidth` and can then break the aspect.
                if (width < minWidth)
                {
                    width = minWidth;
                    height = Math.Max(1, width - borderWidth) / aspect + borderHeight;
                }
                if (width > maxWidth)
                {
                    width = maxWidth;
                    height = Math.Max(1, width - borderWidth) / aspect + borderHeight;
                }
                if (height > maxHeight)
                {
                    height = maxHeight;
                    width = Math.Max(1, height - borderHeight) * aspect + borderWidth;
                }
                if (height < 240)
                {
                    height = Math.Min(240, maxHeight);
                    double videoHeightForWidth = Math.Max(1, height - borderHeight);
                    width = Math.Min(maxWidth, videoHeightForWidth * aspect + borderWidth);
                }

                // The window grows or shrinks around its current centre, or around the work area
                // centre when its position is not yet set.
                double centerX = double.IsFinite(Left) ? Left + windowWidth / 2 : work.Left + work.Width / 2;
                double centerY = double.IsFinite(Top) ? Top + windowHeight / 2 : work.Top + work.Height / 2;
                Width = width;
                Height = height;
                // The Math.Max keeps the upper bound at or above the lower one, so a window wider
                // or taller than the work area is pinned to its left or top edge.
                Left = Math.Clamp(centerX - width / 2, work.Left, Math.Max(work.Left, work.Right - width));
                Top = Math.Clamp(centerY - height / 2, work.Top, Math.Max(work.Top, work.Bottom - height));
                Log($"viewer auto-fit mode={mode} stream={_streamW}x{_streamH} " +
                    $"dpi={dpi.DpiScaleX:F2}x{dpi.DpiScaleY:F2} " +
                    $"video={videoWidth:F0}x{videoHeight:F0} " +
                    $"window={windowWidth:F0}x{windowHeight:F0}->{width:F0}x{height:F0} " +
                    $"native_reason={pixelDecision.Reason}");
            }
            catch (InvalidOperationException ex)
            {
                Log("viewer auto-fit ERR: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                // Setting Width, Height, Left or Top with an unusable value ends the fit with a
                // log entry, not a crash.
                Log("viewer auto-fit invalid size: " + ex.Message);
            }
        }
    }
}
