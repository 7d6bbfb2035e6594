namespace NortaRel.Core;

public static class KeyframeEscalationPolicy
{
    public const int RtcpAttemptsBeforeControlChannel = 1;
    public const int ControlChannelCooldownMs = 3_000;
    public const int MaxRtcpPliWithoutDecode = 4;

    public static bool ShouldUseControlChannel(
        int rtcpAttemptsSinceDecode,
        bool controlChannelOpen,
        long msSinceLastControlRequest)
    {
        if (!controlChannelOpen)
        {
            return false;
        }
        // With the threshold at 1, at least one RTCP attempt must fail before the control channel
        // is used.
        if (rtcpAttemptsSinceDecode < RtcpAttemptsBeforeControlChannel)
        {
            return false;
        }
        // A negative elapsed time means no earlier control request, so no cooldown applies.
        if (msSinceLastControlRequest < 0)
        {
            return true;
        }
        return msSinceLastControlRequest >= ControlChannelCooldownMs;
    }

    /// <summary>
    /// After bounded local PLI retries, stop adding more RTCP traffic and let the control channel
    /// request carry the recovery burst — or let escalation tick logic wait.
    /// </summary>
    public static bool ShouldSendRtcpPli(int rtcpAttemptsAlready, bool alreadyAskedControl)
    {
        // Once the control channel has been asked, RTCP PLIs stop regardless of attempt count.
        if (alreadyAskedControl)
        {
            return false;
        }
        // Allows attempts 0 through 3, so at most four PLIs without a decode.
        return rtcpAttemptsAlready < MaxRtcpPliWithoutDecode;
    }
}
