using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Raises <see cref="NetworkChanged"/> when this machine's network really changed: interface
/// addresses or gateways differ from before. Windows sends bursts of address notifications (and
/// some that change nothing), so they are collected for a short quiet period and compared with the
/// previous snapshot first. Watching starts with the first subscriber.
/// </summary>
internal static class NetworkChangeWatcher
{
    private const int DebounceMs = 1500;
    private static readonly string _logFile = LogHelper.GetPath("peer-debug.log");
    private static readonly object Gate = new();
    private static Action? _networkChanged;
    private static Timer? _debounce;
    private static bool _hooked;
    private static string _lastSignature = "";

    public static event Action? NetworkChanged
    {
        add
        {
            lock (Gate)
            {
                _networkChanged += value;
                if (_hooked) return;
                _hooked = true;
                _lastSignature = LocalSignature(includeIPv6: true);
                _debounce = new Timer(_ => Evaluate(), null, Timeout.Infinite, Timeout.Infinite);
                NetworkChange.NetworkAddressChanged += OnSystemChange;
                NetworkChange.NetworkAvailabilityChanged += OnSystemChange;
            }
        }
        remove
        {
            lock (Gate)
                _networkChanged -= value;
        }
    }

    /// <summary>
    /// A key for the route between this network and the remote's: the local gateways and IPv4
    /// addresses plus the remote's public address. Transport history is kept per key, so what
    /// was learned on one network is not applied on another. IPv6 addresses are left out: their
    /// temporary addresses rotate without the network changing.
    /// </summary>
    public static string GetTransportContext(PeerInfo? remote)
        => LocalSignature(includeIPv6: false) + "|remote=" + (remote?.PublicIp ?? "");

    private static void OnSystemChange(object? sender, EventArgs e)
    {
        lock (Gate)
            _debounce?.Change(DebounceMs, Timeout.Infinite);
    }

    private static void Evaluate()
    {
        Action? handlers;
        lock (Gate)
        {
            var signature = LocalSignature(includeIPv6: true);
            if (string.Equals(signature, _lastSignature, StringComparison.Ordinal))
                return;
            LogHelper.Write(_logFile, $"Network change: {_lastSignature} -> {signature}");
            _lastSignature = signature;
            handlers = _networkChanged;
        }
        handlers?.Invoke();
    }

    /// <summary>Up, non-loopback interfaces' gateways and unicast addresses, sorted.</summary>
    private static string LocalSignature(bool includeIPv6)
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
                                        || (includeIPv6 && u.Address.AddressFamily == AddressFamily.InterNetworkV6 && !u.Address.IsIPv6LinkLocal))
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
