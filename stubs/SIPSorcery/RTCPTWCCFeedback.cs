// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>Status symbol of one packet in TWCC feedback.</summary>
public enum TWCCPacketStatusType : byte
{
    NotReceived = 0,
    /// <summary>Received; the receive delta fits one unsigned byte (0 to 63.75 ms).</summary>
    ReceivedSmallDelta = 1,
    /// <summary>Received; the receive delta takes two signed bytes.</summary>
    ReceivedLargeDelta = 2,
}

/// <summary>One packet of TWCC feedback: its status and, if received, its receive delta.</summary>
public class TWCCPacketStatus
{
    public TWCCPacketStatusType Status { get; set; }

    /// <summary>
    /// Receive time relative to the previous received packet (the reference time for the first),
    /// in 250 µs units; 0 for packets not received.
    /// </summary>
    public int Delta { get; set; }
}

/// <summary>
/// Transport-wide congestion control feedback (draft-holmer-rmcat-transport-wide-cc-extensions-01
/// §3.1): an RTPFB packet with FMT 15 listing, from a base transport sequence number, whether each
/// packet arrived and when.
/// </summary>
public class RTCPTWCCFeedback
{
    public RTCPHeader Header { get; } = new(RTCPReportTypesEnum.RTPFB, (int)RTCPFeedbackTypesEnum.TWCC);

    public uint SenderSSRC { get; set; }

    public uint MediaSSRC { get; set; }

    /// <summary>Transport sequence number of the first packet listed.</summary>
    public ushort BaseSequenceNumber { get; set; }

    /// <summary>Number of packets listed.</summary>
    public ushort PacketStatusCount { get; set; }

    /// <summary>24-bit signed reference time, in multiples of 64 ms.</summary>
    public int ReferenceTime { get; set; }

    /// <summary>Feedback packet counter, to tell lost feedback apart.</summary>
    public byte FeedbackPacketCount { get; set; }

    /// <summary>One entry per packet from <see cref="BaseSequenceNumber"/> on.</summary>
    public List<TWCCPacketStatus> PacketStatuses { get; set; } = new();

    public RTCPTWCCFeedback()
    {
    }

    /// <summary>Parses the TWCC feedback packet at the start of <paramref name="packet"/>.</summary>
    /// <exception cref="ArgumentException">The packet ends before its statuses or deltas do.</exception>
    public RTCPTWCCFeedback(ReadOnlySpan<byte> packet)
    {
        Header = new RTCPHeader(packet);
        int end = Math.Min(packet.Length, (Header.Length + 1) * 4);
        if (end < 20)
            throw new ArgumentException("TWCC feedback shorter than its fixed part", nameof(packet));
        SenderSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        MediaSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);
        BaseSequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(packet[12..]);
        PacketStatusCount = BinaryPrimitives.ReadUInt16BigEndian(packet[14..]);
        // Sign-extend the 24-bit reference time.
        ReferenceTime = (packet[16] << 16 | packet[17] << 8 | packet[18]) << 8 >> 8;
        FeedbackPacketCount = packet[19];

        int offset = 20;
        var symbols = new List<TWCCPacketStatusType>(PacketStatusCount);
        while (symbols.Count < PacketStatusCount)
        {
            if (offset + 2 > end)
                throw new ArgumentException("TWCC feedback ends inside its packet chunks", nameof(packet));
            ushort chunk = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            offset += 2;
            if ((chunk & 0x8000) == 0)
            {
                // Run length chunk: a 2-bit symbol repeated a 13-bit count of times.
                var symbol = (TWCCPacketStatusType)((chunk >> 13) & 0x3);
                int run = chunk & 0x1FFF;
                for (int i = 0; i < run && symbols.Count < PacketStatusCount; i++)
                    symbols.Add(symbol);
            }
            else if ((chunk & 0x4000) == 0)
            {
                // Status vector chunk of fourteen 1-bit symbols.
                for (int i = 13; i >= 0 && symbols.Count < PacketStatusCount; i--)
                    symbols.Add((TWCCPacketStatusType)((chunk >> i) & 0x1));
            }
            else
            {
                // Status vector chunk of seven 2-bit symbols.
                for (int i = 6; i >= 0 && symbols.Count < PacketStatusCount; i--)
                    symbols.Add((TWCCPacketStatusType)((chunk >> (2 * i)) & 0x3));
            }
        }

        foreach (var symbol in symbols)
        {
            var status = new TWCCPacketStatus { Status = symbol };
            if (symbol == TWCCPacketStatusType.ReceivedSmallDelta)
            {
                if (offset + 1 > end)
                    throw new ArgumentException("TWCC feedback ends inside its receive deltas", nameof(packet));
                status.Delta = packet[offset];
                offset += 1;
            }
            else if (symbol == TWCCPacketStatusType.ReceivedLargeDelta)
            {
                if (offset + 2 > end)
                    throw new ArgumentException("TWCC feedback ends inside its receive deltas", nameof(packet));
                status.Delta = BinaryPrimitives.ReadInt16BigEndian(packet[offset..]);
                offset += 2;
            }
            PacketStatuses.Add(status);
        }
    }

    /// <summary>
    /// Serializes the packet: statuses as 2-bit status vector chunks, then the receive deltas, then
    /// zero padding to a 32-bit boundary. <see cref="PacketStatusCount"/> is taken from
    /// <see cref="PacketStatuses"/>.
    /// </summary>
    public byte[] GetBytes()
    {
        PacketStatusCount = (ushort)PacketStatuses.Count;
        int chunks = (PacketStatuses.Count + 6) / 7;
        int deltaBytes = 0;
        foreach (var s in PacketStatuses)
            deltaBytes += s.Status switch
            {
                TWCCPacketStatusType.ReceivedSmallDelta => 1,
                TWCCPacketStatusType.ReceivedLargeDelta => 2,
                _ => 0,
            };
        int length = 20 + chunks * 2 + deltaBytes;
        var buffer = new byte[(length + 3) / 4 * 4];
        var span = buffer.AsSpan();
        Header.WriteTo(span, buffer.Length);
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], SenderSSRC);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], MediaSSRC);
        BinaryPrimitives.WriteUInt16BigEndian(span[12..], BaseSequenceNumber);
        BinaryPrimitives.WriteUInt16BigEndian(span[14..], PacketStatusCount);
        span[16] = (byte)(ReferenceTime >> 16);
        span[17] = (byte)(ReferenceTime >> 8);
        span[18] = (byte)ReferenceTime;
        span[19] = FeedbackPacketCount;

        int offset = 20;
        for (int c = 0; c < chunks; c++)
        {
            // T=1, S=1: seven 2-bit symbols; a short last chunk is padded with "not received".
            ushort chunk = 0xC000;
            for (int i = 0; i < 7; i++)
            {
                int index = c * 7 + i;
                int symbol = index < PacketStatuses.Count ? (int)PacketStatuses[index].Status & 0x3 : 0;
                chunk |= (ushort)(symbol << (2 * (6 - i)));
            }
            BinaryPrimitives.WriteUInt16BigEndian(span[offset..], chunk);
            offset += 2;
        }

        foreach (var s in PacketStatuses)
        {
            if (s.Status == TWCCPacketStatusType.ReceivedSmallDelta)
            {
                span[offset++] = (byte)s.Delta;
            }
            else if (s.Status == TWCCPacketStatusType.ReceivedLargeDelta)
            {
                BinaryPrimitives.WriteInt16BigEndian(span[offset..], (short)s.Delta);
                offset += 2;
            }
        }
        return buffer;
    }
}
