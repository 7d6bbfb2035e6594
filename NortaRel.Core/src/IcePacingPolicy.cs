/*
 * Chooses the connectivity-check pace for the next attempt. If the previous attempt sent at least
 * five checks and no pair succeeded, checks slow from every 20 ms to every 50 ms.
 */
namespace NortaRel.Core;

public static class IcePacingPolicy
{
    public const int DefaultCheckIntervalMs = 20;

    public const int CalmCheckIntervalMs = 50;

    public const int MinChecksForCalmTrigger = 5;

    public static bool ShouldCalm(int checksSentPreviousAttempt, int pairsSucceededPreviousAttempt)
    {
        return checksSentPreviousAttempt >= MinChecksForCalmTrigger
            && pairsSucceededPreviousAttempt == 0;
    }

    public static int CheckIntervalMs(bool calm)
    {
        return calm ? CalmCheckIntervalMs : DefaultCheckIntervalMs;
    }
}
