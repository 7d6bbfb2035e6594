using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NortaRel.Core;
using NortaRel.Media.Video;

namespace NortaRel.Services;

/// <summary>
/// GDI capture: a top-down 32-bit DIB section the size of the selected monitor, filled with
/// BitBlt from the screen and encoded straight from its bits. It keeps frames flowing while DXGI
/// is unavailable or held after AccessLost.
/// </summary>
internal sealed partial class ScreenCaptureService
{
    private IntPtr _gdiMemoryDc;
    private IntPtr _gdiBitmap;
    private IntPtr _gdiPreviousObject;
    private IntPtr _gdiBits;
    private int _gdiWidth, _gdiHeight;

    private bool GdiActive => _gdiBits != IntPtr.Zero;

    /// <summary>
    /// Creates the DIB surface for the selected monitor unless one of that size exists.
    /// </summary>
    private bool EnsureGdiLocked()
    {
        var monitor = SelectedMonitorLocked();
        if (monitor == null || monitor.Width <= 0 || monitor.Height <= 0)
            return false;
        if (GdiActive && _gdiWidth == monitor.Width && _gdiHeight == monitor.Height)
        {
            SetCaptureGeometryLocked(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
            return true;
        }

        ReleaseGdiLocked();
        try
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
                return false;
            try
            {
                _gdiMemoryDc = CreateCompatibleDC(screenDc);
                var info = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = monitor.Width,
                    // A negative height makes the DIB top-down, the row order the encoder reads.
                    biHeight = -monitor.Height,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = BI_RGB,
                };
                _gdiBitmap = CreateDIBSection(screenDc, ref info, DIB_RGB_COLORS, out _gdiBits, IntPtr.Zero, 0);
                if (_gdiMemoryDc == IntPtr.Zero || _gdiBitmap == IntPtr.Zero || _gdiBits == IntPtr.Zero)
                {
                    Log($"GDI surface creation failed (error {Marshal.GetLastWin32Error()})");
                    ReleaseGdiLocked();
                    return false;
                }
                _gdiPreviousObject = SelectObject(_gdiMemoryDc, _gdiBitmap);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log($"GDI unavailable: {ex.Message}");
            ReleaseGdiLocked();
            return false;
        }

        _gdiWidth = monitor.Width;
        _gdiHeight = monitor.Height;
        SetCaptureGeometryLocked(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
        Log($"GDI capture ready: {monitor.Width}x{monitor.Height}+{monitor.Left}+{monitor.Top}");
        return true;
    }

    /// <summary>
    /// Copies the monitor into the DIB and encodes it synchronously; GDI has no change metadata,
    /// so every call yields a frame.
    /// </summary>
    private PooledEncodedVideoFrame? CaptureGdiLocked()
    {
        if (!GdiActive && !EnsureGdiLocked())
            return null;
        long start = Stopwatch.GetTimestamp();
        IntPtr screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
            return null;
        bool copied;
        try
        {
            copied = BitBlt(_gdiMemoryDc, 0, 0, _gdiWidth, _gdiHeight, screenDc,
                _captureLeft, _captureTop, SRCCOPY | CAPTUREBLT);
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, screenDc);
        }
        long copyTicks = Stopwatch.GetTimestamp() - start;
        PerfCounter.Record("capture", copyTicks * 1000.0 / Stopwatch.Frequency);
        if (!copied)
        {
            Log($"GDI BitBlt failed (error {Marshal.GetLastWin32Error()})");
            return null;
        }
        _metrics.RecordVisualChange();
        return EncodeMappedLocked(_gdiBits, _gdiWidth * 4, _gdiWidth, _gdiHeight, start, 0, copyTicks, 0);
    }

    private void ReleaseGdiLocked()
    {
        if (_gdiMemoryDc != IntPtr.Zero && _gdiPreviousObject != IntPtr.Zero)
            SelectObject(_gdiMemoryDc, _gdiPreviousObject);
        if (_gdiBitmap != IntPtr.Zero)
            DeleteObject(_gdiBitmap);
        if (_gdiMemoryDc != IntPtr.Zero)
            DeleteDC(_gdiMemoryDc);
        _gdiMemoryDc = IntPtr.Zero;
        _gdiBitmap = IntPtr.Zero;
        _gdiPreviousObject = IntPtr.Zero;
        _gdiBits = IntPtr.Zero;
        _gdiWidth = 0;
        _gdiHeight = 0;
    }

    private static int GetSystemMetricsSafe(int index)
    {
        try { return GetSystemMetrics(index); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER info, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height,
        IntPtr source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
}
