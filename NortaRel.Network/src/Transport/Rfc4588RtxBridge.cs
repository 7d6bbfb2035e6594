using System.Buffers.Binary;
using SIPSorcery.Net;

namespace NortaRel.Network.Transport;

/// <summary>
/// Unwrapper minimo de RTP para RFC 4588 (RTX SSRC-multiplexado). Converte o payload do canal RTX (PT 101) de volta em pacote de midia PT 100 com seq original, antes de entrar no pipeline de midia da sessao.
/// </summary>
public sealed class Rfc4588RtxBridge : IVideoRtxBridge
{
    public const int PrimaryPayloadType = 100;
    public const int RtxPayloadType = 101;
    private uint _primaryMediaSsrc;
    private long _recoveredPackets;
    private long _invalidPackets;

    public long RecoveredPackets => Interlocked.Read(ref _recoveredPackets);
    public long InvalidPackets => Interlocked.Read(ref _invalidPackets);
    public uint PrimaryMediaSsrc => Volatile.Read(ref _primaryMediaSsrc);

    public bool IsRtxPayloadType(int payloadType) => payloadType == RtxPayloadType;

    public void ObserveMediaPacket(RTPPacket mediaPacket)
    {
        if (mediaPacket?.Header is not { } header || header.PayloadType != PrimaryPayloadType)
            return;
        var ssrc = header.SyncSource;
        // SSRC 0 is kept as the "not yet learned" marker, so a zero SSRC never overwrites it.
        if (ssrc != 0)
            Volatile.Write(ref _primaryMediaSsrc, ssrc);
    }

    public RTPPacket? UnwrapRtxPacket(RTPPacket rtxPacket)
    {
        if (rtxPacket?.Header is null || rtxPacket.Header.PayloadType != RtxPayloadType)
            return null;
        // RFC 4588 §4: payload RTX começa com o OSN de 16-bit big-endian, seguido do payload original.
        var segment = rtxPacket.GetPayloadSegment();
        var ssrc = Volatile.Read(ref _primaryMediaSsrc);
        // Needs the 2-byte OSN plus at least one payload byte, and a primary SSRC already learned;
        // otherwise the packet is counted as invalid.
        if (segment.Count < 3 || segment.Array is null || ssrc == 0)
        {
            Interlocked.Increment(ref _invalidPackets);
            return null;
        }
        // OSN is the first two bytes, big-endian; e.g. bytes 0x01 0x2C give sequence 300.
        var osn = BinaryPrimitives.ReadUInt16BigEndian(segment.Array.AsSpan(segment.Offset, 2));
        // The payload is copied rather than referenced, so the recovered packet does not share the
        // RTX packet's buffer.
        var payloadLength = segment.Count - 2;
        var payload = new byte[payloadLength];
        Buffer.BlockCopy(segment.Array, segment.Offset + 2, payload, 0, payloadLength);

        // Reconstroi header de midia a partir do RTX; o SSRC de midia foi aprendido em ObserveMediaPacket.
        var header = new RTPHeader
        {
            Version = 2,
            MarkerBit = rtxPacket.Header.MarkerBit,
            PayloadType = PrimaryPayloadType,
            SequenceNumber = osn,
            Timestamp = rtxPacket.Header.Timestamp,
            SyncSource = ssrc,
            PayloadSize = payloadLength,
            ReceivedTime = rtxPacket.Header.ReceivedTime,
            HeaderExtensionFlag = rtxPacket.Header.HeaderExtensionFlag,
            ExtensionProfile = rtxPacket.Header.ExtensionProfile,
            ExtensionLength = rtxPacket.Header.ExtensionLength,
            ExtensionPayload = rtxPacket.Header.ExtensionPayload
        };
        // The recovered count rises only when a packet is actually rebuilt.
        var media = new RTPPacket { Header = header, Payload = payload };
        Interlocked.Increment(ref _recoveredPackets);
        return media;
    }
}
