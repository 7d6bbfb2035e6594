/*
 * Opens and removes port mappings on a LAN router and asks it for its public IPv4 address, using
 * SSDP discovery followed by SOAP calls. Each public entry point first calls
 * GetControlEndpointAsync, which reuses a cached IgdEndpoint for the current preferred local IPv4
 * for up to 30 minutes. Otherwise it multicasts an M-SEARCH, fetches the device description from a
 * LAN LOCATION reply and extracts a WAN connection service's control URL. SOAP requests are then
 * posted to that URL through one shared HttpClient, each bounded by its own cancellation timeout.
 * Expected network failures are caught and reported as -1 or null, or swallowed, and the cache
 * fields are shared by all callers under one lock while discovery runs outside it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using NortaRel.Core;

namespace NortaRel.Network.Nat
{
    /// <summary>
    /// UPnP IGD (Internet Gateway Device) para abrir porta no roteador automaticamente.
    /// </summary>
    static class UPnPService
    {
        static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
        const string SSDP_ADDR = "239.255.255.250";
        const int SSDP_PORT = 1900;
        const int SSDP_TIMEOUT = 2000; // ms

        /// <summary>
        /// The client itself never times out, so every request passes its own token: 3 s for the
        /// description fetch and 5 s for SOAP calls. Buffered response bodies are capped at 256 KB,
        /// and a larger body fails the call.
        /// </summary>
        static readonly HttpClient _http = new()
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = 256 * 1024,
        };

        static void Log(string msg) => LogHelper.Write(_logFile, msg);

        // Cache do endpoint IGD descoberto (evita SSDP M-SEARCH a cada conexão/anúncio).
        static readonly object _igdCacheGate = new();
        /// <summary>
        /// Key is the local address string the endpoint was discovered from; a lookup only hits
        /// when key, non-null endpoint and age under IgdCacheTtl all match.
        /// </summary>
        static IgdEndpoint? _igdCachedEndpoint;
        static DateTime _igdCachedAtUtc;
        static string _igdCachedKey = "";
        static readonly TimeSpan IgdCacheTtl = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Pré-descobre o endpoint IGD em background para não rodar no caminho crítico do anúncio.
        /// </summary>
        public static async Task<bool> WarmupDiscoveryAsync()
        {
            // True when an endpoint is available, fresh or cached; a successful run leaves it
            // cached for the later open, delete or external-IP calls.
            return (await GetControlEndpointAsync().ConfigureAwait(false)) != null;
        }

        /// <summary>
        /// Retorna o ControlURL do IGD. Cache de 30 min por IP local (ou invalidado em falha SOAP).
        /// </summary>
        static async Task<IgdEndpoint?> GetControlEndpointAsync()
        {
            // Without a preferred local IPv4 no discovery is attempted. The local address also
            // keys the cache, so switching networks forces a new discovery.
            var preferred = NatGatewaySelector.GetPreferredIPv4();
            if (preferred == null)
                return null;

            var localAddress = preferred.Value.LocalAddress;
            string key = localAddress.ToString();

            lock (_igdCacheGate)
            {
                if (_igdCachedEndpoint != null &&
                    string.Equals(_igdCachedKey, key, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _igdCachedAtUtc < IgdCacheTtl)
                {
                    return _igdCachedEndpoint;
                }
            }

            // Discovery runs outside the lock, so concurrent callers on a cold cache may each run
            // it; the last one to finish overwrites the cache.
            var discovered = await DiscoverIgdControlEndpointAsync(localAddress).ConfigureAwait(false);

            lock (_igdCacheGate)
            {
                // A null result is stored too, but the lookup requires a non-null endpoint, so a
                // failed discovery is retried on the next call.
                _igdCachedEndpoint   = discovered;
                _igdCachedKey        = key;
                _igdCachedAtUtc      = DateTime.UtcNow;
            }

            return discovered;
        }

        /// <summary>
        /// The timestamp is left as is; with the endpoint null the lookup misses regardless of age.
        /// </summary>
        static void InvalidateControlUrlCache()
        {
            lock (_igdCacheGate)
            {
                _igdCachedEndpoint = null;
                _igdCachedKey          = "";
            }
        }

        /// <summary>
        /// Abre a porta UDP/TCP no roteador e retorna a porta externa usada.
        /// </summary>
        public static async Task<int> TryOpenPortAsync(
            int localPort,
            int externalPort = 0,
            string description = "NortaRel P2P",
            string protocol = "UDP")
        {
            protocol = NormalizeProtocol(protocol);
            // Zero or negative means "same as internal", e.g. localPort 40000 requests external
            // 40000.
            if (externalPort <= 0) externalPort = localPort;
            try
            {
                var endpoint = await GetControlEndpointAsync().ConfigureAwait(false);
                if (endpoint == null)
                {
                    Log("UPnP: IGD nao encontrado");
                    return -1;
                }

                Log($"UPnP: IGD encontrado — {endpoint.ControlUrl} service={endpoint.ServiceType} local={endpoint.LocalAddress}");

                string localIp = endpoint.LocalAddress.ToString();
                if (await AddPortMappingAsync(endpoint, localIp, localPort, externalPort, description, protocol).ConfigureAwait(false))
                {
                    Log($"UPnP: porta aberta {externalPort}/{protocol} → {localIp}:{localPort}");
                    return externalPort;
                }

                // One retry with a port chosen by MappingExternalPortPolicy when the router
                // refuses or fails the requested one; success returns that alternative port
                // instead.
                int alt = MappingExternalPortPolicy.FallbackExternalPort(localPort, externalPort);
                if (await AddPortMappingAsync(endpoint, localIp, localPort, alt, description, protocol).ConfigureAwait(false))
                {
                    Log($"UPnP: porta alternativa {alt}/{protocol} → {localIp}:{localPort}");
                    return alt;
                }

                // Both attempts failed, so the cached control URL is dropped and the next call
                // repeats SSDP discovery.
                InvalidateControlUrlCache();
                Log("UPnP: AddPortMapping falhou");
            }
            catch (Exception ex) { Log("UPnP ERR: " + ex.Message); }

            // Also reached after any exception, which is logged above.
            return -1; // falhou
        }

        /// <summary>
        /// Remove o mapeamento UDP/TCP do roteador (ao fechar o app).
        /// </summary>
        public static async Task TryDeletePortAsync(int externalPort, string protocol = "UDP")
        {
            // Normalized the same way as in TryOpenPortAsync so the delete names the same protocol
            // string the mapping was added with.
            protocol = NormalizeProtocol(protocol);
            try
            {
                var endpoint = await GetControlEndpointAsync().ConfigureAwait(false);
                if (endpoint == null) return;

                await DeletePortMappingAsync(endpoint, externalPort, protocol).ConfigureAwait(false);
                Log($"UPnP: porta {externalPort}/{protocol} removida");
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (SocketException) { }
        }

        // ─── SSDP discovery ───────────────────────────────────────────────────

        static async Task<IgdEndpoint?> DiscoverIgdControlEndpointAsync(IPAddress localAddress)
        {
            // ST asks only for version 1 gateway devices; MX 2 lets devices delay their reply up
            // to 2 s, which fits inside the 2000 ms receive deadline.
            var ssdpMsg = Encoding.UTF8.GetBytes(
                "M-SEARCH * HTTP/1.1\r\n" +
                $"HOST: {SSDP_ADDR}:{SSDP_PORT}\r\n" +
                "MAN: \"ssdp:discover\"\r\n" +
                "MX: 2\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");

            try
            {
                // Port 0 lets the OS choose a free source port; binding to the preferred address
                // makes replies come back on that address, which is later used as the mapping's
                // internal client.
                using var udp = new UdpClient(new IPEndPoint(localAddress, 0));
                udp.Client.ReceiveTimeout = SSDP_TIMEOUT;
                udp.EnableBroadcast = true;

                var target = new IPEndPoint(IPAddress.Parse(SSDP_ADDR), SSDP_PORT);
                await udp.SendAsync(ssdpMsg, ssdpMsg.Length, target);

                var deadline = DateTime.UtcNow.AddMilliseconds(SSDP_TIMEOUT);
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        var resultTask = udp.ReceiveAsync();
                        // Each receive waits only for the time left before the 2000 ms deadline,
                        // so a reply delayed within the MX window is still read.
                        var remaining = deadline - DateTime.UtcNow;
                        // Leaves the loop when no time remains or the delay finishes first,
                        // meaning no further reply arrived before the deadline.
                        if (remaining <= TimeSpan.Zero ||
                            await Task.WhenAny(resultTask, Task.Delay(remaining)) != resultTask)
                            break;

                        var result = await resultTask;
                        string resp = Encoding.UTF8.GetString(result.Buffer);
                        // Multiline makes ^ and $ match per header line; since $ matches before
                        // the newline, the capture keeps a trailing carriage return, removed by
                        // Trim below.
                        var m = Regex.Match(resp, @"^LOCATION:\s*(.+)$",
                            RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (m.Success)
                        {
                            // A reply whose description yields no usable WAN service returns null
                            // here and the loop waits for the next reply.
                            var endpoint = await FetchControlEndpointAsync(m.Groups[1].Value.Trim(), localAddress)
                                .ConfigureAwait(false);
                            if (endpoint != null) return endpoint;
                        }
                    }
                    catch (TimeoutException) { break; }
                    catch (SocketException) { break; }
                    catch (ObjectDisposedException) { break; }
                }
            }
            catch (SocketException) { }
            catch (FormatException) { }
            // Null when no reply produced an endpoint in time or a socket or address parse error
            // occurred.
            return null;
        }

        static async Task<IgdEndpoint?> FetchControlEndpointAsync(string locationUrl, IPAddress localAddress)
        {
            try
            {
                // SSDP responses are LAN multicast — never accept attacker-controlled hosts as internet WAN.
                if (!Uri.TryCreate(locationUrl, UriKind.Absolute, out var locationUri) ||
                    locationUri.Scheme != Uri.UriSchemeHttp ||
                    !IPAddress.TryParse(locationUri.Host, out var locationHost) ||
                    !IsPrivateIPv4(locationHost))
                {
                    // Rejected unless the LOCATION is an absolute http URL whose host is a literal
                    // private IPv4; a hostname or a public address both land here.
                    Log("UPnP: LOCATION ignorada (fora da LAN ou nao-http): " + locationUrl);
                    return null;
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                string xml = await _http.GetStringAsync(locationUri, cts.Token);

                // Picks the first WANIPConnection or WANPPPConnection service of version 1 or 2;
                // the lazy .*? with Singleline pairs it with the nearest controlURL that follows,
                // even across lines.
                var m = Regex.Match(xml,
                    @"<serviceType>(urn:schemas-upnp-org:service:WAN(?:IP|PPP)Connection:[12])</serviceType>.*?" +
                    @"<controlURL>(.*?)</controlURL>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (!m.Success) return null;

                string serviceType = m.Groups[1].Value.Trim();
                string rawControl = m.Groups[2].Value.Trim();
                string baseUrl = $"{locationUri.Scheme}://{locationUri.Host}:{locationUri.Port}";
                string controlUrl = rawControl.StartsWith('/')
                    ? baseUrl + rawControl
                    : $"{baseUrl}/{rawControl}";

                return new IgdEndpoint(controlUrl, serviceType, localAddress);
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) { }
            catch (UriFormatException) { }
            return null;
        }

        // ─── UPnP SOAP ────────────────────────────────────────────────────────

        static async Task<bool> AddPortMappingAsync(IgdEndpoint endpoint, string localIp, int intPort, int extPort, string desc, string protocol)
        {
            // An empty NewRemoteHost applies the mapping to any remote host. Only the description
            // is XML-escaped; ports, address and service type are inserted as they are.
            // NewLeaseDuration is in seconds, so the router may expire the mapping after an hour.
            string body =
                $"<?xml version=\"1.0\"?>" +
                $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                $"<s:Body><u:AddPortMapping xmlns:u=\"{endpoint.ServiceType}\">" +
                $"<NewRemoteHost></NewRemoteHost>" +
                $"<NewExternalPort>{extPort}</NewExternalPort>" +
                $"<NewProtocol>{protocol}</NewProtocol>" +
                $"<NewInternalPort>{intPort}</NewInternalPort>" +
                $"<NewInternalClient>{localIp}</NewInternalClient>" +
                $"<NewEnabled>1</NewEnabled>" +
                $"<NewPortMappingDescription>{System.Security.SecurityElement.Escape(desc)}</NewPortMappingDescription>" +
                $"<NewLeaseDuration>3600</NewLeaseDuration>" +
                $"</u:AddPortMapping></s:Body></s:Envelope>";

            // The action string becomes the quoted SOAPAction header, e.g.
            // urn:schemas-upnp-org:service:WANIPConnection:1#AddPortMapping.
            return await SoapSuccessAsync(endpoint.ControlUrl,
                endpoint.ServiceType + "#AddPortMapping", body).ConfigureAwait(false);
        }

        static async Task DeletePortMappingAsync(IgdEndpoint endpoint, int extPort, string protocol)
        {
            string body =
                $"<?xml version=\"1.0\"?>" +
                $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                $"<s:Body><u:DeletePortMapping xmlns:u=\"{endpoint.ServiceType}\">" +
                $"<NewRemoteHost></NewRemoteHost>" +
                $"<NewExternalPort>{extPort}</NewExternalPort>" +
                $"<NewProtocol>{protocol}</NewProtocol>" +
                $"</u:DeletePortMapping></s:Body></s:Envelope>";

            // The success flag is discarded, so TryDeletePortAsync logs the port as removed
            // whenever no exception escapes.
            await SoapSuccessAsync(endpoint.ControlUrl,
                endpoint.ServiceType + "#DeletePortMapping", body).ConfigureAwait(false);
        }

        // ─── External IP discovery ────────────────────────────────────────────

        public static async Task<IPAddress?> TryGetExternalIpAsync()
        {
            try
            {
                var endpoint = await GetControlEndpointAsync().ConfigureAwait(false);
                if (endpoint == null) return null;

                string body =
                    $"<?xml version=\"1.0\"?>" +
                    $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                    $"<s:Body><u:GetExternalIPAddress xmlns:u=\"" + endpoint.ServiceType + "\"></u:GetExternalIPAddress></s:Body></s:Envelope>";

                string? xml = await SoapTextAsync(endpoint.ControlUrl,
                    endpoint.ServiceType + "#GetExternalIPAddress", body).ConfigureAwait(false);
                // A failed SOAP call yields null text, which the parser turns into a null address.
                return ParseExternalIpAddress(xml);
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            return null;
        }

        internal static IPAddress? ParseExternalIpAddress(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            var m = Regex.Match(xml,
                @"<NewExternalIPAddress>\s*([^<\s]+)\s*</NewExternalIPAddress>",
                RegexOptions.IgnoreCase);
            if (!m.Success || !IPAddress.TryParse(m.Groups[1].Value, out var reflexive))
                return null;
            if (reflexive.AddressFamily != AddressFamily.InterNetwork ||
                IPAddress.IsLoopback(reflexive) ||
                IsPrivateIPv4(reflexive) ||
                IsCgnatIPv4(reflexive))
                return null;
            return reflexive;
        }

        static async Task<bool> SoapSuccessAsync(string url, string action, string body)
        {
            // Success means an HTTP 2xx response whose body was read; the body itself is not
            // inspected.
            return (await SoapTextAsync(url, action, body).ConfigureAwait(false)) != null;
        }

        static async Task<string?> SoapTextAsync(string url, string action, string body)
        {
            try
            {
                // The same token bounds both the POST and the body read, so 5 s covers the whole
                // exchange.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var content = new StringContent(body, Encoding.UTF8, "text/xml");
                content.Headers.Add("SOAPAction", "\"" + action + "\"");

                using var resp = await _http.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                // Any non-2xx status gives null, including SOAP faults, which UPnP devices send as
                // HTTP 500.
                if (!resp.IsSuccessStatusCode)
                    return null;
                return await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            return null;
        }

        static string NormalizeProtocol(string protocol)
        {
            // Anything else becomes UDP: "tcp" gives "TCP", while null, "" or "SCTP" give "UDP".
            if (string.Equals(protocol, "TCP", StringComparison.OrdinalIgnoreCase))
                return "TCP";
            return "UDP";
        }

        static bool IsCgnatIPv4(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            const byte CgnatFirstOctet = 100;
            const byte CgnatMinSecond = 64;
            const byte CgnatMaxSecond = 127;
            byte[] bytes = address.GetAddressBytes();
            return bytes[0] == CgnatFirstOctet && bytes[1] >= CgnatMinSecond && bytes[1] <= CgnatMaxSecond;
        }

        internal static bool IsPrivateIPv4(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            // A 4-byte span always fits an IPv4 address, so the false branch only guards the
            // write.
            Span<byte> bytes = stackalloc byte[4];
            if (!address.TryWriteBytes(bytes, out _))
                return false;
            // RFC1918 + link-local (CGNAT is handled separately)
            if (bytes[0] == 10)
                return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true;
            if (bytes[0] == 192 && bytes[1] == 168)
                return true;
            // Link-local addresses count as private here, so a LOCATION or external address in
            // 169.254.x.x is treated as LAN.
            if (bytes[0] == 169 && bytes[1] == 254)
                return true;
            return false;
        }

        /// <summary>
        /// LocalAddress is the address discovery ran from; it becomes NewInternalClient in
        /// AddPortMapping.
        /// </summary>
        private sealed record IgdEndpoint(string ControlUrl, string ServiceType, IPAddress LocalAddress);
    }
}
