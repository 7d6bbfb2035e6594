using System.Buffers.Binary;
using NortaRel.Network.Transport;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

public class Rfc4588RtxBridgeTests
{
    [Fact]
    public void UnwrapRestoresOriginalSequencePayloadAndMediaSsrc()
    {
        var bridge = new Rfc4588RtxBridge();
        // The media packet supplies the SSRC that is restored in the rebuilt packet.
        bridge.ObserveMediaPacket(Packet(100, 299, 0x1111, 0x00));

        // The first two payload bytes are the original sequence number, 0x012C = 300; the rest is
        // the original payload. Timestamp and marker come from the RTX packet.
        var media = bridge.UnwrapRtxPacket(Packet(101, 7, 0x2222, 0x01, 0x2C, 0xAA, 0xBB));

        Assert.NotNull(media);
        Assert.Equal((100, (ushort)300, 0x1111u, 90_000u, 1),
            (media.Header.PayloadType, media.Header.SequenceNumber, media.Header.SyncSource, media.Header.Timestamp, media.Header.MarkerBit));
        Assert.Equal(new byte[] { 0xAA, 0xBB }, media.Payload);
        Assert.Equal(1, bridge.RecoveredPackets);
    }

    [Theory]
    [InlineData(true, 100, 3, 0)]   // not the RTX payload type: passed over, not counted
    [InlineData(false, 101, 3, 1)]  // media SSRC not learned yet
    [InlineData(true, 101, 2, 1)]   // OSN with no payload after it
    public void UnwrapRejectsWhatItCannotRebuild(bool learnSsrc, int payloadType, int payloadLength, long invalid)
    {
        var bridge = new Rfc4588RtxBridge();
        if (learnSsrc)
            bridge.ObserveMediaPacket(Packet(100, 1, 0x1111, 0x00));

        Assert.Null(bridge.UnwrapRtxPacket(Packet(payloadType, 7, 0x2222, new byte[payloadLength])));
        // Only packets of the RTX payload type that cannot be rebuilt count as invalid.
        Assert.Equal(invalid, bridge.InvalidPackets);
        Assert.Equal(0, bridge.RecoveredPackets);
    }

    /// <summary>An RTP packet with the marker bit set, parsed from its wire bytes.</summary>
    private static RTPPacket Packet(int payloadType, ushort seq, uint ssrc, params byte[] payload)
    {
        var bytes = new byte[12 + payload.Length];
        // Version 2, no padding, extension or CSRCs, so the payload starts at byte 12.
        bytes[0] = 0x80;
        // Marker bit set, so the test can check that it is carried over.
        bytes[1] = (byte)(0x80 | payloadType);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), seq);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), 90_000);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), ssrc);
        payload.CopyTo(bytes, 12);
        return new RTPPacket(bytes);
    }
}
