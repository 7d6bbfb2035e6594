using System.Globalization;

namespace NortaRel.Core;

/// <summary>
/// Byte counts for people to read, in 1024 steps: "512 B", "1.5 KB", "2.0 MB". The number uses the
/// current culture, since the text is shown to the user.
/// </summary>
public static class ByteSizeFormatter
{
    private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

    public static string Format(long bytes)
    {
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        double value = bytes;
        int unit = -1;
        // Example: 1_572_864 divides twice, giving 1.5 MB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString("F1", CultureInfo.CurrentCulture) + " " + Units[unit];
    }
}
