/*
 * Estimates how many RTP packets a NAL of a given length needs under a 1000-byte payload limit.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

public static class H264RtpPacketization
{
    public const int MaxRtpPayloadBytes = 1000;
    public const int FuAHeaderBytes = 2;
    public const int MaxFuFragmentDataBytes = MaxRtpPayloadBytes - FuAHeaderBytes;

    public static int ExpectedPacketCountForNal(int nalLength)
    {
        if (nalLength <= 0) return 0;
        if (nalLength <= MaxRtpPayloadBytes) return 1;
        // Ceiling of (n - 1) / 998, with the first byte not counted as fragment data: 1001 gives
        // 2, 1997 gives 2 and 1998 gives 3.
        return (nalLength - 1 + MaxFuFragmentDataBytes - 1) / MaxFuFragmentDataBytes;
    }
}
