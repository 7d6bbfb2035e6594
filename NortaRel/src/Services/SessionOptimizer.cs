using System;
using System.Runtime.InteropServices;
using System.Text;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Lightens the host desktop while it is shared: the wallpaper is hidden and window and
/// client-area animations are turned off, so keyframes are smaller and fewer frames carry motion
/// the viewer does not need. The changes are made for the running logon session only (not saved
/// to the user profile) and <see cref="Restore"/> puts the earlier values back.
/// </summary>
internal static class SessionOptimizer
{
    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPI_GETANIMATION = 0x0048;
    private const uint SPI_SETANIMATION = 0x0049;
    private const uint SPI_GETDESKWALLPAPER = 0x0073;
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    private const uint SPI_SETCLIENTAREAANIMATION = 0x1043;
    private const uint SPIF_SENDCHANGE = 0x0002;
    private const int MAX_PATH = 260;

    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    private static readonly object _lock = new();

    // The values found before Optimize changed them; null while nothing is changed.
    private static SavedSettings? _saved;

    private sealed record SavedSettings(string Wallpaper, int MinAnimate, bool ClientAreaAnimation);

    private static void Log(string msg)
    {
        LogHelper.Write(_logFile, msg);
    }

    /// <summary>
    /// Applies the lighter settings once; a second call before <see cref="Restore"/> does nothing.
    /// </summary>
    public static void Optimize()
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (_lock)
        {
            if (_saved != null) return;

            var wallpaper = new StringBuilder(MAX_PATH);
            var animation = new ANIMATIONINFO { cbSize = (uint)Marshal.SizeOf<ANIMATIONINFO>() };
            bool clientAreaAnimation = false;
            if (!SystemParametersInfo(SPI_GETDESKWALLPAPER, MAX_PATH, wallpaper, 0) ||
                !SystemParametersInfo(SPI_GETANIMATION, animation.cbSize, ref animation, 0) ||
                !SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref clientAreaAnimation, 0))
            {
                Log($"SessionOptimizer: settings not readable (err={Marshal.GetLastWin32Error()}); desktop left as is");
                return;
            }

            _saved = new SavedSettings(wallpaper.ToString(), animation.iMinAnimate, clientAreaAnimation);
            bool ok = SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, string.Empty, SPIF_SENDCHANGE);
            var off = new ANIMATIONINFO { cbSize = animation.cbSize, iMinAnimate = 0 };
            ok &= SystemParametersInfo(SPI_SETANIMATION, off.cbSize, ref off, SPIF_SENDCHANGE);
            ok &= SystemParametersInfo(SPI_SETCLIENTAREAANIMATION, 0, IntPtr.Zero, SPIF_SENDCHANGE);
            Log($"SessionOptimizer: wallpaper and animations off ok={(ok ? 1 : 0)}");
        }
    }

    /// <summary>
    /// Puts back what <see cref="Optimize"/> changed. Never throws: failures are logged.
    /// </summary>
    public static void Restore()
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (_lock)
        {
            var saved = _saved;
            if (saved == null) return;
            _saved = null;
            try
            {
                bool ok = SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, saved.Wallpaper, SPIF_SENDCHANGE);
                var animation = new ANIMATIONINFO
                {
                    cbSize = (uint)Marshal.SizeOf<ANIMATIONINFO>(),
                    iMinAnimate = saved.MinAnimate
                };
                ok &= SystemParametersInfo(SPI_SETANIMATION, animation.cbSize, ref animation, SPIF_SENDCHANGE);
                ok &= SystemParametersInfo(SPI_SETCLIENTAREAANIMATION, 0,
                    saved.ClientAreaAnimation ? (IntPtr)1 : IntPtr.Zero, SPIF_SENDCHANGE);
                Log($"SessionOptimizer: desktop settings restored ok={(ok ? 1 : 0)}");
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Log($"SessionOptimizer restore ERR: {ex.Message}");
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ANIMATIONINFO
    {
        public uint cbSize;
        public int iMinAnimate;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref ANIMATIONINFO pvParam, uint fWinIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
}
