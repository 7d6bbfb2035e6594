// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>A reception report block (RFC 3550 §6.4.1): loss, jitter and LSR/DLSR for one source.</summary>
public class ReceptionReportSample
{
    /// <summary>Fraction of packets lost since the last report, in 1/256.</summary>
    public byte FractionLost { get; set; }

    /// <summary>Interarrival jitter in RTP timestamp units.</summary>
    public uint Jitter { get; set; }

    /// <summary>Middle 32 bits of the NTP time of the last sender report received (LSR).</summary>
    public uint LastSenderReportTimestamp { get; set; }

    /// <summary>Delay since that sender report, in 1/65536 s (DLSR).</summary>
    public uint DelaySinceLastSenderReport { get; set; }
}

/// <summary>A receiver report (RFC 3550 §6.4.2): its reception report blocks.</summary>
public class RTCPReceiverReport
{
    public List<ReceptionReportSample> ReceptionReports { get; } = new();
}

/// <summary>A sender report (RFC 3550 §6.4.1): its reception report blocks.</summary>
public class RTCPSenderReport
{
    public List<ReceptionReportSample> ReceptionReports { get; } = new();
}

/// <summary>RTCP timing helpers.</summary>
public static class RTCPSession
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The 64-bit NTP timestamp (RFC 5905: seconds since 1900 UTC in 32.32 fixed point) of <paramref name="time"/>.</summary>
    private static ulong DateTimeToNtpTimestamp(DateTime time)
    {
        var ticks = (time.Kind == DateTimeKind.Unspecified ? time : time.ToUniversalTime()).Ticks - NtpEpoch.Ticks;
        ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
        ulong fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x1_0000_0000UL / TimeSpan.TicksPerSecond;
        return seconds << 32 | fraction;
    }

    /// <summary>The middle 32 bits of the NTP timestamp (16.16 seconds), as LSR and DLSR use them.</summary>
    public static uint DateTimeToNtpTimestamp32(DateTime time) =>
        (uint)(DateTimeToNtpTimestamp(time) >> 16);
}
