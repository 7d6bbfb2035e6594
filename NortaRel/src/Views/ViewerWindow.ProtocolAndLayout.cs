/*
 * Handles the host's screen and monitor messages, turns local mouse positions into remote
 * coordinates, and runs the viewer toolbar, fullscreen mode and key forwarding. OnScreenConfig
 * stores the stream size and content rectangle that MapMouse reads, so mouse positions are dropped
 * until the first configuration arrives. OnMonitorClick installs a completion source, asks the
 * host for monitors and waits up to two seconds; OnMonitorList fills _monitors and completes that
 * source. The key handlers share a collection of virtual keys whose key-up must stay local,
 * pairing each locally handled key-down with its release. Work that touches controls is posted to
 * the dispatcher when it is called from another thread.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NortaRel.Core;
using NortaRel.Media;
using NortaRel.Network;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow
{
    /// <summary>
    /// Only width and height are required; each other field falls back if absent or not an Int32.
    /// Source and stream sizes fall back to width/height, content origin to 0, and content size to
    /// the stream size. Example: {"width":1920,"height":1080} alone gives source, stream and
    /// content all 1920x1080 at 0,0. Parse failures are logged by the outer catches and leave all
    /// stored geometry unchanged.
    /// </summary>
    private void OnScreenConfig(JsonElement root)
    {
        try
        {
            int w = root.GetProperty("width").GetInt32();
            int h = root.GetProperty("height").GetInt32();
            int sw = root.TryGetProperty("source_width", out var swEl) && swEl.TryGetInt32(out var swv) ? swv : w;
            int sh = root.TryGetProperty("source_height", out var shEl) && shEl.TryGetInt32(out var shv) ? shv : h;
            int streamW = root.TryGetProperty("stream_width", out var swEl2) && swEl2.TryGetInt32(out var swv2) ? swv2 : w;
            int streamH = root.TryGetProperty("stream_height", out var shEl2) && shEl2.TryGetInt32(out var shv2) ? shv2 : h;
            int contentX = root.TryGetProperty("content_x", out var cxEl) && cxEl.TryGetInt32(out var cxv) ? cxv : 0;
            int contentY = root.TryGetProperty("content_y", out var cyEl) && cyEl.TryGetInt32(out var cyv) ? cyv : 0;
            int contentW = root.TryGetProperty("content_width", out var cwEl) && cwEl.TryGetInt32(out var cwv) ? cwv : streamW;
            int contentH = root.TryGetProperty("content_height", out var chEl) && chEl.TryGetInt32(out var chv) ? chv : streamH;
            try
            {
                // Any window drag preview ends on the UI thread before the new geometry is
                // applied. Dispatcher shutdown exceptions are swallowed so the message is still
                // processed.
                if (Dispatcher.CheckAccess()) EndWindowDragPreview("screen_config");
                else Dispatcher.BeginInvoke(new Action(() => EndWindowDragPreview("screen_config")));
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }

            // Compares the raw incoming size with the stored one before it is overwritten; this
            // decides whether the decoder reset below runs.
            bool newStreamDims = streamW != _streamW || streamH != _streamH;
            // Each dimension is kept at least 1 so the divisions in MapMouse and the clamp bounds
            // below never see zero.
            _remoteW = Math.Max(1, sw);
            _remoteH = Math.Max(1, sh);
            _streamW = Math.Max(1, streamW);
            _streamH = Math.Max(1, streamH);
            // The origin is clamped first, so the width and height upper bounds are always at
            // least 1 and Math.Clamp never gets min above max. Example: stream 1920 wide,
            // content_x=100, content_width=2000 gives a width of 1820.
            _streamContentX = Math.Clamp(contentX, 0, _streamW - 1);
            _streamContentY = Math.Clamp(contentY, 0, _streamH - 1);
            _streamContentW = Math.Clamp(contentW, 1, _streamW - _streamContentX);
            _streamContentH = Math.Clamp(contentH, 1, _streamH - _streamContentY);

            // From here on MapMouse stops discarding every mouse position.
            _hasScreenConfiguration = true;
            try
            {
                // Groups the refreshes that depend on the remote size: toolbar layout, window
                // aspect fit and ping display. They run inline on the UI thread, otherwise they
                // are posted there.
                void RefreshScreenDependentUi()
                {
                    ApplyToolbarResponsiveLayout();
                    QueueWindowFitToRemoteAspect();
                    RefreshPingDisplay();
                }

                if (Dispatcher.CheckAccess()) RefreshScreenDependentUi();
                else Dispatcher.BeginInvoke(new Action(RefreshScreenDependentUi));
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }

            Log($"screen_config source={_remoteW}x{_remoteH} stream={_streamW}x{_streamH} " +
                $"content={_streamContentW}x{_streamContentH}+{_streamContentX}+{_streamContentY}");

            // Se a resolução/stream mudou (ex: usuário reduziu pra 1080p), o decoder
            // AV1 interno do SIPSorcery está com dimensões erradas — pixels ficam
            // azul/vazios até o próximo keyframe. Forçar reset + IDR.
            if (newStreamDims)
            {
                // Drops already-queued compressed frames and zeroes both decode-queue flags with
                // atomic writes; the decoder is replaced and a keyframe is requested explicitly
                // below.
                int clearedCompressedFrames = ClearPendingDecodeFrames();
                Interlocked.Exchange(ref _decodeQueueNeedsFlush, 0);
                Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 0);
                Log($"screen stream changed -> {_streamW}x{_streamH}, resetting decoder + requesting keyframe; cleared_compressed={clearedCompressedFrames}");
                lock (_decoderLock)
                {
                    // Disposal happens under _decoderLock, so code that takes the same lock never
                    // sees a half-disposed decoder, and errors during disposal are contained.
                    SafeRun.Safe(() => _decoder?.Dispose());
                    _decoder = null;
                }
                // Resetar WBMP para forçar reallocation com novas dimensões do streamW/H.
                try
                {
                    // The writeable bitmap fields are cleared through the dispatcher, since they
                    // belong to the UI thread.
                    Dispatcher.BeginInvoke(new Action(() => { _wbmp = null; _wbmpW = 0; _wbmpH = 0; }));
                }
                catch (TaskCanceledException) { }
                catch (InvalidOperationException) { }
                // Requested only after the old decoder is gone, so the next keyframe reaches a
                // fresh decoder.
                _peer.RequestKeyframe();
            }
            // Prewarm runs on every configuration; the reason label only tells a size change apart
            // from a repeat.
            QueueDecoderPrewarm(newStreamDims ? "screen_changed" : "screen_config");
            QueuePresenterPrewarm(_streamW, _streamH, newStreamDims ? "screen_changed" : "screen_config");
        }
        catch (KeyNotFoundException ex) { Log("OnScreenConfig missing prop: " + ex.Message); }
        catch (InvalidOperationException ex) { Log("OnScreenConfig wrong type: " + ex.Message); }
        catch (FormatException ex) { Log("OnScreenConfig parse: " + ex.Message); }
        catch (JsonException ex) { Log("OnScreenConfig json: " + ex.Message); }
    }

    /// <summary>
    /// Index, width and height are required for each entry; primary defaults to false and name to
    /// empty. One bad entry throws before _monitors is assigned, so the previous list stays in
    /// place.
    /// </summary>
    private void OnMonitorList(JsonElement root)
    {
        try
        {
            var arr = root.GetProperty("monitors");
            var list = new List<MonitorEntry>();
            foreach (var el in arr.EnumerateArray())
            {
                list.Add(new MonitorEntry
                {
                    Index = el.GetProperty("index").GetInt32(),
                    Width = el.GetProperty("width").GetInt32(),
                    Height = el.GetProperty("height").GetInt32(),
                    Primary = el.TryGetProperty("primary", out var p) && p.GetBoolean(),
                    Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                });
            }
            _monitors = list;
            // currentIndex defaults to 0 and is checked against list positions. Example: two
            // monitors with currentIndex 5 fall back to the primary entry's position, or to 0 if
            // none is primary.
            _currentMonitorIndex = root.TryGetProperty("currentIndex", out var ci) ? ci.GetInt32() : 0;
            // Guard: currentIndex fora da faixa cai no monitor primário (ou 0).
            if (list.Count > 0 && (_currentMonitorIndex < 0 || _currentMonitorIndex >= list.Count))
            {
                var primaryIdx = list.FindIndex(m => m.Primary);
                _currentMonitorIndex = primaryIdx >= 0 ? primaryIdx : 0;
            }
            // Wakes a pending OnMonitorClick with true. The field is swapped with Interlocked
            // there, hence the volatile read here.
            Volatile.Read(ref _monitorListRefreshTcs)?.TrySetResult(true);
            Log($"monitor_list received: {list.Count} monitor(s), current={_currentMonitorIndex}");
            for (int i = 0; i < list.Count; i++)
                Log($"  [{i}] {list[i].Width}x{list[i].Height} primary={list[i].Primary} name={list[i].Name}");
            try
            {
                // The button shows a 1-based position, e.g. current 0 of 2 reads "… 1/2", and is
                // hidden when at most one monitor exists.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                {
                        if (list.Count > 1)
                        {
                            // Título sempre bate com currentIndex já normalizado
                            MonitorBtn.Content = $"{Strings.ViewerMonitor} {_currentMonitorIndex + 1}/{list.Count}";
                            MonitorBtn.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            MonitorBtn.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch (InvalidOperationException) { }
                }));
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
        }
        catch (KeyNotFoundException ex) { Log("OnMonitorList missing prop: " + ex.Message); }
        catch (InvalidOperationException ex) { Log("OnMonitorList wrong type: " + ex.Message); }
        catch (FormatException ex) { Log("OnMonitorList parse: " + ex.Message); }
        catch (JsonException ex) { Log("OnMonitorList json: " + ex.Message); }
    }

    /// <summary>
    /// Returns remote source coordinates, or (-1,-1) whenever the point cannot be mapped; callers
    /// skip negative results.
    /// </summary>
    private (int X, int Y) MapMouse(MouseEventArgs e)
    {
        var p = e.GetPosition(ScreenImage);
        double w = ScreenImage.ActualWidth, h = ScreenImage.ActualHeight;

        // Se ainda não recebemos ScreenConfiguration do host OU a imagem
        // está sem dimensões válidas, mapeamento é degenerado (remote=1,
        // stream=1 → MapCanvasPointToSource sempre retorna 0,0). Melhor
        // suprimir o evento até sabermos as dimensões reais.
        if (!_hasScreenConfiguration || w <= 0 || h <= 0
            || _remoteW <= 0 || _remoteH <= 0 || _streamW <= 0 || _streamH <= 0
            || _streamContentW <= 0 || _streamContentH <= 0)
            return (-1, -1);

        // Letterbox: Uniform scale + offset centralizado (apenas nas BORDAS).
        // O conteúdo visível pode vir do meio do stream; o mapeamento considera
        // a área de conteúdo dentro do stream completo.
        double scale = Math.Min(w / _streamW, h / _streamH);
        // Worked example: image 1000x500 with stream 1920x1080 gives scale min(0.5208,
        // 0.4630)=0.4630. The scaled width is 888.9, so offX=55.6 and offY=0, and a click at
        // (55.6,0) maps to stream point (0,0).
        double offX = (w - _streamW * scale) / 2;
        double offY = (h - _streamH * scale) / 2;
        double sx = (p.X - offX) / scale, sy = (p.Y - offY) / scale;
        // Points in the letterbox bars are rejected; the stream edges themselves are still
        // accepted.
        if (sx < 0 || sx > _streamW || sy < 0 || sy > _streamH)
            return (-1, -1);
        // The stream point becomes a source point through the full layout, including the content
        // rectangle. A null result is also reported as (-1,-1).
        var mapped = FixedVideoCanvas.MapCanvasPointToSource(
            new FixedVideoCanvasLayout(_remoteW, _remoteH, _streamW, _streamH, _streamContentW, _streamContentH, _streamContentX, _streamContentY),
            sx,
            sy);
        if (!mapped.HasValue)
            return (-1, -1);
        return mapped.Value;
    }

    private async void OnMonitorClick(object sender, RoutedEventArgs e)
    {
        await SafeRun.SafeAsync(async () =>
        {
            Log($"OnMonitorClick: monitors={(_monitors == null ? "null" : _monitors.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))}");
            // Invalida a lista recebida antes: add/remove monitor pode acontecer entre um
            // clique em "Telas" e o proximo. Sem esse refresh o menu pode continuar
            // mostrando a contagem antiga de monitores.
            var refresh = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Puts a new source in place and completes any earlier click's source with false, so
            // that click stops waiting and shows the fallback. RunContinuationsAsynchronously
            // keeps this click's continuation off the thread that calls TrySetResult in
            // OnMonitorList.
            Interlocked.Exchange(ref _monitorListRefreshTcs, refresh)?.TrySetResult(false);

            bool freshList = false;
            try
            {
                // WaitAsync throws TimeoutException after two seconds without a monitor_list; a
                // send failure is logged the same way, and both leave freshList false.
                await _peer.SendJsonAsync(new { type = "get_monitors" });
                // Espera um monitor_list fresco dentro do timeout; sem resposta, cai no fallback.
                freshList = await refresh.Task.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                Log("get_monitors timeout aguardando monitor_list fresco");
            }
            catch (Exception ex)
            {
                Log("get_monitors send ERR: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Clears the field only if it still holds this click's source, so a newer click's
                // pending source is not removed.
                Interlocked.CompareExchange(ref _monitorListRefreshTcs, null, refresh);
            }

            // Se freshList chegou, _monitors e atualizado em OnMonitorList com os dados
            // reais do host. So cai no fallback genérico quando nada chegou nessa janela.
            if (!freshList || _monitors == null || _monitors.Count == 0)
            {
                // Without a fresh, non-empty list only a disabled loading entry is shown, and no
                // switch can be sent.
                var fallbackMenu = new System.Windows.Controls.ContextMenu { PlacementTarget = MonitorBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                fallbackMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = Strings.ViewerLoadingMonitors, IsEnabled = false });
                fallbackMenu.IsOpen = true;
                return;
            }

            // Each item is checked when its host index equals the current index. Clicking it sends
            // switch_monitor with that host index; send errors are only logged.
            var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = MonitorBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var m in _monitors)
            {
                string text = $"{Strings.ViewerMonitor} {m.Index + 1}: {m.Width}x{m.Height}" +
                              (m.Primary ? " " + Strings.ViewerMonitorPrimary : "");
                var mi = new System.Windows.Controls.MenuItem
                {
                    Header = text,
                    IsCheckable = true,
                    IsChecked = m.Index == _currentMonitorIndex,
                };
                // The host index is copied into a local so each handler sends its own entry's
                // value.
                int idx = m.Index;
                mi.Click += async (_, _) =>
                {
                    Log($"switch_monitor send: index={idx}");
                    try
                    {
                        await _peer.SendJsonAsync(new { type = "switch_monitor", index = idx });
                    }
                    catch (Exception ex) { Log("switch_monitor send ERR: " + ex.Message); }
                };
                menu.Items.Add(mi);
            }
            // With a single monitor a disabled note is appended below the lone entry.
            if (_monitors.Count == 1)
            {
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(new System.Windows.Controls.MenuItem { Header = Strings.ViewerOnlyOneMonitor, IsEnabled = false });
            }
            menu.IsOpen = true;
        });
    }

    /// <summary>
    /// Alternancia de monitor sem mexer no menu (usado pela combinacao de
    /// comandos do teclado). Apenas troca entre os disponiveis, syncado com o host.
    /// </summary>
    private async Task SwitchMonitorByIndexAsync(int idx)
    {
        // The range check uses list positions while the message carries idx unchanged; the
        // Ctrl+digit hotkeys pass position digit-1.
        if (_monitors == null || idx < 0 || idx >= _monitors.Count) return;
        Log($"SwitchMonitorByIndexAsync({idx})");
        try { await _peer.SendJsonAsync(new { type = "switch_monitor", index = idx }); }
        catch (Exception ex) { Log("SwitchMonitorByIndexAsync ERR: " + ex.Message); }
    }

    // ---- UI Toolbar ----

    private void OnCtrlAltDel(object sender, RoutedEventArgs e)
    {
        // Focus goes back to the window so later keystrokes keep reaching the key handlers instead
        // of the toolbar button.
        MarkVisualInputExpected();
        _inputSender.SendCtrlAltDel();
        Keyboard.Focus(this);
    }

    private void OnChatToggle(object sender, RoutedEventArgs e)
    {
        try
        {
            // A visible chat window is hidden, not closed, so the same instance is shown again on
            // the next toggle.
            if (_chatWindow != null && _chatWindow.IsVisible)
            {
                _chatWindow.Hide();
                UpdateChatButtonVisual(false);
                return;
            }

            OpenChatWindowIfNeeded();
            try { _chatWindow?.Activate(); } catch (InvalidOperationException) { }
        }
        catch (InvalidOperationException ex) { Log("OnChatToggle ERR: " + ex.Message); }
    }

    /// <summary>
    /// Reposts itself when called off the UI thread and does nothing without a chat session. The
    /// window is created once, placed 440 units left of this window's right edge and 80 below its
    /// top, then reused. The visibility handler keeps the chat button in step when the window is
    /// shown or hidden by other means.
    /// </summary>
    private void OpenChatWindowIfNeeded()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenChatWindowIfNeeded));
            return;
        }

        try
        {
            if (_chat == null) return;
            if (_chatWindow == null)
            {
                _chatWindow = new ChatWindow(_chat, Strings.ViewerChat + " - " + TitleText.Text)
                {
                    Owner = this,
                    Left = Left + Width - 440,
                    Top = Top + 80,
                };
                _chatWindow.IsVisibleChanged += (_, _) =>
                {
                    try { UpdateChatButtonVisual(_chatWindow?.IsVisible ?? false); } catch (InvalidOperationException) { }
                };
            }
            if (!_chatWindow.IsVisible) _chatWindow.Show();
            UpdateChatButtonVisual(true);
        }
        catch (InvalidOperationException ex) { Log("OpenChat ERR: " + ex.Message); }
    }

    /// <summary>
    /// Flips the flag and button first, then starts or stops playback, applying the slider volume
    /// when enabling. It then tells the host and saves the preference; failures are contained by
    /// SafeRun.
    /// </summary>
    private async void OnAudioToggle(object sender, RoutedEventArgs e)
    {
        await SafeRun.SafeAsync(async () =>
        {
            _audioEnabled = !_audioEnabled;
            UpdateAudioButtonVisual(_audioEnabled);

            if (_audioEnabled)
            {
                _peer.EnableAudioPlayback();
                _peer.AudioPlaybackVolume = (float)VolumeSlider.Value;
            }
            else _peer.DisableAudioPlayback();

            await _peer.SendJsonAsync(new { type = "audio_toggle", enabled = _audioEnabled });

            UserPrefs.Current.AudioEnabled = _audioEnabled;
            UserPrefs.Save();
            Keyboard.Focus(this);
        });
    }

    private void UpdateAudioButtonVisual(bool enabled)
    {
        AudioLabel.Text = enabled ? Strings.ViewerAudioOn : Strings.ViewerAudioOff;
        AudioBtn.Style = (Style)FindResource(enabled ? "ToggleOnButton" : "ToggleOffButton");
    }

    private void UpdateMicButtonVisual(bool enabled)
    {
        MicLabel.Text = enabled ? Strings.ViewerMicOn : Strings.ViewerMicOff;
        MicBtn.Style = (Style)FindResource(enabled ? "ToggleOnButton" : "ToggleOffButton");
    }

    /// <summary>
    /// Chat and files mark the active state with a bullet prefix and return to the plain toolbar
    /// style, unlike audio and mic, which use an explicit off style.
    /// </summary>
    private void UpdateChatButtonVisual(bool active)
    {
        var baseText = Strings.ViewerChat;
        ChatLabel.Text = active ? "● " + baseText : baseText;
        ChatBtn.Style = (Style)FindResource(active ? "ToggleOnButton" : "ToolbarButton");
    }

    private void UpdateFilesButtonVisual(bool active)
    {
        var baseText = Strings.ViewerFiles;
        FilesLabel.Text = active ? "● " + baseText : baseText;
        FilesBtn.Style = (Style)FindResource(active ? "ToggleOnButton" : "ToolbarButton");
    }

    /// <summary>
    /// Every slider change is applied and saved immediately; nothing happens while _peer is null.
    /// </summary>
    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SafeRun.Safe(() =>
        {
            if (_peer == null) return;
            float vol = (float)e.NewValue;
            _peer.AudioPlaybackVolume = vol;
            UserPrefs.Current.AudioVolume = vol;
            UserPrefs.Save();
        });
    }

    /// <summary>
    /// Toggles local microphone-only capture; unlike audio playback, no message is sent to the host
    /// and nothing is saved.
    /// </summary>
    private async void OnMicToggle(object sender, RoutedEventArgs e)
    {
        await SafeRun.SafeAsync(async () =>
        {
            _micEnabled = !_micEnabled;
            UpdateMicButtonVisual(_micEnabled);

            if (_micEnabled)
                _peer.EnableAudioCapture(NortaRel.Services.PeerService.AudioSourceMode.MicOnly);
            else
                _peer.DisableAudioCapture();

            await System.Threading.Tasks.Task.CompletedTask;
            Keyboard.Focus(this);
        });
    }

    private void OnFullscreenToggle(object sender, RoutedEventArgs e)
    {
        ToggleFullscreen();
    }



    // ---- Fullscreen ----

    private void ToggleFullscreen()
    {
        try
        {
            if (_isFullscreen) ExitFullscreen();
            else EnterFullscreen();
        }
        catch (Exception ex) { Log("fullscreen toggle failed: " + ex.Message); }
    }

    /// <summary>
    /// The hide-timer Tick handler is attached only once, guarded by _fullscreenBarTimerWired, so
    /// repeated entries do not stack handlers. Bounds are saved from the live window in Normal
    /// state and from RestoreBounds otherwise, so exit can return to the pre-maximize size.
    /// </summary>
    private void EnterFullscreen()
    {
        if (_isFullscreen) return;
        if (!_fullscreenBarTimerWired)
        {
            _fullscreenBarTimerWired = true;
            _fullscreenBarHideTimer.Tick += (_, _) =>
            {
                _fullscreenBarHideTimer.Stop();
                if (_isFullscreen) TopBar.Visibility = Visibility.Collapsed;
            };
        }
        // Guarda estado/posição antes de mudar.
        _fullscreenPrevState  = WindowState;
        _fullscreenPrevBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // Sai do Maximized antes de trocar o estilo da janela.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;

        // Remove bordas/caption e redimensionamento.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;

        // Esconde barras — overlay minimalista via hover do TopBar.
        // TopBar é movido pra linha 1 (overlay sobre a área do vídeo) com
        // VerticalAlignment=Top — quando collapsed, o vídeo ocupa a tela toda.
        // Mouse no topo mostra a barra.
        Grid.SetRow(TopBar, 1);
        // The top bar moves over the video row at a raised z-order and starts collapsed;
        // OnWindowPreviewMouseMove reveals it.
        TopBar.VerticalAlignment = VerticalAlignment.Top;
        Panel.SetZIndex(TopBar, 50);
        TopBar.Visibility = Visibility.Collapsed;
        StatusBar.Visibility = Visibility.Collapsed;

        FullscreenLabel.Text = Strings.ViewerExitFullscreen;
        _isFullscreen = true;
        Log("fullscreen: enter");
    }

    /// <summary>
    /// The layout is undone first, then the window is set to Normal with its border restored before
    /// the position is changed, and it is maximized again only if it was maximized before entering.
    /// </summary>
    private void ExitFullscreen()
    {
        if (!_isFullscreen) return;
        _fullscreenBarHideTimer.Stop();
        _isFullscreen = false;

        // Volta layout normal.
        Grid.SetRow(TopBar, 0);
        TopBar.VerticalAlignment = VerticalAlignment.Stretch;
        Panel.SetZIndex(TopBar, 0);
        TopBar.Visibility = Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
        FullscreenLabel.Text = Strings.ViewerFullscreen;

        // Restaura estilo da janela antes de mudar estado/posição.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;

        // A saved rectangle with zero size leaves the current position and size untouched.
        if (_fullscreenPrevBounds.Width > 0 && _fullscreenPrevBounds.Height > 0)
        {
            Left = _fullscreenPrevBounds.Left;
            Top = _fullscreenPrevBounds.Top;
            Width = _fullscreenPrevBounds.Width;
            Height = _fullscreenPrevBounds.Height;
        }
        if (_fullscreenPrevState == WindowState.Maximized)
            WindowState = WindowState.Maximized;

        Log("fullscreen: exit");
        // Reajusta a janela à proporção da tela remota.
        QueueWindowFitToRemoteAspect();
    }

    // ---- Input capture ----

    /// <summary>
    /// Losing activation is common when UAC/elevated desktops or another shortcut take focus;
    /// reconcile endpoint modifier/button state so modifiers and drag selections do not remain stuck.
    /// </summary>
    private void ReconcileRemotePhysicalInput(MouseDevice mouse)
    {
        // Sends the current local state of all five buttons and four modifiers so the remote side
        // can drop presses that were released while this window lacked input.
        var mods = Keyboard.Modifiers;
        _inputSender.ReconcilePhysicalInput(
            mouse.LeftButton == MouseButtonState.Pressed,
            mouse.RightButton == MouseButtonState.Pressed,
            mouse.MiddleButton == MouseButtonState.Pressed,
            mouse.XButton1 == MouseButtonState.Pressed,
            mouse.XButton2 == MouseButtonState.Pressed,
            (mods & ModifierKeys.Shift) != 0,
            (mods & ModifierKeys.Control) != 0,
            (mods & ModifierKeys.Alt) != 0,
            (mods & ModifierKeys.Windows) != 0);
    }

    private void OnScreenImageLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Clears the local left-button flag and any drag preview as well as the remote buttons.
        _leftButtonDown = false;
        EndWindowDragPreview("lost_mouse_capture");
        // Touchpads Windows frequentemente liberam captura de mouse após drag.
        // Sem release remoto, o host fica com LEFT DOWN travado (ponteiro "agarrado").
        _inputSender.ReleaseMouseButtonsOnCaptureLoss();
    }

    /// <summary>
    /// Reconciliation runs on every move, fullscreen or not. In fullscreen, the reveal zone shows
    /// the bar and cancels hiding. A pointer below a visible bar starts the hide timer once, whose
    /// Tick collapses the bar, and a pointer over the bar cancels it.
    /// </summary>
    private void OnWindowPreviewMouseMove(object sender, MouseEventArgs e)
    {
        ReconcileRemotePhysicalInput(e.MouseDevice);

        if (!_isFullscreen) return;
        double y = e.GetPosition(this).Y;

        if (ViewerFullscreenBarPolicy.ShouldReveal(y))
        {
            _fullscreenBarHideTimer.Stop();
            if (TopBar.Visibility != Visibility.Visible)
                TopBar.Visibility = Visibility.Visible;
            return;
        }

        if (TopBar.Visibility != Visibility.Visible) return;

        if (ViewerFullscreenBarPolicy.IsBelowBar(y, TopBar.ActualHeight))
        {
            if (!_fullscreenBarHideTimer.IsEnabled) _fullscreenBarHideTimer.Start();
        }
        else
        {
            _fullscreenBarHideTimer.Stop();
        }
    }

    /// <summary>
    /// Checks run in order: F11, Ctrl+digit, Ctrl+V, then forwarding. Every key is marked handled
    /// so WPF does not act on it locally.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Tecla de tela cheia: alterna localmente e o key-up não vai pro host.
        if (e.Key == Key.F11)
        {
            e.Handled = true;
            // The key is recorded so its key-up is swallowed in OnKeyUp; auto-repeats do not
            // toggle again.
            _localOnlyKeyUps.Add(KeyInterop.VirtualKeyFromKey(Key.F11));
            if (!e.IsRepeat) ToggleFullscreen();
            return;
        }

        int vk;

        // Hotkeys de monitor: Ctrl+1..9 (top row OU numpad). Troca o monitor no host.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            int monIdx = -1;
            // Ctrl+1 gives position 0 and Ctrl+9 position 8, from the top row or the numpad. The
            // digit never reaches the host.
            if ((int)e.Key >= (int)Key.D1 && (int)e.Key <= (int)Key.D9) monIdx = (int)e.Key - (int)Key.D1;
            else if ((int)e.Key >= (int)Key.NumPad1 && (int)e.Key <= (int)Key.NumPad9) monIdx = (int)e.Key - (int)Key.NumPad1;
            if (monIdx >= 0)
            {
                e.Handled = true;
                int actual = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
                _localOnlyKeyUps.Add(actual);
                if (!e.IsRepeat) _ = SwitchMonitorByIndexAsync(monIdx);
                return;
            }
        }

        // Ctrl+V: a colagem é delegada à sessão de clipboard.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && e.Key == Key.V && _clipboardSession != null)
        {
            e.Handled = true;
            // The flag swallows the matching V key-up, since its key-down was never forwarded. The
            // paste call is started without awaiting it.
            _suppressPasteVKeyUp = true;
            _clipboardSession.SendPasteCommandAsync();
            return;
        }

        e.Handled = true;
        // WPF reports Key.System when Alt is involved, for example Alt+F4, and the real key is in
        // SystemKey.
        vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        MarkVisualInputExpected();
        _inputSender.SendKeyDown(vk);
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        // Remove succeeds only for keys whose key-down was handled locally, and it consumes the
        // entry, so each such key-up is swallowed once.
        if (_localOnlyKeyUps.Remove(vk))
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.V && _suppressPasteVKeyUp)
        {
            _suppressPasteVKeyUp = false;
            e.Handled = true;
            return;
        }
        e.Handled = true;
        _inputSender.SendKeyUp(vk);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var (x, y) = MapMouse(e);
        // Unmapped positions are dropped entirely, so the last pointer and the drag preview keep
        // their previous values.
        if (x < 0 || y < 0) return;
        _lastPointerX = x;
        _lastPointerY = y;
        // Plain moves within 450 ms and 12 px of the double-click anchor are not sent unless a
        // button is held. Example: anchor (500,300) at tick T, a move to (508,305) at T+200 is
        // held back, while the same move at T+500 is sent. The drag preview updates either way.
        bool isDoubleClick = Environment.TickCount64 - _doubleClickAnchorTick <= 450L &&
                              Math.Abs(x - _doubleClickAnchorX) <= 12 &&
                              Math.Abs(y - _doubleClickAnchorY) <= 12;
        if (AnyRemoteMouseButtonPressed(e.MouseDevice) || !isDoubleClick)
            _inputSender.SendMove(x, y, _remoteW, _remoteH);
        UpdateWindowDragPreview(x, y);
    }

    /// <summary>
    /// Maps a WPF button and direction to its action name; any other button gives null.
    /// </summary>
    private static string? RemoteMouseButtonAction(MouseButton button, bool down) =>
        button switch
        {
            MouseButton.Left => down ? "left_down" : "left_up",
            MouseButton.Right => down ? "right_down" : "right_up",
            MouseButton.Middle => down ? "middle_down" : "middle_up",
            MouseButton.XButton1 => down ? "x1_down" : "x1_up",
            MouseButton.XButton2 => down ? "x2_down" : "x2_up",
            _ => null
        };

    /// <summary>
    /// True while any of the five buttons is held; in OnMouseMove this lets drags bypass the
    /// double-click hold.
    /// </summary>
    private static bool AnyRemoteMouseButtonPressed(MouseDevice mouse) =>
        mouse.LeftButton == MouseButtonState.Pressed
        || mouse.RightButton == MouseButtonState.Pressed
        || mouse.MiddleButton == MouseButtonState.Pressed
        || mouse.XButton1 == MouseButtonState.Pressed
        || mouse.XButton2 == MouseButtonState.Pressed;
}
