/*
 * A prepared incoming setup is reused only while its age lies between 0 and 25 s inclusive.
 */
namespace NortaRel.Core;

public static class IncomingPrewarmPolicy
{
    public const int MaxReuseAgeMs = 25000;

    public static bool ShouldReuse(long preparedAgeMs)
    {
        return preparedAgeMs >= 0 && preparedAgeMs <= MaxReuseAgeMs;
    }
}
