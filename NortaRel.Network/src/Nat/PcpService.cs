using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using NortaRel.Core;

namespace NortaRel.Network.Nat;

/// <summary>
/// PCP (RFC 6887) MAP requests to the local router: opens, refreshes or (lifetime 0) deletes a
/// mapping of a local UDP or TCP port.
/// </summary>
internal static class PcpService
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    private const byte Version = 2;
    private const byte OpcodeMap = 1;
    private const byte ResponseBit = 0x80;
    internal const int MessageLength = 60;

    /// <summary>
    /// One nonce for the whole process: the router only lets the holder of a mapping's nonce
    /// refresh or delete it (RFC 6887 §11.3), and the release runs after the session is gone.
    /// </summary>
    private static readonly byte[] Nonce = RandomNumberGenerator.GetBytes(12);

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    internal static Task<NatPortMapping.Result> TryMapUdpAsync(int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => TryMapAsync(ProtocolType.Udp, localPort, externalPort, lifetimeSeconds, ct);

    internal static Task<NatPortMapping.Result> TryMapTcpAsync(int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => TryMapAsync(ProtocolType.Tcp, localPort, externalPort, lifetimeSeconds, ct);

    private static Task<NatPortMapping.Result> TryMapAsync(
        ProtocolType protocol, int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => NatGatewayUdp.MapOnGatewayAsync("PCP",
            (local, server) => TryMapAsync(local, server, protocol, localPort, externalPort, lifetimeSeconds, ct));

    /// <summary>Sends a MAP request to <paramref name="server"/> and reads the granted mapping.</summary>
    internal static async Task<NatPortMapping.Result> TryMapAsync(
        IPAddress local, IPEndPoint server, ProtocolType protocol, int localPort, int externalPort,
        int lifetimeSeconds, CancellationToken ct)
    {
        var request = BuildMapRequest(local, protocol, localPort, externalPort, (uint)Math.Max(0, lifetimeSeconds), Nonce);
        var reply = await NatGatewayUdp.ExchangeAsync(local, server, request,
            // A NAT-PMP-only router answers a PCP request with a version 0 reply (RFC 6887 §9).
            r => (r.Length >= 2 && r[0] == 0)
                 || (r.Length >= MessageLength && r[1] == (ResponseBit | OpcodeMap) && r.AsSpan(24, 12).SequenceEqual(Nonce)),
            ct).ConfigureAwait(false);
        if (reply is null)
        {
            Log($"PCP: sem resposta de {server} ({protocol} {localPort})");
            return new NatPortMapping.Result(false, "PCP", 0, null);
        }
        if (reply[0] != Version)
        {
            Log($"PCP: {server} fala apenas NAT-PMP");
            return new NatPortMapping.Result(false, "PCP", 0, null);
        }
        var parsed = ParseMapResponse(reply);
        if (parsed.ResultCode != 0)
        {
            Log($"PCP: MAP {protocol} {localPort} recusado result={parsed.ResultCode}");
            return new NatPortMapping.Result(false, "PCP", 0, null);
        }
        Log($"PCP: MAP {protocol} {localPort} -> {parsed.ExternalIp}:{parsed.ExternalPort} lifetime={parsed.LifetimeSeconds}s");
        return new NatPortMapping.Result(true, "PCP", parsed.ExternalPort, parsed.ExternalIp);
    }

    /// <summary>
    /// MAP request: 24-byte common header (version 2, opcode MAP, lifetime, client address as an
    /// IPv4-mapped IPv6 address) and the 36-byte MAP body (nonce, protocol, internal port,
    /// suggested external port, suggested external address ::ffff:0.0.0.0 = no preference).
    /// </summary>
    internal static byte[] BuildMapRequest(
        IPAddress clientAddress, ProtocolType protocol, int internalPort, int suggestedExternalPort, uint lifetimeSeconds, byte[] nonce)
    {
        var b = new byte[MessageLength];
        b[0] = Version;
        b[1] = OpcodeMap;
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), lifetimeSeconds);
        clientAddress.MapToIPv6().GetAddressBytes().CopyTo(b, 8);
        nonce.AsSpan(0, 12).CopyTo(b.AsSpan(24));
        b[36] = (byte)(protocol == ProtocolType.Tcp ? 6 : 17);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(40), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(42), (ushort)Math.Max(0, suggestedExternalPort));
        IPAddress.Any.MapToIPv6().GetAddressBytes().CopyTo(b, 44);
        return b;
    }

    /// <summary>
    /// Reads a MAP response: result code (byte 3), granted lifetime, assigned external port and
    /// address (an IPv4-mapped address is returned as IPv4).
    /// </summary>
    internal static (byte ResultCode, uint LifetimeSeconds, int ExternalPort, IPAddress ExternalIp) ParseMapResponse(byte[] reply)
    {
        byte result = reply[3];
        uint lifetime = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(4));
        int port = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(42));
        var ip = new IPAddress(reply.AsSpan(44, 16));
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return (result, lifetime, port, ip);
    }
}
