using System.Net;
using System.Net.Sockets;

namespace NortaRel.Network.Nat;

/// <summary>
/// RFC 5780 NAT behavior discovery from one UDP socket. Mapping: the endpoint the server's primary
/// address sees, compared with what its alternate IP (same port) and its alternate IP and port
/// see. Filtering: whether the server's answers from its other IP and port, or from its other
/// port only, get through (CHANGE-REQUEST). The test needs a server that names its other address;
/// servers without one are skipped, and when none has it only the mapping across two server
/// addresses (those the configured server's name resolves to) is compared.
/// </summary>
internal static class NatBehaviorDetector
{
    internal enum Mapping
    {
        Unknown,
        NotNatted,
        EndpointIndependent,
        AddressDependent,
        AddressAndPortDependent,
    }

    internal enum Filtering
    {
        Unknown,
        EndpointIndependent,
        AddressDependent,
        AddressAndPortDependent,
    }

    /// <summary>
    /// The behaviors found, the public ports seen by the primary and the alternate destination (0
    /// when unknown), and the server(s) the verdict came from.
    /// </summary>
    internal sealed record Result(
        Mapping MappingBehavior,
        Filtering FilteringBehavior,
        int MappedPortPrimary,
        int MappedPortAlternate,
        string ServerUsed);

    private const int DefaultTimeoutMs = 1500;

    public static async Task<Result> DetectAsync(CancellationToken ct = default)
    {
        var servers = await NatTypeDetector.ResolveServersAsync(ct).ConfigureAwait(false);
        return await DetectAsync(servers, DefaultTimeoutMs, ct).ConfigureAwait(false);
    }

    internal static async Task<Result> DetectAsync(IReadOnlyList<IPEndPoint> servers, int timeoutMs, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var answered = new List<(IPEndPoint Server, StunBinding.Response Response)>();
        foreach (var server in servers)
        {
            var first = await StunBinding.RequestAsync(udp, server, false, false, timeoutMs, ct).ConfigureAwait(false);
            if (first == null) continue;
            if (first.OtherAddress != null)
                return await DetectWithServerAsync(udp, server, first, timeoutMs, ct).ConfigureAwait(false);
            answered.Add((server, first));
        }

        if (answered.Count == 0)
            return new Result(Mapping.Unknown, Filtering.Unknown, 0, 0, "none");
        var (s1, r1) = answered[0];
        if (StunBinding.IsLocalEndpoint(udp, r1.Mapped))
            return new Result(Mapping.NotNatted, Filtering.Unknown, r1.Mapped.Port, 0, s1.ToString());
        if (answered.Count == 1)
            return new Result(Mapping.Unknown, Filtering.Unknown, r1.Mapped.Port, 0, s1.ToString());
        // Two servers differ in address: an unchanged mapping is endpoint independent, a changed
        // one at least address dependent.
        var (s2, r2) = answered[1];
        var mapping = r1.Mapped.Equals(r2.Mapped) ? Mapping.EndpointIndependent : Mapping.AddressDependent;
        return new Result(mapping, Filtering.Unknown, r1.Mapped.Port, r2.Mapped.Port, $"{s1}+{s2}");
    }

    private static async Task<Result> DetectWithServerAsync(
        UdpClient udp, IPEndPoint primary, StunBinding.Response first, int timeoutMs, CancellationToken ct)
    {
        var other = first.OtherAddress!;
        int portAlternate = 0;
        Mapping mapping;
        if (StunBinding.IsLocalEndpoint(udp, first.Mapped))
        {
            mapping = Mapping.NotNatted;
        }
        else
        {
            // Test II: alternate IP, primary port.
            var second = await StunBinding.RequestAsync(udp, new IPEndPoint(other.Address, primary.Port), false, false, timeoutMs, ct).ConfigureAwait(false);
            portAlternate = second?.Mapped.Port ?? 0;
            if (second == null)
                mapping = Mapping.Unknown;
            else if (second.Mapped.Equals(first.Mapped))
                mapping = Mapping.EndpointIndependent;
            else
            {
                // Test III: alternate IP and port.
                var third = await StunBinding.RequestAsync(udp, other, false, false, timeoutMs, ct).ConfigureAwait(false);
                mapping = third == null ? Mapping.Unknown
                    : third.Mapped.Equals(second.Mapped) ? Mapping.AddressDependent
                    : Mapping.AddressAndPortDependent;
            }
        }

        // Filtering test II (other IP and port), then test III (other port only).
        Filtering filtering;
        var changedBoth = await StunBinding.RequestAsync(udp, primary, true, true, timeoutMs, ct).ConfigureAwait(false);
        if (changedBoth != null && !changedBoth.Source.Equals(primary))
            filtering = Filtering.EndpointIndependent;
        else
        {
            var changedPort = await StunBinding.RequestAsync(udp, primary, false, true, timeoutMs, ct).ConfigureAwait(false);
            filtering = changedPort != null && changedPort.Source.Port != primary.Port
                ? Filtering.AddressDependent
                : Filtering.AddressAndPortDependent;
        }

        return new Result(mapping, filtering, first.Mapped.Port, portAlternate, primary.ToString());
    }
}
