using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NortaRel.Network.Nat;

namespace NortaRel.Tests.Network;

/// <summary>PCP and NAT-PMP against a UDP "router" on 127.0.0.1.</summary>
public class PcpNatPmpTests
{
    /// <summary>Answers the first request with what <paramref name="reply"/> builds from it.</summary>
    private static (IPEndPoint Server, Task<byte[]> Request) StartRouter(Func<byte[], byte[]?> reply, int answers = 1)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = (IPEndPoint)udp.Client.LocalEndPoint!;
        // Requests are served in order, and only the first one is returned to the test. The socket
        // closes after the last answer.
        var first = Task.Run(async () =>
        {
            using (udp)
            {
                byte[]? firstRequest = null;
                for (int i = 0; i < answers; i++)
                {
                    // The bounded wait keeps a missing request from hanging the test.
                    var request = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                    firstRequest ??= request.Buffer;
                    var answer = reply(request.Buffer);
                    if (answer != null) await udp.SendAsync(answer, request.RemoteEndPoint);
                }
                return firstRequest!;
            }
        });
        return (server, first);
    }

    [Fact]
    public async Task PcpMapRequestIsEncodedAndTheGrantedMappingRead()
    {
        var (server, requestTask) = StartRouter(request =>
        {
            // PCP MAP response: a 24-byte header plus 36 bytes of MAP data. It carries version 2,
            // the response bit with opcode MAP, result 0 and a lifetime of 3600.
            var r = new byte[60];
            r[0] = 2; r[1] = 0x81; r[3] = 0;
            BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(4), 3600);
            // The client matches the response by the echoed nonce; protocol and internal port are
            // echoed too.
            request.AsSpan(24, 12).CopyTo(r.AsSpan(24));      // nonce echoed
            r[36] = request[36];
            request.AsSpan(40, 2).CopyTo(r.AsSpan(40));
            BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(42), 61000);
            // The external address goes on the wire as IPv4-mapped IPv6.
            IPAddress.Parse("203.0.113.7").MapToIPv6().GetAddressBytes().CopyTo(r, 44);
            return r;
        });

        var result = await PcpService.TryMapAsync(IPAddress.Loopback, server, ProtocolType.Udp, 50000, 50000, 7200, CancellationToken.None);
        var request = await requestTask;

        // The granted port (61000) and address are what the client reports, not what it asked for.
        Assert.Equal(new NatPortMapping.Result(true, "PCP", 61000, IPAddress.Parse("203.0.113.7")), result);
        Assert.Equal(60, request.Length);
        Assert.Equal(new byte[] { 2, 1 }, request[..2]);
        Assert.Equal(7200u, BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)));
        // The client address field holds the local address in IPv4-mapped form.
        Assert.Equal(IPAddress.Loopback.MapToIPv6(), new IPAddress(request.AsSpan(8, 16)));
        // Protocol 17 is UDP. The internal and suggested external ports both carry 50000.
        Assert.Equal(17, request[36]);
        Assert.Equal(50000, BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(40)));
        Assert.Equal(50000, BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(42)));
    }

    [Fact]
    public async Task PcpFailsOnAnErrorResultOrANatPmpOnlyRouter()
    {
        var (refusing, _) = StartRouter(request =>
        {
            var r = new byte[60];
            r[0] = 2; r[1] = 0x81; r[3] = 2;                 // NOT_AUTHORIZED
            request.AsSpan(24, 12).CopyTo(r.AsSpan(24));
            return r;
        });
        var (pmpOnly, _) = StartRouter(_ => new byte[] { 0, 0x81, 0, 1 }); // version 0: unsupported version

        // A non-zero result code fails the mapping even though a response arrived.
        Assert.False((await PcpService.TryMapAsync(IPAddress.Loopback, refusing, ProtocolType.Tcp, 1, 1, 60, CancellationToken.None)).AnySuccess);
        Assert.False((await PcpService.TryMapAsync(IPAddress.Loopback, pmpOnly, ProtocolType.Tcp, 1, 1, 60, CancellationToken.None)).AnySuccess);
    }

    [Fact]
    public async Task NatPmpMapsThenAsksForThePublicAddress()
    {
        var (server, requestTask) = StartRouter(request => request[1] switch
        {
            2 => Reply16(request, result: 0, externalPort: 62000),
            0 => new byte[] { 0, 0x80, 0, 0, 0, 0, 0, 1, 198, 51, 100, 4 },
            _ => null,
        }, answers: 2);

        var result = await NatPmpService.TryMapAsync(IPAddress.Loopback, server, ProtocolType.Tcp, 40000, 40000, 7200, CancellationToken.None);
        var request = await requestTask;

        Assert.Equal(new NatPortMapping.Result(true, "NAT-PMP", 62000, IPAddress.Parse("198.51.100.4")), result);
        // 0x9C40 = 40000 for both ports and 0x1C20 = 7200 s lifetime.
        Assert.Equal(new byte[] { 0, 2, 0, 0, 0x9C, 0x40, 0x9C, 0x40, 0, 0, 0x1C, 0x20 }, request);
    }

    [Fact]
    public async Task NatPmpDeleteSendsNoExternalPortAndAnErrorResultFails()
    {
        var (server, requestTask) = StartRouter(request => Reply16(request, result: 0, externalPort: 0));
        // Any non-zero result code fails the request.
        var (refusing, _) = StartRouter(request => Reply16(request, result: 3, externalPort: 0));

        var deleted = await NatPmpService.TryMapAsync(IPAddress.Loopback, server, ProtocolType.Udp, 40000, 62000, 0, CancellationToken.None);
        var request = await requestTask;
        var refused = await NatPmpService.TryMapAsync(IPAddress.Loopback, refusing, ProtocolType.Udp, 40000, 40000, 60, CancellationToken.None);

        Assert.True(deleted.AnySuccess);
        // UDP opcode 1, internal port 40000, then 0 for external port and lifetime: a delete
        // request ignores the 62000 given.
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0x9C, 0x40, 0, 0, 0, 0, 0, 0 }, request);
        Assert.False(refused.AnySuccess);
    }

    /// <summary>
    /// A 16-byte NAT-PMP mapping response: the opcode with the response bit, the result, the epoch
    /// left at 0, the internal port, the mapped port, and the lifetime echoed from the request.
    /// </summary>
    private static byte[] Reply16(byte[] request, ushort result, int externalPort)
    {
        var r = new byte[16];
        r[1] = (byte)(0x80 | request[1]);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), result);
        request.AsSpan(4, 2).CopyTo(r.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(10), (ushort)externalPort);
        request.AsSpan(8, 4).CopyTo(r.AsSpan(12));
        return r;
    }
}
