using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NortaRel.Core;
using NortaRel.Network.Nat;
using SIPSorcery.Net;

namespace NortaRel.Network.Signaling;

/// <summary>
/// TCP simultaneous-open hole punch for ICE's direct-TCP port, in four timed phases:
/// <list type="number">
/// <item>register: a socket bound to the ICE TCP port connects over TLS (certificate pinned by the
/// <see cref="TcpPunchConfig"/> the signalling server publishes) to the punch origin, so the origin
/// sees this side's public mapping of that very port, and registers for the session;</item>
/// <item>plan: the origin answers, once both sides registered, with a <see cref="TcpPunchPlan"/>:
/// the peer's endpoint, a start time on the server clock, the mode and this side's role;</item>
/// <item>sync: both sides wait for the start time (and for the caller's fallback delay, unless ICE
/// connects first, which ends the punch);</item>
/// <item>socket: "sequential" mode has the listener accept (only the planned peer's address, within
/// <see cref="TcpPunchAdoptionPolicy.ListenerAcceptWindowMs"/>) while the dialer connects after
/// DialerDelayMs; otherwise both connect at once from the same port. The socket is kept only if
/// it proves the session's AuthToken in both directions; the result's reason tells whether it was
/// "accepted" or "connected".</item>
/// </list>
/// On success the public endpoint of the punched port goes to the peer as a passive TCP
/// candidate, so ICE nominates the path while its traversal window is open.
/// </summary>
internal static class TcpPunchCoordinator
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const int RegisterTimeoutMs = 5000;
    private const int PlanTimeoutMs = 15000;
    private const int ConnectAttemptMs = 1000;
    private const int AuthTimeoutMs = 3000;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    private sealed class ConfigBody
    {
        [JsonPropertyName("origin_ip")] public string? OriginIp { get; set; }
        [JsonPropertyName("origin_ip6")] public string? OriginIp6 { get; set; }
        [JsonPropertyName("origin_port")] public int OriginPort { get; set; }
        [JsonPropertyName("certificate_sha256")] public string? CertificateSha256 { get; set; }
    }

    private sealed class PlanBody
    {
        [JsonPropertyName("generation")] public int Generation { get; set; }
        [JsonPropertyName("server_now_ms")] public long ServerNowMs { get; set; }
        [JsonPropertyName("start_at_ms")] public long StartAtMs { get; set; }
        [JsonPropertyName("expires_at_ms")] public long ExpiresAtMs { get; set; }
        [JsonPropertyName("own_observed_ip")] public string? OwnObservedIp { get; set; }
        [JsonPropertyName("own_observed_port")] public int OwnObservedPort { get; set; }
        [JsonPropertyName("peer_ip")] public string? PeerIp { get; set; }
        [JsonPropertyName("peer_port")] public int PeerPort { get; set; }
        [JsonPropertyName("local_port")] public int LocalPort { get; set; }
        [JsonPropertyName("family")] public int Family { get; set; }
        [JsonPropertyName("mode")] public string? Mode { get; set; }
        [JsonPropertyName("punch_role")] public string? PunchRole { get; set; }
        [JsonPropertyName("dialer_delay_ms")] public int DialerDelayMs { get; set; }
        [JsonPropertyName("listener_mapped")] public bool ListenerMapped { get; set; }
        [JsonPropertyName("auth_token")] public string? AuthToken { get; set; }
        [JsonPropertyName("family_race")] public bool FamilyRace { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    /// <summary>
    /// Runs one punch attempt. Expected failures come back as a result with a reason; only
    /// cancellation of <paramref name="ct"/> throws.
    /// </summary>
    internal static async Task<TcpPunchResult> TryEstablishAsync(
        string signalingId,
        string role,
        string candidateUploadPath,
        RtpIceChannel channel,
        TcpPunchIpv4Route route,
        Task fallbackDelay,
        Action<string> onMessage,
        CancellationToken ct,
        int attempt,
        bool avoidListener)
    {
        var total = Stopwatch.StartNew();
        var phase = Stopwatch.StartNew();
        int registerMs = 0, planMs = 0, syncMs = 0;
        TcpPunchPhases Phases(int socketMs = 0) => new(registerMs, planMs, syncMs, socketMs);
        TcpPunchResult Fail(string reason, TcpPunchPhases phases, string mode = "", NatPortMapping.Result? map = null, int mappedPort = 0)
        {
            onMessage($"connection_event tcp_punch_failed reason={reason} attempt={attempt}");
            return new TcpPunchResult(false, reason, (int)total.ElapsedMilliseconds, string.Empty, string.Empty, string.Empty,
                phases, map, mappedPort, attempt, mode);
        }

        int localPort = channel.DirectTcpPort;

        // Phase 1: register from the ICE TCP port.
        var config = await GetConfigAsync(ct).ConfigureAwait(false);
        if (config is null)
            return Fail("no_config", Phases());

        // The ICE TCP port is mapped on the router while this side registers, so the origin can
        // plan it as a listener the peer reaches directly. The request gets a fixed budget.
        using var mappingBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        mappingBudget.CancelAfter(TcpPunchAdoptionPolicy.PunchPortMappingBudgetMs);
        Task<NatPortMapping.Result>? mapping = localPort > 0 && !avoidListener
            ? NatPortMapping.TryOpenTcpAsync(localPort, mappingBudget.Token)
            : null;

        var bindAddress = route.PreferredBindAddress ?? IPAddress.Any;
        SslStream origin;
        int originPort;
        try
        {
            (origin, originPort) = await ConnectOriginAsync(config.Value, bindAddress, localPort, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or IOException or FormatException
                                       or System.Security.Authentication.AuthenticationException
                                   || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            registerMs = (int)phase.ElapsedMilliseconds;
            // A mapping made meanwhile goes back with the result, so the caller can release it.
            var failedMap = await AwaitMappingAsync(mapping, ct).ConfigureAwait(false);
            return Fail("register_" + Describe(ex), Phases(), map: failedMap,
                mappedPort: failedMap is { AnySuccess: true } ? localPort : 0);
        }

        using (origin)
        {
            var natMap = await AwaitMappingAsync(mapping, ct).ConfigureAwait(false);
            int mappedPort = natMap is { AnySuccess: true } ? localPort : 0;
            var register = new
            {
                type = "register",
                signaling_id = signalingId,
                role,
                attempt,
                local_port = localPort,
                avoid_listener = avoidListener,
                mapped_port = natMap is { AnySuccess: true } ? natMap.ExternalPort : 0,
                token = P2PAuthState.Token,
                peer = P2PAuthState.PeerId,
            };
            try
            {
                await WriteLineAsync(origin, JsonSerializer.Serialize(register), ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                registerMs = (int)phase.ElapsedMilliseconds;
                return Fail("register_" + Describe(ex), Phases(), map: natMap, mappedPort: mappedPort);
            }
            registerMs = (int)phase.ElapsedMilliseconds;
            onMessage($"connection_event tcp_punch_registered role={role} attempt={attempt} local_port={localPort} register_ms={registerMs}");

            // Phase 2: the plan.
            phase.Restart();
            PlanBody? body;
            try
            {
                using var planCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                planCts.CancelAfter(PlanTimeoutMs);
                var line = await ReadLineAsync(origin, planCts.Token).ConfigureAwait(false);
                body = line is null ? null : JsonSerializer.Deserialize<PlanBody>(line);
            }
            catch (Exception ex) when (ex is IOException or JsonException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                planMs = (int)phase.ElapsedMilliseconds;
                return Fail(ex is OperationCanceledException ? "plan_timeout" : "plan_" + Describe(ex), Phases(), map: natMap, mappedPort: mappedPort);
            }
            planMs = (int)phase.ElapsedMilliseconds;
            if (body is null || !string.IsNullOrEmpty(body.Error) || !IPAddress.TryParse(body.PeerIp, out var peerIp) || body.PeerPort <= 0)
                return Fail("plan_" + (string.IsNullOrEmpty(body?.Error) ? "invalid" : body!.Error), Phases(), map: natMap, mappedPort: mappedPort);

            var plan = new TcpPunchPlan(body.Generation, body.ServerNowMs, body.StartAtMs, body.ExpiresAtMs,
                body.OwnObservedIp ?? "", body.OwnObservedPort, body.PeerIp!, body.PeerPort,
                body.LocalPort > 0 ? body.LocalPort : originPort,
                body.Family, body.Mode ?? "", body.PunchRole ?? "", body.DialerDelayMs, body.ListenerMapped,
                body.AuthToken ?? "", body.FamilyRace);
            onMessage($"connection_event tcp_punch_plan mode={plan.Mode} punch_role={plan.PunchRole} peer={plan.PeerIp}:{plan.PeerPort} " +
                      $"observed={plan.OwnObservedIp}:{plan.OwnObservedPort} plan_ms={planMs}");

            // Phase 3: wait for the start time on this clock, and for the caller's fallback delay.
            // The plan left the server at ServerNowMs; both sides read it after about the same
            // transit, so the offsets are taken from its arrival.
            phase.Restart();
            long startInMs = plan.StartAtMs - plan.ServerNowMs;
            long expiresInMs = plan.ExpiresAtMs - plan.ServerNowMs;
            var start = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, startInMs)), ct);
            await Task.WhenAll(start, fallbackDelay).ConfigureAwait(false);
            syncMs = (int)phase.ElapsedMilliseconds;
            if (channel.IceConnectionState == RTCIceConnectionState.connected)
                return Fail("ice_connected", Phases(), plan.Mode, natMap, mappedPort);

            // Phase 4: the socket. The origin connection is closed first so its port is free.
            origin.Dispose();
            phase.Restart();
            var peer = new IPEndPoint(peerIp, plan.PeerPort);
            var deadline = Environment.TickCount64 + Math.Max(ConnectAttemptMs, expiresInMs - syncMs);
            bool listens = plan.IsSequential && plan.PunchRole == TcpPunchAdoptionPolicy.PunchRoleListener;
            string socketOrigin = listens ? TcpPunchAdoptionPolicy.OriginAccepted : TcpPunchAdoptionPolicy.OriginConnected;
            Socket? socket;
            try
            {
                socket = listens
                    ? await ListenAsync(bindAddress, plan.LocalPort, peer, plan.ListenerMapped,
                        Math.Min(deadline, Environment.TickCount64 + TcpPunchAdoptionPolicy.ListenerAcceptWindowMs), ct).ConfigureAwait(false)
                    : await DialAsync(bindAddress, plan.LocalPort, peer, plan.IsSequential ? plan.DialerDelayMs : 0, deadline, ct).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                return Fail("socket_" + ex.SocketErrorCode, Phases((int)phase.ElapsedMilliseconds), plan.Mode, natMap, mappedPort);
            }
            if (socket is null)
                return Fail("timeout", Phases((int)phase.ElapsedMilliseconds), plan.Mode, natMap, mappedPort);

            using (socket)
            {
                if (!await AuthenticateAsync(socket, plan.AuthToken, ct).ConfigureAwait(false))
                    return Fail("auth_failed", Phases((int)phase.ElapsedMilliseconds), plan.Mode, natMap, mappedPort);
                int socketMs = (int)phase.ElapsedMilliseconds;
                // The hole settles once before this socket closes and ICE takes the path over.
                await Task.Delay(TcpPunchAdoptionPolicy.HoleOpenSettleMs, ct).ConfigureAwait(false);
                string local = socket.LocalEndPoint?.ToString() ?? "";
                string remote = socket.RemoteEndPoint?.ToString() ?? peer.ToString();
                string observed = plan.OwnObservedPort > 0 ? plan.OwnObservedIp + ":" + plan.OwnObservedPort : "";
                await AnnounceAsync(candidateUploadPath, plan, localPort).ConfigureAwait(false);
                onMessage($"connection_event tcp_punch_connected local={local} peer={remote} socket_ms={socketMs}");
                Log($"TCP punch OK role={role} mode={plan.Mode} local={local} peer={remote} public={observed} attempt={attempt}");
                return new TcpPunchResult(true, socketOrigin, (int)total.ElapsedMilliseconds, local, observed, remote,
                    Phases(socketMs), natMap, mappedPort, attempt, plan.Mode);
            }
        }
    }

    /// <summary>The router mapping, or null when it failed or ran out of its budget.</summary>
    private static async Task<NatPortMapping.Result?> AwaitMappingAsync(Task<NatPortMapping.Result>? mapping, CancellationToken ct)
    {
        if (mapping is null) return null;
        try { return await mapping.ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    private static async Task<TcpPunchConfig?> GetConfigAsync(CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, HttpSignaling.BaseUrl + "/tcp-punch/config");
            P2PAuthState.Apply(request);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadFromJsonAsync<ConfigBody>(ct).ConfigureAwait(false);
            if (body is null || body.OriginPort <= 0 || string.IsNullOrEmpty(body.CertificateSha256)) return null;
            return new TcpPunchConfig(body.OriginIp ?? "", body.OriginIp6 ?? "", body.OriginPort, body.CertificateSha256);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            Log("TCP punch config ERR: " + ex.Message);
            return null;
        }
    }

    /// <summary>The TLS connection to the punch origin and the local port it left from.</summary>
    private static async Task<(SslStream Stream, int LocalPort)> ConnectOriginAsync(TcpPunchConfig config, IPAddress bindAddress, int localPort, CancellationToken ct)
    {
        bool v6 = bindAddress.AddressFamily == AddressFamily.InterNetworkV6;
        var originIp = IPAddress.Parse(v6 && !string.IsNullOrEmpty(config.OriginIp6) ? config.OriginIp6 : config.OriginIp);
        var socket = NewBoundSocket(originIp.AddressFamily == bindAddress.AddressFamily ? bindAddress : AnyOf(originIp), localPort);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RegisterTimeoutMs);
            await socket.ConnectAsync(new IPEndPoint(originIp, config.OriginPort), timeout.Token).ConfigureAwait(false);
            var pin = config.CertificateSha256.Replace(":", "", StringComparison.Ordinal);
            var ssl = new SslStream(new NetworkStream(socket, ownsSocket: true), false,
                (_, cert, _, _) => cert is not null
                    && string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), pin, StringComparison.OrdinalIgnoreCase));
            int boundPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = originIp.ToString() }, timeout.Token).ConfigureAwait(false);
            return (ssl, boundPort);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Sequential listener: accepts the dialer, first sending a SYN outward to open its own NAT unless the port is mapped.</summary>
    private static async Task<Socket?> ListenAsync(IPAddress bindAddress, int localPort, IPEndPoint peer, bool mapped, long deadline, CancellationToken ct)
    {
        using var listener = NewBoundSocket(SameFamily(bindAddress, peer.Address), localPort);
        listener.Listen(4);
        if (!mapped)
        {
            // The SYN is expected to fail; it only creates the NAT state the dialer comes in on.
            // A system that will not share the listening port gets no SYN.
            using var openCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            openCts.CancelAfter(200);
            try
            {
                using var opener = NewBoundSocket(SameFamily(bindAddress, peer.Address), ((IPEndPoint)listener.LocalEndPoint!).Port);
                await opener.ConnectAsync(peer, openCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested)) { }
        }
        using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        acceptCts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(1, deadline - Environment.TickCount64)));
        try
        {
            while (true)
            {
                var accepted = await listener.AcceptAsync(acceptCts.Token).ConfigureAwait(false);
                // Only the designated dialer is taken; anything else reaching the port is dropped.
                var from = ((IPEndPoint)accepted.RemoteEndPoint!).Address;
                if (TcpPunchAdoptionPolicy.ListenerAcceptsPeer(Normalize(peer.Address), Normalize(from)))
                    return accepted;
                accepted.Dispose();
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Connects from the punched port until one attempt succeeds or the plan expires.</summary>
    private static async Task<Socket?> DialAsync(IPAddress bindAddress, int localPort, IPEndPoint peer, int delayMs, long deadline, CancellationToken ct)
    {
        if (delayMs > 0) await Task.Delay(delayMs, ct).ConfigureAwait(false);
        SocketException? last = null;
        while (Environment.TickCount64 < deadline)
        {
            var socket = NewBoundSocket(SameFamily(bindAddress, peer.Address), localPort);
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(ConnectAttemptMs, Math.Max(1, deadline - Environment.TickCount64))));
            try
            {
                await socket.ConnectAsync(peer, attemptCts.Token).ConfigureAwait(false);
                return socket;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                socket.Dispose();
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                last = ex;
                // A refused SYN (the peer's NAT not open yet) is retried after a short pause.
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }
        if (last is not null && last.SocketErrorCode != SocketError.ConnectionRefused) throw last;
        return null;
    }

    /// <summary>
    /// Both ends write the session's token and read the other's: a socket that reached something
    /// else than the peer (a port reused by another program) is refused.
    /// </summary>
    private static async Task<bool> AuthenticateAsync(Socket socket, string token, CancellationToken ct)
    {
        using var stream = new NetworkStream(socket, ownsSocket: false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(AuthTimeoutMs);
        try
        {
            await WriteLineAsync(stream, token, timeout.Token).ConfigureAwait(false);
            var line = await ReadLineAsync(stream, timeout.Token).ConfigureAwait(false);
            return line is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(line), Encoding.UTF8.GetBytes(token));
        }
        catch (Exception ex) when (ex is IOException or SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    /// <summary>Sends the punched port's public endpoint to the peer as a passive TCP candidate.</summary>
    private static Task AnnounceAsync(string candidateUploadPath, TcpPunchPlan plan, int icePort)
    {
        if (plan.OwnObservedPort <= 0 || !IPAddress.TryParse(plan.OwnObservedIp, out _) || icePort <= 0)
            return Task.CompletedTask;
        // Type preference 95 as for the router-mapped TCP candidate, local preference 65534.
        uint priority = (uint)((95 << 24) | (65534 << 8) | 255);
        var candidate = RTCIceCandidate.Parse(
            $"candidate:tcppunch{icePort.ToString(CultureInfo.InvariantCulture)} 1 tcp {priority.ToString(CultureInfo.InvariantCulture)} " +
            $"{plan.OwnObservedIp} {plan.OwnObservedPort.ToString(CultureInfo.InvariantCulture)} typ srflx tcptype passive raddr 0.0.0.0 rport 0 generation 0");
        candidate.sdpMid = "0";
        return HttpSignaling.PostIceCandidateAsync(candidateUploadPath, candidate);
    }

    private static Socket NewBoundSocket(IPAddress bindAddress, int localPort)
    {
        var socket = new Socket(bindAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // The ICE listener owns the port too; reuse lets the punch share it.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(bindAddress, localPort));
        return socket;
    }

    private static IPAddress SameFamily(IPAddress bindAddress, IPAddress peer)
        => bindAddress.AddressFamily == peer.AddressFamily ? bindAddress : AnyOf(peer);

    private static string Normalize(IPAddress address)
        => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();

    private static IPAddress AnyOf(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;

    private static string Describe(Exception ex) => ex switch
    {
        SocketException se => se.SocketErrorCode.ToString().ToLowerInvariant(),
        OperationCanceledException => "timeout",
        System.Security.Authentication.AuthenticationException => "tls",
        _ => ex.GetType().Name.ToLowerInvariant(),
    };

    private static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Reads one '\n'-terminated UTF-8 line (at most 8 KiB); null at end of stream.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        int length = 0;
        while (length < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(length, 1), ct).ConfigureAwait(false);
            if (n == 0) return length == 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
            if (buffer[length] == (byte)'\n') return Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\r');
            length++;
        }
        throw new IOException("line too long");
    }
}
