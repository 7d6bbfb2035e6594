using System;
using System.Runtime.InteropServices;

namespace NortaRel.Services;

/// <summary>
/// Writes Unicode text to the clipboard of the desktop this process runs on, through the Win32
/// clipboard API. The host uses it when the helper agent could not set the interactive clipboard.
/// </summary>
internal static class Win32Clipboard
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;

    /// <summary>
    /// Replaces the clipboard content with <paramref name="text"/>. On failure returns false with
    /// the Win32 error code of the failing call in <paramref name="win32Error"/> (0 on success).
    /// </summary>
    public static bool SetText(string text, out int win32Error)
    {
        win32Error = 0;
        if (!OperatingSystem.IsWindows())
        {
            win32Error = -1;
            return false;
        }

        if (!OpenClipboard(IntPtr.Zero))
        {
            win32Error = Marshal.GetLastWin32Error();
            return false;
        }

        try
        {
            if (!EmptyClipboard())
            {
                win32Error = Marshal.GetLastWin32Error();
                return false;
            }

            // UTF-16 with a terminating NUL, as CF_UNICODETEXT requires.
            nuint bytes = (nuint)((text.Length + 1) * sizeof(char));
            IntPtr memory = GlobalAlloc(GMEM_MOVEABLE, bytes);
            if (memory == IntPtr.Zero)
            {
                win32Error = Marshal.GetLastWin32Error();
                return false;
            }

            IntPtr target = GlobalLock(memory);
            if (target == IntPtr.Zero)
            {
                win32Error = Marshal.GetLastWin32Error();
                GlobalFree(memory);
                return false;
            }

            try
            {
                Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                Marshal.WriteInt16(target, text.Length * sizeof(char), 0);
            }
            finally
            {
                GlobalUnlock(memory);
            }

            // On success the clipboard owns the memory; only a refused handle is freed here.
            if (SetClipboardData(CF_UNICODETEXT, memory) == IntPtr.Zero)
            {
                win32Error = Marshal.GetLastWin32Error();
                GlobalFree(memory);
                return false;
            }

            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);
}
