using System.Net;
using System.Text.Json;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

[Collection(ProcessWideState.Name)]
public sealed class VideoPipelineTelemetryClientTests : IDisposable
{
    private readonly LocalHttpServer _server = new(path: "telemetry/");
    /// <summary>
    /// The endpoint and auth state are process-wide; Dispose puts them back.
    /// </summary>
    private readonly string _previousEndpoint = VideoPipelineTelemetryClient.Endpoint;

    public VideoPipelineTelemetryClientTests()
    {
        VideoPipelineTelemetryClient.Endpoint = _server.Url;
        // The token becomes the X-NortaRel-Token header and the id the last path segment.
        P2PAuthState.Set("token-1", "111222333", "device-1");
    }

    public void Dispose()
    {
        VideoPipelineTelemetryClient.Endpoint = _previousEndpoint;
        P2PAuthState.Set(null, null, null);
        _server.Dispose();
    }

    private static VideoPipelineTelemetrySnapshot Snapshot(string sessionId) => default(VideoPipelineTelemetrySnapshot) with
    {
        Role = "viewer",
        SessionId = sessionId,
        Event = "first_frame",
        Stage = "present",
        Reason = "",
        Metrics = new Dictionary<string, double> { ["decode_ms"] = 4.5, ["bad"] = double.NaN },
    };

    private async Task<(HttpListenerRequest Request, string Body)> NextAsync(int status)
    {
        // The 10-second bound makes a report that never arrives fail the test instead of hanging
        // it.
        var context = await _server.Listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var reader = new StreamReader(context.Request.InputStream);
        var body = await reader.ReadToEndAsync();
        // Each call chooses its status, so a test can answer with a server error.
        context.Response.StatusCode = status;
        context.Response.Close();
        return (context.Request, body);
    }

    [Fact]
    public async Task AReportIsPostedWithThePeerHeadersAndCleanMetrics()
    {
        var session = Guid.NewGuid().ToString("N");
        VideoPipelineTelemetryClient.Report(Snapshot(session));

        var (request, body) = await NextAsync(200);

        Assert.Equal("POST", request.HttpMethod);
        Assert.Equal("/telemetry/111222333", request.Url!.AbsolutePath);
        Assert.Equal("token-1", request.Headers["X-NortaRel-Token"]);
        using var json = JsonDocument.Parse(body);
        Assert.Equal(session, json.RootElement.GetProperty("session_id").GetString());
        var metrics = json.RootElement.GetProperty("metrics");
        Assert.Equal(4.5, metrics.GetProperty("decode_ms").GetDouble());
        Assert.False(metrics.TryGetProperty("bad", out _));
    }

    [Fact]
    public async Task AServerErrorIsRetriedOnceAndADuplicateIsNotSentAgain()
    {
        var snapshot = Snapshot(Guid.NewGuid().ToString("N"));
        VideoPipelineTelemetryClient.Report(snapshot);
        // The same snapshot is reported twice but should be sent only once.
        VideoPipelineTelemetryClient.Report(snapshot);

        var first = await NextAsync(503);
        // After the 503 comes one retry with the same body.
        var retry = await NextAsync(200);
        Assert.Equal(first.Body, retry.Body);

        var nothingMore = _server.Listener.GetContextAsync();
        // No third request within 1.5 s: no second retry and no send for the duplicate.
        Assert.NotSame(nothingMore, await Task.WhenAny(nothingMore, Task.Delay(1_500)));
    }
}
