using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NortaRel.Network.Nat;

/// <summary>
/// One STUN binding exchange (RFC 5389, with RFC 5780's CHANGE-REQUEST and OTHER-ADDRESS, and RFC
/// 3489's CHANGED-ADDRESS) over a socket the caller owns, so several exchanges share one local port
/// and therefore one NAT mapping.
/// </summary>
internal static class StunBinding
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort AttrMappedAddress = 0x0001;
    private const ushort AttrChangeRequest = 0x0003;
    private const ushort AttrChangedAddress = 0x0005;
    private const ushort AttrXorMappedAddress = 0x0020;
    private const ushort AttrOtherAddress = 0x802C;
    private const int RetransmitMs = 500;

    /// <summary>
    /// A binding answer: the public endpoint the server saw, the server's alternate endpoint when
    /// it has one, and where the answer came from.
    /// </summary>
    internal sealed record Response(IPEndPoint Mapped, IPEndPoint? OtherAddress, IPEndPoint Source);

    /// <summary>
    /// Sends a binding request to <paramref name="server"/> (resent every 500 ms) and waits up to
    /// <paramref name="timeoutMs"/> for the answer carrying its transaction id; null on timeout.
    /// With a change flag set, the server is asked to answer from its other IP and/or port.
    /// </summary>
    internal static async Task<Response?> RequestAsync(
        UdpClient udp, IPEndPoint server, bool changeIp, bool changePort, int timeoutMs, CancellationToken ct)
    {
        var request = BuildRequest(changeIp, changePort);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        var receive = ReceiveAsync(udp, request, timeout.Token);
        try
        {
            while (!receive.IsCompleted)
            {
                await udp.SendAsync(request, server, timeout.Token).ConfigureAwait(false);
                await Task.WhenAny(receive, Task.Delay(RetransmitMs, timeout.Token)).ConfigureAwait(false);
            }
            return await receive.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (SocketException)
        {
            // An ICMP port-unreachable surfaces here on some systems: no answer.
            return null;
        }
    }

    /// <summary>True when <paramref name="mapped"/> is this socket's own address and port (no NAT).</summary>
    internal static bool IsLocalEndpoint(UdpClient udp, IPEndPoint mapped)
    {
        if (udp.Client.LocalEndPoint is not IPEndPoint local || local.Port != mapped.Port)
            return false;
        if (!local.Address.Equals(IPAddress.Any)) return local.Address.Equals(mapped.Address);
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(mapped.Address));
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    internal static byte[] BuildRequest(bool changeIp, bool changePort)
    {
        bool change = changeIp || changePort;
        var request = new byte[20 + (change ? 8 : 0)];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)(change ? 8 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        RandomNumberGenerator.Fill(request.AsSpan(8, 12));
        if (change)
        {
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(20), AttrChangeRequest);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(22), 4);
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(24), (changeIp ? 4u : 0u) | (changePort ? 2u : 0u));
        }
        return request;
    }

    private static async Task<Response?> ReceiveAsync(UdpClient udp, byte[] request, CancellationToken ct)
    {
        while (true)
        {
            var reply = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            var parsed = Parse(reply.Buffer, request.AsSpan(8, 12), reply.RemoteEndPoint);
            if (parsed != null) return parsed;
        }
    }

    /// <summary>
    /// Reads a binding success answer to the given transaction; null for anything else (another
    /// transaction, an error answer, a truncated message, no mapped address).
    /// </summary>
    internal static Response? Parse(byte[] message, ReadOnlySpan<byte> transactionId, IPEndPoint source)
    {
        if (message.Length < 20
            || BinaryPrimitives.ReadUInt16BigEndian(message) != BindingSuccess
            || BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(4)) != MagicCookie
            || !message.AsSpan(8, 12).SequenceEqual(transactionId))
            return null;

        int end = Math.Min(message.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)));
        IPEndPoint? mapped = null, xorMapped = null, other = null;
        int pos = 20;
        while (pos + 4 <= end)
        {
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos));
            int len = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos + 2));
            if (pos + 4 + len > end) break;
            var value = message.AsSpan(pos + 4, len);
            switch (type)
            {
                case AttrXorMappedAddress: xorMapped = ReadAddress(value, message.AsSpan(4, 16)); break;
                case AttrMappedAddress: mapped = ReadAddress(value, default); break;
                case AttrOtherAddress:
                case AttrChangedAddress: other ??= ReadAddress(value, default); break;
            }
            // Attribute values are padded to a multiple of four bytes.
            pos += 4 + ((len + 3) & ~3);
        }

        var result = xorMapped ?? mapped;
        return result == null ? null : new Response(result, other, source);
    }

    /// <summary>
    /// MAPPED-ADDRESS layout (reserved, family, port, address); with <paramref name="xorKey"/> (magic
    /// cookie and transaction id) the port and address are XOR-ed as in XOR-MAPPED-ADDRESS.
    /// </summary>
    private static IPEndPoint? ReadAddress(ReadOnlySpan<byte> value, ReadOnlySpan<byte> xorKey)
    {
        if (value.Length < 8) return null;
        byte family = value[1];
        int addressLength = family == 1 ? 4 : family == 2 ? 16 : 0;
        if (addressLength == 0 || value.Length < 4 + addressLength) return null;
        var port = new byte[] { value[2], value[3] };
        var address = value.Slice(4, addressLength).ToArray();
        if (!xorKey.IsEmpty)
        {
            for (int i = 0; i < 2; i++) port[i] ^= xorKey[i];
            for (int i = 0; i < addressLength; i++) address[i] ^= xorKey[i];
        }
        return new IPEndPoint(new IPAddress(address), BinaryPrimitives.ReadUInt16BigEndian(port));
    }
}
