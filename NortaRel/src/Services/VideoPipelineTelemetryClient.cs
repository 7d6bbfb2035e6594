/*
 * Sends video pipeline telemetry snapshots to an HTTP endpoint without blocking the caller.
 * ShouldCapture thins out frequent event kinds. Report checks a snapshot, cleans its metrics,
 * skips duplicates and posts it to a bounded channel with the current peer ID and token. A single
 * background worker, started by the static constructor, drains the channel, waits until about 500
 * ms after the previous send finished, and makes up to two HTTP attempts per report. Drop and
 * sampling counters are shared and travel inside later reports' metrics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

internal static class VideoPipelineTelemetryClient
{
    // Production diagnostics stay enabled by default, but all network work is
    // decoupled from the capture/decode/present path. Report() only builds a
    // bounded in-memory snapshot and writes it to a fixed-capacity queue.
    internal const bool Enabled = true;

    /// <summary>
    /// Bounds both the channel length and the number of metrics kept per snapshot.
    /// </summary>
    private const int QueueCapacity = 256;
    private const int MinimumSendSpacingMs = 500;
    private const int MaximumRetryDelayMs = 5000;

    /// <summary>Where reports are posted; the peer ID is appended.</summary>
    internal static string Endpoint { get; set; } = "https://nortarel.example/api/video-pipeline-telemetry/";

    private static readonly HttpClient Http = ResilientHttp.Create(TimeSpan.FromSeconds(5));
    /// <summary>
    /// Set of keys already queued; the byte value is unused. Entries leave only when the queue
    /// rejects a report or the whole set is cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Sent =
        new(StringComparer.Ordinal);
    private static readonly Channel<QueuedReport> Queue =
        Channel.CreateBounded<QueuedReport>(new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });

    /// <summary>
    /// Environment.TickCount64 value before which the worker should not start the next send; only
    /// the worker writes it.
    /// </summary>
    private static long _nextSendTick;
    private static long _droppedReports;
    private static long _sampledReports;
    private static readonly object SampleLock = new();
    /// <summary>
    /// Last capture tick for each session/event/stage key of a sampled event kind, guarded by
    /// SampleLock.
    /// </summary>
    private static readonly Dictionary<string, long> SampleTicks = new();

    internal static bool ShouldCapture(string sessionId, string eventName, string stage)
    {
        // Only these three event names are rate-limited; every other event is always captured.
        bool hotspot = eventName is "idr_state" or "frame_drop" or "decoder_backpressure";
        if (!hotspot) return true;

        string key = sessionId + "|" + eventName + "|" + stage;
        long now = Environment.TickCount64;
        lock (SampleLock)
        {
            // Within 5,000 ms of the last capture for the same key, the event is skipped and
            // counted. For example, a capture at tick 10,000 makes tick 13,000 return false, while
            // tick 15,000 passes and restarts the window.
            if (SampleTicks.TryGetValue(key, out long last) && now - last < 5_000)
            {
                Interlocked.Increment(ref _sampledReports);
                return false;
            }
            // Clearing at 4096 keys bounds memory but lets each key through once more.
            if (SampleTicks.Count >= 4096) SampleTicks.Clear();
            SampleTicks[key] = now;
            return true;
        }
    }

    static VideoPipelineTelemetryClient()
    {
        // Starts the single reader the first time the class is touched; the task is never awaited.
        _ = Task.Run(ProcessQueueAsync);
    }

    internal static void Report(VideoPipelineTelemetrySnapshot snapshot)
    {
        string peerId = P2PAuthState.PeerId;
        string token = P2PAuthState.Token;
        // Credentials are read once, so the queued report keeps the values from this moment.
        if (string.IsNullOrWhiteSpace(peerId) ||
            string.IsNullOrWhiteSpace(token) ||
            string.IsNullOrWhiteSpace(snapshot.SessionId) ||
            string.IsNullOrWhiteSpace(snapshot.Event))
        {
            return;
        }

        snapshot = snapshot with { Metrics = SanitizeMetrics(snapshot.Metrics) };

        if (Sent.Count > 4096) Sent.Clear();
        string key = $"{snapshot.SessionId}|{snapshot.Role}|{snapshot.EventSequence}|{snapshot.Event}|{snapshot.Stage}|{snapshot.RtpTimestamp}|{snapshot.Reason}";
        // A report with the same session, role, sequence, event, stage, RTP timestamp and reason
        // is queued only once.
        if (!Sent.TryAdd(key, 0)) return;

        // TryWrite returns false instead of waiting when 256 reports are pending, so the caller is
        // never blocked.
        if (!Queue.Writer.TryWrite(new QueuedReport(peerId, token, snapshot)))
        {
            // Removing the key lets a later identical report try again.
            Sent.TryRemove(key, out _);
            long dropped = Interlocked.Increment(ref _droppedReports);
            // Logs the first drop, then every hundredth.
            if (dropped == 1 || dropped % 100 == 0)
                Log($"Video pipeline telemetry queue full dropped={dropped}");
        }
    }

    private static async Task ProcessQueueAsync()
    {
        await foreach (QueuedReport report in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // Example: a send finishing at tick 1,000 sets the next tick to 1,500, so at tick
                // 1,200 the worker waits 300 ms. The wait never exceeds 500 ms.
                long wait = Volatile.Read(ref _nextSendTick) - Environment.TickCount64;
                if (wait > 0) await Task.Delay((int)Math.Min(wait, MinimumSendSpacingMs)).ConfigureAwait(false);
                await SendWithRetryAsync(report).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Exceptions from sending are logged so the loop keeps serving later reports.
                Log($"Video pipeline telemetry worker ERR event={report.Snapshot.Event}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Runs after success or failure, so the spacing counts from when this report
                // finished.
                Volatile.Write(ref _nextSendTick, Environment.TickCount64 + MinimumSendSpacingMs);
            }
        }
    }

    private static async Task SendWithRetryAsync(QueuedReport report)
    {
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            // A new request is built for each attempt because a request message cannot be sent
            // twice.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                Endpoint + Uri.EscapeDataString(report.PeerId))
            {
                Content = JsonContent.Create(report.Snapshot)
            };
            request.Headers.TryAddWithoutValidation("X-NortaRel-Token", report.Token);
            request.Headers.TryAddWithoutValidation("X-NortaRel-Peer", report.PeerId);

            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) break;

            // Only a 429 or 5xx on the first attempt earns a second try.
            if ((response.StatusCode == HttpStatusCode.TooManyRequests ||
                 (int)response.StatusCode >= 500) &&
                attempt == 1)
            {
                await Task.Delay(RetryDelayMs(response)).ConfigureAwait(false);
                continue;
            }
            Log($"Video pipeline telemetry HTTP {(int)response.StatusCode} event={report.Snapshot.Event} attempt={attempt}");
            break;
        }
    }

    private static Dictionary<string, double> SanitizeMetrics(IReadOnlyDictionary<string, double>? metrics)
    {
        if (metrics == null || metrics.Count == 0) return new Dictionary<string, double>();

        // The three self-reporting entries go in first and count toward the 256-entry cap.
        var sanitized = new Dictionary<string, double>(Math.Min(metrics.Count, QueueCapacity), StringComparer.Ordinal);
        sanitized["telemetry_queue_dropped"] = Interlocked.Read(ref _droppedReports);
        sanitized["telemetry_sampled_reports"] = Interlocked.Read(ref _sampledReports);
        sanitized["detailed_percentiles_enabled"] = RuntimeDiagnostics.DetailedTelemetryEnabled ? 1 : 0;
        foreach ((string key, double value) in metrics)
        {
            if (sanitized.Count >= QueueCapacity) break;
            // Skips empty keys, keys over 48 characters, and NaN or infinite values.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 48 || !double.IsFinite(value)) continue;
            if (!RuntimeDiagnostics.DetailedTelemetryEnabled &&
                (key.EndsWith("_p50_ms", StringComparison.Ordinal) ||
                 key.EndsWith("_p95_ms", StringComparison.Ordinal) ||
                 key.EndsWith("_p99_ms", StringComparison.Ordinal)))
                continue;
            // Keep the low-overhead mean/max series. Expensive percentile
            // series are retained only when diagnostics are deliberately enabled.
            sanitized[key] = Math.Clamp(value, -1e12, 1e12);
        }
        return sanitized;
    }

    private static int RetryDelayMs(HttpResponseMessage response)
    {
        // Example: a Retry-After of 10 s gives 5000 ms and one of 0.2 s gives 500 ms. Without a
        // delta, a 429 waits 1000 ms and other codes wait 500 ms.
        if (response.Headers.RetryAfter?.Delta is { } delay)
            return (int)Math.Clamp(delay.TotalMilliseconds, 500, MaximumRetryDelayMs);
        return response.StatusCode == HttpStatusCode.TooManyRequests ? 1000 : MinimumSendSpacingMs;
    }

    private static void Log(string message)
        => LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), message);

    private readonly record struct QueuedReport(
        string PeerId,
        string Token,
        VideoPipelineTelemetrySnapshot Snapshot);
}
