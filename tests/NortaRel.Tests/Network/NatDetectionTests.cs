using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NortaRel.Network.Nat;

namespace NortaRel.Tests.Network;

/// <summary>
/// NAT type and behavior detection against STUN responders on 127.0.0.1 that report a chosen
/// public mapping and answer (or drop) CHANGE-REQUESTs from a second socket, as a NAT's filtering
/// would let through or not.
/// </summary>
public class NatDetectionTests
{
    /// <summary>
    /// Generous for loopback answers, as the responders share a thread pool that a loaded machine
    /// keeps busy; only the cases where an answer is meant to be dropped wait it out.
    /// </summary>
    private const int TimeoutMs = 2000;
    private static readonly IPAddress Public = IPAddress.Parse("203.0.113.7");

    [Theory]
    [InlineData(true, false, false, true, nameof(NatType.SymmetricUdpFw), false)]
    [InlineData(true, false, false, false, nameof(NatType.OpenInternet), false)]
    [InlineData(false, false, false, false, nameof(NatType.Unknown), false)]
    public void NoNatWithoutChangedAnswerOrNoSecondMappingAreToldApart(bool notNatted, bool hasB, bool bDiffers, bool changeSupported, string expected, bool changedAnswer)
    {
        var a = new IPEndPoint(Public, 40000);
        var b = hasB ? new IPEndPoint(Public, bDiffers ? 40001 : 40000) : null;
        Assert.Equal(Enum.Parse<NatType>(expected), NatTypeDetector.Classify(notNatted, a, b, changeSupported, changedAnswer));
    }

    [Theory]
    [InlineData(40001, false, false, nameof(NatType.Symmetric))]
    [InlineData(40000, false, false, nameof(NatType.ConeNat))]
    [InlineData(40000, true, false, nameof(NatType.Restricted))]
    [InlineData(40000, true, true, nameof(NatType.FullCone))]
    public async Task TwoServersMappingsAndTheChangedAnswerGiveTheType(int secondPort, bool advertiseOther, bool answerChange, string expected)
    {
        using var first = new StunResponder(new IPEndPoint(Public, 40000), advertiseOther, answerChange, answerChange);
        using var second = new StunResponder(new IPEndPoint(Public, secondPort), false, false, false);
        var result = await NatTypeDetector.DetectAsync([first.Endpoint, second.Endpoint], TimeoutMs, CancellationToken.None);
        Assert.Equal(Enum.Parse<NatType>(expected), result.Type);
        Assert.Equal(40000, result.PublicA!.Port);
        Assert.Equal(secondPort, result.PublicB!.Port);
    }

    [Fact]
    public async Task TheBindingReplyGivesThePublicEndpoint()
    {
        var mapped = new IPEndPoint(Public, 40000);
        using var server = new StunResponder(mapped, false, false, false);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var result = await StunBinding.RequestAsync(udp, server.Endpoint, false, false, TimeoutMs, CancellationToken.None);
        Assert.Equal(mapped, result?.Mapped);
    }

    [Fact]
    public async Task NoMatchingStunAnswerMeansUdpIsBlocked()
    {
        using var wrongTransaction = new StunResponder(new IPEndPoint(Public, 40000), false, false, false, corruptTransaction: true);
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var result = await NatTypeDetector.DetectAsync(
            [wrongTransaction.Endpoint, (IPEndPoint)silent.Client.LocalEndPoint!], 300, CancellationToken.None);
        Assert.Equal(NatType.UdpBlocked, result.Type);
        Assert.Null(result.PublicA);
    }

    [Fact]
    public async Task UnnattedHostReachedFromTheServersOtherAddressIsOpenInternet()
    {
        using var server = new StunResponder(mapped: null, advertiseOther: true, answerChangeBoth: true, answerChangePort: true);
        var result = await NatTypeDetector.DetectAsync([server.Endpoint], TimeoutMs, CancellationToken.None);
        Assert.Equal(NatType.OpenInternet, result.Type);
    }

