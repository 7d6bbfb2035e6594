using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace NortaRel.Tests.Network;

/// <summary>
/// A STUN server on two loopback sockets (primary and "other"). It reports the given mapping,
/// or the real source when none is given; a CHANGE-REQUEST is answered from the other socket
/// when allowed and dropped otherwise, unless the server advertises no other address, in
/// which case it ignores the request's flags as an RFC 5389-only server does.
/// </summary>
internal sealed class StunResponder : IDisposable
{
    private readonly UdpClient _main = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpClient _other = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint? _mapped;
    private readonly bool _advertiseOther, _answerChangeBoth, _answerChangePort, _corruptTransaction;

    public StunResponder(IPEndPoint? mapped, bool advertiseOther, bool answerChangeBoth, bool answerChangePort, bool corruptTransaction = false)
    {
        (_mapped, _advertiseOther, _answerChangeBoth, _answerChangePort, _corruptTransaction) =
            (mapped, advertiseOther, answerChangeBoth, answerChangePort, corruptTransaction);
        // The serving loops run until Dispose closes the sockets, which ends the receive with an
        // exception.
        _ = Task.Run(() => Serve(_main));
        _ = Task.Run(() => Serve(_other));
    }

    public IPEndPoint Endpoint => (IPEndPoint)_main.Client.LocalEndPoint!;
    private int _requests;
    /// <summary>The requests received on either socket.</summary>
    public int Requests => Volatile.Read(ref _requests);
    private IPEndPoint OtherEndpoint => (IPEndPoint)_other.Client.LocalEndPoint!;

    private async Task Serve(UdpClient socket)
    {
        while (true)
        {
            UdpReceiveResult request;
            try { request = await socket.ReceiveAsync(); }
            catch (Exception) { return; }
            Interlocked.Increment(ref _requests);
            var b = request.Buffer;
            // CHANGE-REQUEST is only read when it is the first attribute, at offset 20. Its flags
            // are at 24.
            uint flags = b.Length >= 28 && BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(20)) == 0x0003
                ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(24))
                : 0;
            var from = socket;
            // Without an advertised other address, the flags are ignored and the primary socket
            // answers.
            if (flags != 0 && _advertiseOther)
            {
                // Flag 4 asks for a changed IP and otherwise only the port changes. Both sockets
                // are on loopback, so the other socket stands in for either change.
                bool allowed = (flags & 4) != 0 ? _answerChangeBoth : _answerChangePort;
                if (!allowed) continue;
                from = _other;
            }
            var reply = Response(b, _mapped ?? request.RemoteEndPoint);
            try { await from.SendAsync(reply, request.RemoteEndPoint); }
            catch (Exception) { return; }
        }
    }

    private byte[] Response(byte[] request, IPEndPoint mapped)
    {
        // 20-byte header, then XOR-MAPPED-ADDRESS (12), plus OTHER-ADDRESS (12) when advertised.
        var reply = new byte[20 + 12 + (_advertiseOther ? 12 : 0)];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(reply.Length - 20));
        request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
        // Flipping the last transaction id byte makes the reply unmatchable.
        if (_corruptTransaction) reply[19] ^= 0xFF;
        WriteAddress(reply.AsSpan(20), 0x0020, mapped, xor: true);
        // OTHER-ADDRESS is written without XOR.
        if (_advertiseOther) WriteAddress(reply.AsSpan(32), 0x802C, OtherEndpoint, xor: false);
        return reply;
    }

    private static void WriteAddress(Span<byte> at, ushort type, IPEndPoint ep, bool xor)
    {
        BinaryPrimitives.WriteUInt16BigEndian(at, type);
        BinaryPrimitives.WriteUInt16BigEndian(at[2..], 8);
        // Family 1 is IPv4; byte 4 stays zero as reserved. Only the first four address bytes are
        // written.
        at[5] = 1;
        // The port is XORed with the top 16 bits of the magic cookie, and the address with the
        // whole cookie.
        BinaryPrimitives.WriteUInt16BigEndian(at[6..], (ushort)(ep.Port ^ (xor ? 0x2112 : 0)));
        var address = ep.Address.GetAddressBytes();
        uint value = BinaryPrimitives.ReadUInt32BigEndian(address) ^ (xor ? 0x2112A442u : 0);
        BinaryPrimitives.WriteUInt32BigEndian(at[8..], value);
    }

    public void Dispose()
    {
        _main.Dispose();
        _other.Dispose();
    }
}
