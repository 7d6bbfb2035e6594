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
    /// <summary>
    /// A documentation address that differs from the loopback source, so the detector sees a NAT
    /// mapping.
    /// </summary>
    private static readonly IPAddress Public = IPAddress.Parse("203.0.113.7");

    [Theory]
    [InlineData(true, false, false, true, nameof(NatType.SymmetricUdpFw), false)]
    [InlineData(true, false, false, false, nameof(NatType.OpenInternet), false)]
    [InlineData(false, false, false, false, nameof(NatType.Unknown), false)]
    public void NoNatWithoutChangedAnswerOrNoSecondMappingAreToldApart(bool notNatted, bool hasB, bool bDiffers, bool changeSupported, string expected, bool changedAnswer)
    {
        var a = new IPEndPoint(Public, 40000);
        var b = hasB ? new IPEndPoint(Public, bDiffers ? 40001 : 40000) : null;
        // With no NAT, a missing changed answer where changes are supported means a UDP firewall.
        // No change support means open internet. With a NAT and no second mapping, the type stays
        // unknown.
        Assert.Equal(Enum.Parse<NatType>(expected), NatTypeDetector.Classify(notNatted, a, b, changeSupported, changedAnswer));
    }

    [Theory]
    [InlineData(40001, false, false, nameof(NatType.Symmetric))]
    [InlineData(40000, false, false, nameof(NatType.ConeNat))]
    [InlineData(40000, true, false, nameof(NatType.Restricted))]
    [InlineData(40000, true, true, nameof(NatType.FullCone))]
    public async Task TwoServersMappingsAndTheChangedAnswerGiveTheType(int secondPort, bool advertiseOther, bool answerChange, string expected)
    {
        // Only the first server can answer CHANGE-REQUESTs. A second port of 40001 gives a mapping
        // that varies by server, so the NAT is symmetric. Equal mappings give cone without RFC
        // 5780, restricted when changes are dropped, and full cone when they get through.
        using var first = new StunResponder(new IPEndPoint(Public, 40000), advertiseOther, answerChange, answerChange);
        using var second = new StunResponder(new IPEndPoint(Public, secondPort), false, false, false);
        var result = await NatTypeDetector.DetectAsync([first.Endpoint, second.Endpoint], TimeoutMs, CancellationToken.None);
        Assert.Equal(Enum.Parse<NatType>(expected), result.Type);
        Assert.Equal(40000, result.PublicA!.Port);
        Assert.Equal(secondPort, result.PublicB!.Port);
    }

    [Fact]
    public async Task NoMatchingStunAnswerMeansUdpIsBlocked()
    {
        // An answer whose transaction id does not match must be ignored, and the second server
        // never answers. The short timeout keeps this case quick.
        using var wrongTransaction = new StunResponder(new IPEndPoint(Public, 40000), false, false, false, corruptTransaction: true);
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var result = await NatTypeDetector.DetectAsync(
            [wrongTransaction.Endpoint, (IPEndPoint)silent.Client.LocalEndPoint!], 300, CancellationToken.None);
        Assert.Equal(NatType.UdpBlocked, result.Type);
        Assert.Null(result.PublicA);
    }

    [Fact]
    public async Task HostWithoutNatReachedFromTheServersOtherAddressIsOpenInternet()
    {
        // With no mapping given, the server reports the real source, so mapped and local addresses
        // agree and there is no NAT.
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
        // Answers to change-both requests mean endpoint-independent filtering. Only change-port
        // answers mean address-dependent. Neither means address-and-port-dependent.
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
        // Different mapped ports at the two servers mean address-dependent mapping. Filtering
        // needs an other address, so it stays unknown.
        Assert.Equal(NatBehaviorDetector.Mapping.AddressDependent, result.MappingBehavior);
        Assert.Equal(NatBehaviorDetector.Filtering.Unknown, result.FilteringBehavior);
        Assert.Equal((40000, 40001), (result.MappedPortPrimary, result.MappedPortAlternate));
    }
}
