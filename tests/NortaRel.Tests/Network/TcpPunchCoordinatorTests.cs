using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using NortaRel.Network.Signaling;
using SIPSorcery.Net;

namespace NortaRel.Tests.Network;

/// <summary>
/// The punch against a local TLS punch origin, a local peer socket and the signalling server on
/// 127.0.0.1. The ICE channel has no TCP port, so no router mapping is asked for.
/// </summary>
[Collection(ProcessWideState.Name)]
public class TcpPunchCoordinatorTests
{
    private static readonly X509Certificate2 OriginCertificate = CreateCertificate();
    /// <summary>
    /// Uppercase hex SHA-256 of the certificate's DER bytes. The config hands it out as
    /// certificate_sha256, and the client must find the same hash on the origin's certificate.
    /// </summary>
    private static readonly string Pin = Convert.ToHexString(SHA256.HashData(OriginCertificate.RawData));

    /// <summary>
    /// Port is where the origin listens. Register completes with the registration line the client
    /// sent, once the plan has been written back.
    /// </summary>
    private sealed record Origin(int Port, Task<string> Register);

    /// <summary>Accepts one registration over TLS and answers with the plan <paramref name="plan"/> builds from the client's port.</summary>
    private static Origin StartOrigin(Func<int, object> plan)
    {
        // Port 0 lets the OS pick a free port. The port actually bound is read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var register = Task.Run(async () =>
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
                using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(OriginCertificate);
                string line = await ReadLineAsync(ssl);
                // The client's source port as this end of the TCP connection sees it. The listener
                // test hands it back as own_observed_port.
                int clientPort = ((IPEndPoint)client.Client.RemoteEndPoint!).Port;
                await ssl.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(plan(clientPort)) + "\n"));
                await ssl.FlushAsync();
                // Keeps the connection open a moment after the plan so the client can read it
                // before the using blocks close the stream.
                await Task.Delay(200);
                return line;
            }
            finally { listener.Stop(); }
        });
        return new Origin(((IPEndPoint)listener.LocalEndpoint).Port, register);
    }

    /// <summary>
    /// Only the config path answers. Every other request gets a 404.
    /// </summary>
    private static LocalSignalingServer StartSignaling(int originPort, string pin) => new((_, path, _) =>
        path.EndsWith("/tcp-punch/config", StringComparison.Ordinal)
            ? (200, JsonSerializer.Serialize(new { origin_ip = "127.0.0.1", origin_ip6 = "", origin_port = originPort, certificate_sha256 = pin }))
            : (404, ""));

    /// <summary>
    /// start_at_ms is 50 ms after server_now_ms, so the client should wait about 50 ms before
    /// punching. expires_at_ms leaves 3 s for the attempt.
    /// </summary>
    private static object Plan(string role, int peerPort, int observedPort = 0, string token = "session-token") => new
    {
        generation = 1,
        server_now_ms = 1_000,
        start_at_ms = 1_050,
        expires_at_ms = 4_000,
        own_observed_ip = "127.0.0.1",
        own_observed_port = observedPort,
        peer_ip = "127.0.0.1",
        peer_port = peerPort,
        local_port = 0,
        family = 4,
        mode = "sequential",
        punch_role = role,
        dialer_delay_ms = 0,
        listener_mapped = true,
        auth_token = token,
    };

    /// <summary>
    /// A null events list drops every message. Attempt 2 must come back both in the result and in
    /// the registration.
    /// </summary>
    private static Task<TcpPunchResult> Punch(List<string>? events = null) => TcpPunchCoordinator.TryEstablishAsync(
        "SIG-1", "caller", "SIG-1_to_answerer", new RtpIceChannel(), TcpPunchIpv4Route.Automatic, Task.CompletedTask,
        m => events?.Add(m), CancellationToken.None, attempt: 2, avoidListener: false);

    /// <summary>The peer's end: accepts, reads the token and answers with <paramref name="reply"/>.</summary>
    private static (int Port, Task<string> Received) StartPeer(string reply)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(async () =>
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                // The peer sends its reply first and then reads the token the coordinator sends.
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                return await ReadLineAsync(stream);
            }
            finally { listener.Stop(); }
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, received);
    }

    [Fact]
    public async Task DialerRegistersFollowsThePlanAndProvesTheToken()
    {
        var peer = StartPeer("session-token");
        var origin = StartOrigin(_ => Plan("dialer", peer.Port));
        using var signaling = StartSignaling(origin.Port, Pin);
        var events = new List<string>();

        var result = await Punch(events);

        Assert.True(result.Success, result.Reason);
        Assert.Equal(("connected", 2, "sequential", "127.0.0.1:" + peer.Port), (result.Reason, result.Attempt, result.Mode, result.PeerEndPoint));
        // The plan starts 50 ms after server time. 30 ms is the least wait that shows the start
        // time was honoured, with slack for timing.
        Assert.True(result.Phases.SyncMs >= 30, $"sync_ms={result.Phases.SyncMs}");
        using var register = JsonDocument.Parse(await origin.Register);
        Assert.Equal(("register", "SIG-1", "caller", 2),
            (register.RootElement.GetProperty("type").GetString(), register.RootElement.GetProperty("signaling_id").GetString(),
             register.RootElement.GetProperty("role").GetString(), register.RootElement.GetProperty("attempt").GetInt32()));
        Assert.Equal("session-token", await peer.Received);
        Assert.Contains(events, e => e.StartsWith("connection_event tcp_punch_plan ", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ListenerAcceptsTheDialerOnThePortTheOriginSaw()
    {
        var dialed = new TaskCompletionSource<string>();
        var origin = StartOrigin(clientPort =>
        {
            // Dials in the background after the plan is built. The coordinator only starts
            // listening once it has read the plan, so DialAsync retries.
            _ = Task.Run(async () =>
            {
                using var client = await DialAsync(clientPort);
                var stream = client.GetStream();
                await stream.WriteAsync(Encoding.UTF8.GetBytes("session-token\n"));
                dialed.TrySetResult(await ReadLineAsync(stream));
            });
            // The listener role takes the port the origin saw, so the dial above has to reach
            // exactly that port.
            return Plan("listener", 9, observedPort: clientPort);
        });
        using var signaling = StartSignaling(origin.Port, Pin);

        var result = await Punch();

        Assert.Equal((true, "accepted"), (result.Success, result.Reason));
        Assert.Equal("session-token", await dialed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task PeerWithTheWrongTokenIsRefused()
    {
        // The peer answers with a token other than the plan's auth_token.
        var peer = StartPeer("someone-else");
        var origin = StartOrigin(_ => Plan("dialer", peer.Port));
        using var signaling = StartSignaling(origin.Port, Pin);

        var result = await Punch();

        Assert.Equal((false, "auth_failed"), (result.Success, result.Reason));
    }

    [Fact]
    public async Task PunchFailsBeforeThePlanWithoutConfigOrWithAnUnpinnedOrigin()
    {
        // Every request gets a 404, so no config arrives and the origin is never contacted.
        using (new LocalSignalingServer((_, _, _) => (404, "")))
            Assert.Equal("no_config", (await Punch()).Reason);

        var origin = StartOrigin(_ => Plan("dialer", 9));
        // A pin that is not the hash of the origin's certificate must fail the TLS registration
        // before any plan is read.
        using (StartSignaling(origin.Port, new string('0', 64)))
            Assert.Equal("register_tls", (await Punch()).Reason);
    }

    [Fact]
    public async Task PlanRefusalIsReported()
    {
        // The origin answers with an error object instead of a plan. The reason becomes "plan_"
        // plus the error.
        var origin = StartOrigin(_ => new { error = "peer_absent" });
        using var signaling = StartSignaling(origin.Port, Pin);

        Assert.Equal("plan_peer_absent", (await Punch()).Reason);
    }

    /// <summary>Dials until the punch listens, however late a loaded machine lets it start.</summary>
    private static async Task<TcpClient> DialAsync(int port)
    {
        // Retries every 50 ms for 5 s. After the deadline the SocketException propagates to the
        // caller.
        for (long deadline = Environment.TickCount64 + 5_000; ; await Task.Delay(50))
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (Environment.TickCount64 < deadline) { client.Dispose(); }
        }
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=punch-origin", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Round-trips through PFX so the returned certificate holds its own private key after key
        // and cert are disposed.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var bytes = new List<byte>();
        // Reads one byte at a time so nothing past the newline is consumed. End of stream also
        // ends the line.
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != (byte)'\n') bytes.Add(one[0]);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
