using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NortaRel.Core;
using NortaRel.Media.Video;

namespace NortaRel.Services;

/// <summary>
/// Captura da tela do host: DXGI desktop duplication (GDI enquanto o DXGI não está disponível),
/// encode H.264 pelo pipeline do Media (<see cref="AsyncRawVideoPipeline"/> sobre
/// <see cref="HwEncoder"/>, com o anel de staging de três texturas) e a política de keyframes,
/// recuperação e estatística que a HostSession lê. Uma instância por sessão de host; a
/// HostSession chama <see cref="CaptureFrame"/> a cada volta do seu StreamLoop.
/// </summary>
internal sealed partial class ScreenCaptureService : IDisposable
{
    private static readonly string _logFile = LogHelper.GetPath("capture.log");

    /// <summary>
    /// One monitor as the viewer's monitor list shows it; Left/Top place it on the virtual
    /// desktop.
    /// </summary>
    internal sealed record MonitorInfo(int Index, string Name, int Width, int Height, bool IsPrimary, int Left, int Top);

    /// <summary>
    /// Serializes the capture backends (DXGI device and duplication, GDI surface), the encoder
    /// geometry and the monitor selection; the StreamLoop thread holds it while capturing.
    /// </summary>
    private readonly object _captureLock = new();
    /// <summary>Guards the captured geometry alone, so input mapping never waits on a capture.</summary>
    private readonly object _geometryLock = new();
    private readonly VideoPipelineMetrics _metrics = new();
    private List<MonitorInfo> _monitors = new();
    private int _selectedIndex;
    private int _pendingSwitch;
    private int _captureLeft, _captureTop, _captureWidth, _captureHeight;
    private long _screenConfigurationVersion;
    private string _telemetrySessionId = string.Empty;
    private int _disposed;

    public ScreenCaptureService()
    {
        lock (_captureLock)
        {
            _monitors = EnumerateMonitors();
            int primary = _monitors.FindIndex(m => m.IsPrimary);
            _selectedIndex = primary >= 0 ? primary : 0;
            OpenCaptureLocked("session_start");
            CreatePipeline();
        }
        Log($"ScreenCaptureService ready: monitor={_selectedIndex} source={_captureWidth}x{_captureHeight}" +
            $"+{_captureLeft}+{_captureTop} dxgi={(IsDxgiAvailable ? 1 : 0)} async={(AsyncCaptureActive ? 1 : 0)}");
    }

    public event Action? EncodedFrameReady;
    public event Action<string>? AsyncCaptureFallbackActivated;
    public event Action<string>? StagingRingFallbackActivated;

    /// <summary>(state, reason, attempt, durationMs); states are "lost", "restarting" and "restored", the ones the viewer shows.</summary>
    public event Action<string, string, int, long>? CaptureRecoveryStateChanged;

    public void SetTelemetrySessionId(string sessionId)
    {
        _telemetrySessionId = sessionId ?? string.Empty;
        Log($"Telemetry session: {_telemetrySessionId}");
    }

    /// <summary>Source size of the captured monitor.</summary>
    public (int w, int h) ScreenSize()
    {
        lock (_geometryLock) return (_captureWidth, _captureHeight);
    }

    /// <summary>Position of the captured monitor on the virtual desktop.</summary>
    public (int x, int y) ScreenOffset()
    {
        lock (_geometryLock) return (_captureLeft, _captureTop);
    }

    /// <summary>Advances whenever the captured geometry changes.</summary>
    public long ScreenConfigurationVersion => Interlocked.Read(ref _screenConfigurationVersion);

    public List<MonitorInfo> GetMonitors()
    {
        var monitors = EnumerateMonitors();
        lock (_captureLock) _monitors = monitors;
        return new List<MonitorInfo>(monitors);
    }

    public int SelectedIndex => Volatile.Read(ref _selectedIndex);

    /// <summary>
    /// Selects the monitor the viewer asked for, or the primary one when the index is not in the
    /// list. The capture moves over on the StreamLoop's next <see cref="ApplyPendingSwitchIfAny"/>.
    /// </summary>
    public void SwitchMonitor(int index)
    {
        var monitors = EnumerateMonitors();
        lock (_captureLock)
        {
            _monitors = monitors;
            if (index < 0 || index >= monitors.Count)
            {
                int primary = monitors.FindIndex(m => m.IsPrimary);
                Log($"SwitchMonitor: index {index} fora da lista ({monitors.Count}); usando {(primary >= 0 ? primary : 0)}");
                index = primary >= 0 ? primary : 0;
            }
            Volatile.Write(ref _selectedIndex, index);
            Volatile.Write(ref _pendingSwitch, 1);
        }
    }

    /// <summary>
    /// Reopens the capture on the selected monitor when a switch is pending; true when it did.
    /// </summary>
    public bool ApplyPendingSwitchIfAny()
    {
        if (Interlocked.Exchange(ref _pendingSwitch, 0) == 0)
            return false;
        lock (_captureLock)
        {
            if (_disposed != 0)
                return false;
            OpenCaptureLocked("monitor_switch");
            ArmKeyframeLocked(visualRefresh: true, startupRefinement: false);
        }
        Log($"Monitor switch applied: monitor={SelectedIndex} source={_captureWidth}x{_captureHeight}+{_captureLeft}+{_captureTop}");
        return true;
    }

    /// <summary>
    /// Records the captured geometry; the configuration version moves only when it changed.
    /// </summary>
    private void SetCaptureGeometryLocked(int left, int top, int width, int height)
    {
        lock (_geometryLock)
        {
            if (left == _captureLeft && top == _captureTop && width == _captureWidth && height == _captureHeight)
                return;
            _captureLeft = left;
            _captureTop = top;
            _captureWidth = width;
            _captureHeight = height;
        }
        Interlocked.Increment(ref _screenConfigurationVersion);
    }

    private MonitorInfo? SelectedMonitorLocked()
    {
        if (_monitors.Count == 0)
            _monitors = EnumerateMonitors();
        if (_monitors.Count == 0)
            return null;
        int index = Math.Clamp(_selectedIndex, 0, _monitors.Count - 1);
        return _monitors[index];
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        AsyncRawVideoPipeline? pipeline;
        lock (_captureLock)
        {
            pipeline = _pipeline;
            _pipeline = null;
        }
        if (pipeline != null)
        {
            pipeline.EncodedFrameReady -= OnPipelineEncodedFrameReady;
            pipeline.Dispose();
        }
        lock (_captureLock)
        {
            lock (_encoderLock)
            {
                _encoder?.Dispose();
                _encoder = null;
            }
            ReleaseDxgiLocked();
            ReleaseGdiLocked();
            _readbackTimer?.Dispose();
            _readbackTimer = null;
        }
        Log("ScreenCaptureService disposed");
    }

    private static void Log(string message) => LogHelper.Write(_logFile, message);
}
