using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NortaRel.Core;
using NortaRel.Network.Nat;

namespace NortaRel.Services;

/// <summary>
/// Raises <see cref="NetworkChanged"/> when this machine's network really changed: interface
/// addresses or gateways differ from before. Windows sends bursts of address notifications (and
/// some that change nothing), so they are debounced and compared with the previous snapshot
/// first. Watching starts with the first subscriber.
/// </summary>
internal static class NetworkChangeWatcher
{
    private const int DebounceMs = 1500;
    private static readonly string _logFile = LogHelper.GetPath("peer-debug.log");
    private static readonly object Gate = new();
    private static Action? _networkChanged;
    private static Debouncer? _debouncer;
    private static string _lastSignature = "";

    public static event Action? NetworkChanged
    {
        add
        {
            lock (Gate)
            {
                _networkChanged += value;
                if (_debouncer != null) return;
                _lastSignature = LocalSignature();
                _debouncer = new Debouncer(DebounceMs, Evaluate,
                    ex => LogHelper.Write(_logFile, "Network change handler ERR: " + ex.Message));
                NetworkChange.NetworkAddressChanged += (_, _) => _debouncer.Poke();
                NetworkChange.NetworkAvailabilityChanged += (_, _) => _debouncer.Poke();
            }
        }
        remove
        {
            lock (Gate)
                _networkChanged -= value;
        }
    }

    /// <summary>
    /// A key for the route between this network and the remote's
    /// (<see cref="NetworkFingerprintPolicy.TransportContext"/>): the local IPv4 route plus what the
    /// directory says of the remote. Transport history is kept per key, so what was learned on one
    /// network is not applied on another.
    /// </summary>
    public static string GetTransportContext(PeerInfo? remote)
    {
        var preferred = NatGatewaySelector.GetPreferredIPv4();
        string localRoute = preferred?.LocalAddress.ToString() ?? "";
        return NetworkFingerprintPolicy.TransportContext(
            localRoute,
            remote?.PublicIp ?? "",
            remote?.LocalIp ?? "",
            remote?.NatType ?? "",
            remote?.NatMapping ?? "",
            remote?.NatFiltering ?? "");
    }

    private static void Evaluate()
    {
        Action? handlers;
        lock (Gate)
        {
            var signature = LocalSignature();
            if (string.Equals(signature, _lastSignature, StringComparison.Ordinal))
                return;
            LogHelper.Write(_logFile, $"Network change: {_lastSignature} -> {signature}");
            _lastSignature = signature;
            handlers = _networkChanged;
        }
        handlers?.Invoke();
    }

    /// <summary>Up, non-loopback interfaces' gateways and unicast addresses (not IPv6 link-local), sorted.</summary>
    private static string LocalSignature()
    {
        try
        {
            var parts = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n =>
                {
                    var props = n.GetIPProperties();
                    return props.GatewayAddresses.Select(g => "gw=" + g.Address)
                        .Concat(props.UnicastAddresses
                            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork
                                        || (u.Address.AddressFamily == AddressFamily.InterNetworkV6 && !u.Address.IsIPv6LinkLocal))
                            .Select(u => "ip=" + u.Address));
                })
                .Distinct()
                .OrderBy(x => x, StringComparer.Ordinal);
            return string.Join(",", parts);
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }
}
