namespace NortaRel.Core;

/// <summary>
/// Compares dotted version strings ("2.40.159") part by part as numbers. A missing part counts as
/// 0, so "2.38" equals "2.38.0". A blank or unreadable version sorts below every readable one, so
/// a peer that reports no version never passes a "version at least" gate.
/// </summary>
public static class VersionComparer
{
    public static int Compare(string? left, string? right)
    {
        var a = Parse(left);
        var b = Parse(right);
        if (a is null || b is null)
            return (a is null ? 0 : 1) - (b is null ? 0 : 1);

        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0;
            long y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// A leading "v" is ignored and a suffix after '-' or '+' ("2.40.1-beta") is dropped.
    /// </summary>
    private static long[]? Parse(string? version)
    {
        var text = (version ?? "").Trim();
        if (text.StartsWith('v') || text.StartsWith('V')) text = text[1..];
        int cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) text = text[..cut];
        if (text.Length == 0) return null;

        var parts = text.Split('.');
        var numbers = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return numbers;
    }
}
