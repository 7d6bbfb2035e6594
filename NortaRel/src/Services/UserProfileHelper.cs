using System.Runtime.InteropServices;

namespace NortaRel.Services;

/// <summary>
/// Folders of the user's profile that .NET's SpecialFolder does not name.
/// </summary>
internal static class UserProfileHelper
{
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    /// <summary>
    /// The user's Downloads folder as Windows knows it (it may be moved off the profile), or an
    /// empty string when it cannot be read; callers then use the profile's Downloads folder.
    /// </summary>
    public static string GetDownloads()
    {
        try
        {
            if (SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out var ptr) != 0)
                return string.Empty;
            try { return Marshal.PtrToStringUni(ptr) ?? string.Empty; }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
        catch (DllNotFoundException) { return string.Empty; }
        catch (EntryPointNotFoundException) { return string.Empty; }
    }
}
