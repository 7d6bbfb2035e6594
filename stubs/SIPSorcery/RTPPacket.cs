// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>An RTP packet (RFC 3550): fixed header, optional extension, payload.</summary>
public class RTPPacket
{
    public RTPHeader Header { get; set; } = new();

    public byte[] Payload { get; set; } = [];

    public RTPPacket()
    {
    }

    /// <summary>
    /// Parses a packet as received (RFC 3550 §5.1): the 12-byte fixed header, the CSRC list,
    /// the header extension when X is set, then the payload less any padding. A truncated packet
    /// throws <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public RTPPacket(byte[] packet)
    {
        var span = packet.AsSpan();
        Header = new RTPHeader
        {
            Version = packet[0] >> 6,
            PaddingFlag = (packet[0] >> 5) & 1,
            HeaderExtensionFlag = (packet[0] >> 4) & 1,
            CSRCCount = packet[0] & 0x0F,
            MarkerBit = packet[1] >> 7,
            PayloadType = packet[1] & 0x7F,
            SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(span[2..]),
            Timestamp = BinaryPrimitives.ReadUInt32BigEndian(span[4..]),
            SyncSource = BinaryPrimitives.ReadUInt32BigEndian(span[8..12]),
        };

        // CSRC identifiers are skipped; nothing here reads them.
        int offset = 12 + 4 * Header.CSRCCount;
        if (Header.HeaderExtensionFlag == 1)
        {
            Header.ExtensionProfile = BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
            // The extension length counts 32-bit words after the 4-byte extension header.
            Header.ExtensionLength = BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 2)..]);
            offset += 4;
            Header.ExtensionPayload = packet[offset..(offset + Header.ExtensionLength * 4)];
            offset += Header.ExtensionLength * 4;
        }

        // With P set, the last byte counts the padding bytes, itself included.
        int padding = Header.PaddingFlag == 1 ? packet[^1] : 0;
        Payload = packet[offset..^padding];
        Header.PayloadSize = Payload.Length;
    }

    public ArraySegment<byte> GetPayloadSegment() => new(Payload);

    public int GetPayloadLength() => Payload.Length;

    /// <summary>A copy of the payload.</summary>
    public byte[] GetPayloadBytes() => Payload.ToArray();

    /// <summary>
    /// Reads a two-byte value from the one-byte-header extension element <paramref name="id"/>
    /// (RFC 8285 §4.2: profile 0xBEDE, each element an ID/length byte then length+1 bytes). False
    /// when there is no such extension block, no element with that id, or the element is not two
    /// bytes long.
    /// </summary>
    public bool TryGetOneByteExtensionUInt16(int id, out ushort value)
    {
        value = 0;
        var ext = Header.ExtensionPayload;
        if (Header.HeaderExtensionFlag != 1 || Header.ExtensionProfile != 0xBEDE || ext is null)
            return false;
        int i = 0;
        while (i < ext.Length)
        {
            int elementId = ext[i] >> 4;
            // A zero byte is padding; ID 15 stops the parse (RFC 8285 §4.2).
            if (elementId == 0) { i++; continue; }
            if (elementId == 15) return false;
            int length = (ext[i] & 0x0F) + 1;
            if (i + 1 + length > ext.Length) return false;
            if (elementId == id)
            {
                if (length != 2) return false;
                value = BinaryPrimitives.ReadUInt16BigEndian(ext.AsSpan(i + 1));
                return true;
            }
            i += 1 + length;
        }
        return false;
    }
}

/// <summary>RTP header fields (RFC 3550 §5.1); flags are 0 or 1.</summary>
public class RTPHeader
{
    public int Version { get; set; } = 2;

    public int PaddingFlag { get; set; }

    public int HeaderExtensionFlag { get; set; }

    public int CSRCCount { get; set; }

    public int MarkerBit { get; set; }

    public int PayloadType { get; set; }

    public ushort SequenceNumber { get; set; }

    public uint Timestamp { get; set; }

    public uint SyncSource { get; set; }

    public ushort ExtensionProfile { get; set; }

    /// <summary>Length of the extension in 32-bit words.</summary>
    public ushort ExtensionLength { get; set; }

    public byte[]? ExtensionPayload { get; set; }

    public int PayloadSize { get; set; }

    public DateTime ReceivedTime { get; set; }
}
