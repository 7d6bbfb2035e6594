using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NortaRel.Core;

namespace NortaRel.Network.Nat;

/// <summary>
/// NAT-PMP (RFC 6886) port mapping on the local router: opens, refreshes or (lifetime 0) deletes
/// a mapping of a local UDP or TCP port, and asks the router for its public address.
/// </summary>
internal static class NatPmpService
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    private const byte OpExternalAddress = 0;
    private const byte OpMapUdp = 1;
    private const byte OpMapTcp = 2;
    private const byte ResponseBit = 0x80;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    internal static Task<NatPortMapping.Result> TryMapUdpAsync(int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => TryMapAsync(ProtocolType.Udp, localPort, externalPort, lifetimeSeconds, ct);

    internal static Task<NatPortMapping.Result> TryMapTcpAsync(int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => TryMapAsync(ProtocolType.Tcp, localPort, externalPort, lifetimeSeconds, ct);

    private static Task<NatPortMapping.Result> TryMapAsync(
        ProtocolType protocol, int localPort, int externalPort, int lifetimeSeconds, CancellationToken ct)
        => NatGatewayUdp.MapOnGatewayAsync("NAT-PMP",
            (local, server) => TryMapAsync(local, server, protocol, localPort, externalPort, lifetimeSeconds, ct));

    /// <summary>
    /// Sends a mapping request to <paramref name="server"/>; on success also asks for the public
    /// address, which the mapping reply does not carry.
    /// </summary>
    internal static async Task<NatPortMapping.Result> TryMapAsync(
        IPAddress local, IPEndPoint server, ProtocolType protocol, int localPort, int externalPort,
        int lifetimeSeconds, CancellationToken ct)
    {
        byte op = protocol == ProtocolType.Tcp ? OpMapTcp : OpMapUdp;
        // A delete names no external port (RFC 6886 §3.4).
        int suggested = lifetimeSeconds <= 0 ? 0 : externalPort;
        var request = BuildMapRequest(op, localPort, suggested, (uint)Math.Max(0, lifetimeSeconds));
        var reply = await NatGatewayUdp.ExchangeAsync(local, server, request,
            r => r.Length >= 16 && r[0] == 0 && r[1] == (ResponseBit | op)
                 && BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(8)) == (ushort)localPort,
            ct).ConfigureAwait(false);
        if (reply is null)
        {
            Log($"NAT-PMP: sem resposta de {server} ({protocol} {localPort})");
            return new NatPortMapping.Result(false, "NAT-PMP", 0, null);
        }
        var parsed = ParseMapResponse(reply);
        if (parsed.ResultCode != 0)
        {
            Log($"NAT-PMP: mapping {protocol} {localPort} recusado result={parsed.ResultCode}");
            return new NatPortMapping.Result(false, "NAT-PMP", 0, null);
        }
        IPAddress? externalIp = null;
        if (lifetimeSeconds > 0)
        {
            var addressReply = await NatGatewayUdp.ExchangeAsync(local, server, new byte[] { 0, OpExternalAddress },
                r => r.Length >= 12 && r[0] == 0 && r[1] == ResponseBit, ct).ConfigureAwait(false);
            if (addressReply is not null && BinaryPrimitives.ReadUInt16BigEndian(addressReply.AsSpan(2)) == 0)
                externalIp = new IPAddress(addressReply.AsSpan(8, 4));
        }
        Log($"NAT-PMP: mapping {protocol} {localPort} -> {externalIp}:{parsed.ExternalPort} lifetime={parsed.LifetimeSeconds}s");
        return new NatPortMapping.Result(true, "NAT-PMP", parsed.ExternalPort, externalIp);
    }

    /// <summary>
    /// 12-byte request: version 0, opcode (1 UDP, 2 TCP), two reserved bytes, internal port,
    /// suggested external port, requested lifetime in seconds.
    /// </summary>
    internal static byte[] BuildMapRequest(byte opcode, int internalPort, int suggestedExternalPort, uint lifetimeSeconds)
    {
        var b = new byte[12];
        b[1] = opcode;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(6), (ushort)Math.Max(0, suggestedExternalPort));
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), lifetimeSeconds);
        return b;
    }

    /// <summary>
    /// 16-byte reply: version, 128 + opcode, result code, seconds since epoch, internal port,
    /// mapped external port, granted lifetime.
    /// </summary>
    internal static (ushort ResultCode, int InternalPort, int ExternalPort, uint LifetimeSeconds) ParseMapResponse(byte[] reply)
        => (BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2)),
            BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(8)),
            BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(10)),
            BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(12)));
}
