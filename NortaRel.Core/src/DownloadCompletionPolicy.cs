/*
 * Complete only when received and end-announced sizes both equal a non-negative expected size.
 */
namespace NortaRel.Core;

public static class DownloadCompletionPolicy
{
    public static bool IsComplete(long received, long expected, long announcedAtEnd)
        => expected >= 0 && received == expected && announcedAtEnd == expected;
}