    [Theory]
    [InlineData(true, false, nameof(NatBehaviorDetector.Filtering.EndpointIndependent))]
    [InlineData(false, true, nameof(NatBehaviorDetector.Filtering.AddressDependent))]
    [InlineData(false, false, nameof(NatBehaviorDetector.Filtering.AddressAndPortDependent))]
    public async Task FilteringFollowsWhichChangedAnswersGetThrough(bool answerBoth, bool answerPort, string expected)
    {
        using var server = new StunResponder(new IPEndPoint(Public, 40000), true, answerBoth, answerPort);
        var result = await NatBehaviorDetector.DetectAsync([server.Endpoint], TimeoutMs, CancellationToken.None);
        Assert.Equal(Enum.Parse<NatBehaviorDetector.Filtering>(expected), result.FilteringBehavior);
        Assert.Equal(NatBehaviorDetector.Mapping.EndpointIndependent, result.MappingBehavior);
        Assert.Equal(40000, result.MappedPortPrimary);
    }

    [Fact]
    public async Task WithoutRfc5780ServersOnlyTheMappingAcrossTwoServersIsTold()
    {
        using var first = new StunResponder(new IPEndPoint(Public, 40000), false, false, false);
        using var second = new StunResponder(new IPEndPoint(Public, 40001), false, false, false);
        var result = await NatBehaviorDetector.DetectAsync([first.Endpoint, second.Endpoint], TimeoutMs, CancellationToken.None);
        Assert.Equal(NatBehaviorDetector.Mapping.AddressDependent, result.MappingBehavior);
        Assert.Equal(NatBehaviorDetector.Filtering.Unknown, result.FilteringBehavior);
        Assert.Equal((40000, 40001), (result.MappedPortPrimary, result.MappedPortAlternate));
    }

    /// <summary>
    /// A STUN server on two loopback sockets (primary and "other"). It reports the given mapping,
    /// or the real source when none is given; a CHANGE-REQUEST is answered from the other socket
    /// when allowed and dropped otherwise, unless the server advertises no other address, in
    /// which case it ignores the request's flags as an RFC 5389-only server does.
    /// </summary>
    private sealed class StunResponder : IDisposable
    {
        private readonly UdpClient _main = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly UdpClient _other = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly IPEndPoint? _mapped;
        private readonly bool _advertiseOther, _answerChangeBoth, _answerChangePort, _corruptTransaction;

        public StunResponder(IPEndPoint? mapped, bool advertiseOther, bool answerChangeBoth, bool answerChangePort, bool corruptTransaction = false)
        {
            (_mapped, _advertiseOther, _answerChangeBoth, _answerChangePort, _corruptTransaction) =
                (mapped, advertiseOther, answerChangeBoth, answerChangePort, corruptTransaction);
            _ = Task.Run(() => Serve(_main));
            _ = Task.Run(() => Serve(_other));
        }

        public IPEndPoint Endpoint => (IPEndPoint)_main.Client.LocalEndPoint!;
        private IPEndPoint OtherEndpoint => (IPEndPoint)_other.Client.LocalEndPoint!;

        private async Task Serve(UdpClient socket)
        {
            while (true)
            {
                UdpReceiveResult request;
                try { request = await socket.ReceiveAsync(); }
                catch (Exception) { return; }
                var b = request.Buffer;
                uint flags = b.Length >= 28 && BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(20)) == 0x0003
                    ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(24))
                    : 0;
                var from = socket;
                if (flags != 0 && _advertiseOther)
                {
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
            var reply = new byte[20 + 12 + (_advertiseOther ? 12 : 0)];
            BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(reply.Length - 20));
            request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
            if (_corruptTransaction) reply[19] ^= 0xFF;
            WriteAddress(reply.AsSpan(20), 0x0020, mapped, xor: true);
            if (_advertiseOther) WriteAddress(reply.AsSpan(32), 0x802C, OtherEndpoint, xor: false);
            return reply;
        }

        private static void WriteAddress(Span<byte> at, ushort type, IPEndPoint ep, bool xor)
        {
            BinaryPrimitives.WriteUInt16BigEndian(at, type);
            BinaryPrimitives.WriteUInt16BigEndian(at[2..], 8);
            at[5] = 1;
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
}
