// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>A reception report block (RFC 3550 §6.4.1): loss, jitter and LSR/DLSR for one source.</summary>
public class ReceptionReportSample
{
    public const int PAYLOAD_SIZE = 24;

    public uint SSRC { get; set; }

    /// <summary>Fraction of packets lost since the last report, in 1/256.</summary>
    public byte FractionLost { get; set; }

    /// <summary>Cumulative packets lost (24-bit signed).</summary>
    public int PacketsLost { get; set; }

    public uint ExtendedHighestSequenceNumber { get; set; }

    /// <summary>Interarrival jitter in RTP timestamp units.</summary>
    public uint Jitter { get; set; }

    /// <summary>Middle 32 bits of the NTP time of the last sender report received (LSR).</summary>
    public uint LastSenderReportTimestamp { get; set; }

    /// <summary>Delay since that sender report, in 1/65536 s (DLSR).</summary>
    public uint DelaySinceLastSenderReport { get; set; }

    public ReceptionReportSample()
    {
    }

    public ReceptionReportSample(ReadOnlySpan<byte> block)
    {
        SSRC = BinaryPrimitives.ReadUInt32BigEndian(block);
        FractionLost = block[4];
        // Sign-extend the 24-bit cumulative loss.
        PacketsLost = (block[5] << 16 | block[6] << 8 | block[7]) << 8 >> 8;
        ExtendedHighestSequenceNumber = BinaryPrimitives.ReadUInt32BigEndian(block[8..]);
        Jitter = BinaryPrimitives.ReadUInt32BigEndian(block[12..]);
        LastSenderReportTimestamp = BinaryPrimitives.ReadUInt32BigEndian(block[16..]);
        DelaySinceLastSenderReport = BinaryPrimitives.ReadUInt32BigEndian(block[20..]);
    }

    public void WriteTo(Span<byte> block)
    {
        BinaryPrimitives.WriteUInt32BigEndian(block, SSRC);
        block[4] = FractionLost;
        block[5] = (byte)(PacketsLost >> 16);
        block[6] = (byte)(PacketsLost >> 8);
        block[7] = (byte)PacketsLost;
        BinaryPrimitives.WriteUInt32BigEndian(block[8..], ExtendedHighestSequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(block[12..], Jitter);
        BinaryPrimitives.WriteUInt32BigEndian(block[16..], LastSenderReportTimestamp);
        BinaryPrimitives.WriteUInt32BigEndian(block[20..], DelaySinceLastSenderReport);
    }

    internal static List<ReceptionReportSample> ReadBlocks(ReadOnlySpan<byte> blocks, int count)
    {
        var list = new List<ReceptionReportSample>(count);
        for (int i = 0; i < count; i++)
            list.Add(new ReceptionReportSample(blocks.Slice(i * PAYLOAD_SIZE, PAYLOAD_SIZE)));
        return list;
    }
}

/// <summary>A receiver report (RFC 3550 §6.4.2).</summary>
public class RTCPReceiverReport
{
    public uint SSRC { get; set; }

    public List<ReceptionReportSample> ReceptionReports { get; set; } = new();

    public RTCPReceiverReport(uint ssrc, List<ReceptionReportSample>? receptionReports = null)
    {
        SSRC = ssrc;
        ReceptionReports = receptionReports ?? new();
    }

    /// <summary>Parses the RR packet at the start of <paramref name="packet"/>.</summary>
    public RTCPReceiverReport(ReadOnlySpan<byte> packet)
    {
        var header = new RTCPHeader(packet);
        SSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        ReceptionReports = ReceptionReportSample.ReadBlocks(packet[8..], header.ReceptionReportCount);
    }

    public byte[] GetBytes()
    {
        var buffer = new byte[8 + ReceptionReports.Count * ReceptionReportSample.PAYLOAD_SIZE];
        new RTCPHeader(RTCPReportTypesEnum.RR, ReceptionReports.Count).WriteTo(buffer, buffer.Length);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(4), SSRC);
        for (int i = 0; i < ReceptionReports.Count; i++)
            ReceptionReports[i].WriteTo(buffer.AsSpan(8 + i * ReceptionReportSample.PAYLOAD_SIZE));
        return buffer;
    }
}

/// <summary>A sender report (RFC 3550 §6.4.1): sender info and reception report blocks.</summary>
public class RTCPSenderReport
{
    public uint SSRC { get; set; }

    /// <summary>The 64-bit NTP time the report was sent at.</summary>
    public ulong NtpTimestamp { get; set; }

    public uint RtpTimestamp { get; set; }

    public uint PacketCount { get; set; }

    public uint OctetCount { get; set; }

    public List<ReceptionReportSample> ReceptionReports { get; set; } = new();

    public RTCPSenderReport(uint ssrc, ulong ntpTimestamp, uint rtpTimestamp, uint packetCount, uint octetCount,
        List<ReceptionReportSample>? receptionReports = null)
    {
        SSRC = ssrc;
        NtpTimestamp = ntpTimestamp;
        RtpTimestamp = rtpTimestamp;
        PacketCount = packetCount;
        OctetCount = octetCount;
        ReceptionReports = receptionReports ?? new();
    }

    /// <summary>Parses the SR packet at the start of <paramref name="packet"/>.</summary>
    public RTCPSenderReport(ReadOnlySpan<byte> packet)
    {
        var header = new RTCPHeader(packet);
        SSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        NtpTimestamp = BinaryPrimitives.ReadUInt64BigEndian(packet[8..]);
        RtpTimestamp = BinaryPrimitives.ReadUInt32BigEndian(packet[16..]);
        PacketCount = BinaryPrimitives.ReadUInt32BigEndian(packet[20..]);
        OctetCount = BinaryPrimitives.ReadUInt32BigEndian(packet[24..]);
        ReceptionReports = ReceptionReportSample.ReadBlocks(packet[28..], header.ReceptionReportCount);
    }

    public byte[] GetBytes()
    {
        var buffer = new byte[28 + ReceptionReports.Count * ReceptionReportSample.PAYLOAD_SIZE];
        new RTCPHeader(RTCPReportTypesEnum.SR, ReceptionReports.Count).WriteTo(buffer, buffer.Length);
        var span = buffer.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], SSRC);
        BinaryPrimitives.WriteUInt64BigEndian(span[8..], NtpTimestamp);
        BinaryPrimitives.WriteUInt32BigEndian(span[16..], RtpTimestamp);
        BinaryPrimitives.WriteUInt32BigEndian(span[20..], PacketCount);
        BinaryPrimitives.WriteUInt32BigEndian(span[24..], OctetCount);
        for (int i = 0; i < ReceptionReports.Count; i++)
            ReceptionReports[i].WriteTo(span[(28 + i * ReceptionReportSample.PAYLOAD_SIZE)..]);
        return buffer;
    }
}

/// <summary>RTCP timing helpers.</summary>
public static class RTCPSession
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The 64-bit NTP timestamp (RFC 5905: seconds since 1900 UTC in 32.32 fixed point) of <paramref name="time"/>.</summary>
    public static ulong DateTimeToNtpTimestamp(DateTime time)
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
