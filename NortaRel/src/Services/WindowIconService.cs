using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Gives every window the program's own icon, taken once from the executable.
/// </summary>
internal static class WindowIconService
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-ui.log");
    private static BitmapSource? _icon;
    private static bool _loaded;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Sets the window's icon; when the executable has none the window keeps the default one.
    /// </summary>
    public static void Apply(Window window)
    {
        var icon = Load();
        if (icon != null) window.Icon = icon;
    }

    private static BitmapSource? Load()
    {
        if (_loaded) return _icon;
        _loaded = true;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return null;
            // ExtractIcon returns 0 for no icon and 1 for a file that is not an executable.
            var hIcon = ExtractIcon(IntPtr.Zero, exe, 0);
            if (hIcon == IntPtr.Zero || hIcon == (IntPtr)1) return null;
            try
            {
                _icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                _icon.Freeze();
            }
            finally { DestroyIcon(hIcon); }
        }
        catch (Exception ex)
        {
            LogHelper.Write(_logFile, $"WindowIconService: {ex.GetType().Name}: {ex.Message}");
        }
        return _icon;
    }
}
