/*
 * Keeps a fixed-size in-memory ring of recent categorized events and, when an anomaly is
 * triggered, writes the events around it to a log file. Record throttles each category to one
 * entry per 100 ms and then appends through RecordCore, which shares the ring with snapshots under
 * Gate. Trigger applies a two-minute cooldown per session-and-trigger pair and appends a trigger
 * entry. It then waits 20 seconds on a background task, so that events after the trigger are
 * captured too. WriteSnapshot copies the ring oldest-first, logs the entries within 20 seconds of
 * the trigger, and raises SnapshotCompleted.
 */
using System.Collections.Concurrent;
using System.Text;

namespace NortaRel.Core;

internal static partial class AnomalyTelemetryRecorder
{
    /// <summary>
    /// Ring size; once 512 entries exist, each new entry overwrites the oldest one.
    /// </summary>
    private const int Capacity = 512;
    private const int BeforeMs = 20_000;
    private const int AfterMs = 20_000;
    private const int TriggerCooldownMs = 120_000;
    private const int RecordMinimumIntervalMs = 100;
    private static readonly object Gate = new();
    private static readonly Entry[] Entries = new Entry[Capacity];
    /// <summary>
    /// Keyed by session id plus trigger name; each value is the tick of the last accepted trigger
    /// for that pair.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> LastTriggerByName = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long> LastRecordByCategory = new(StringComparer.Ordinal);
    private static readonly string LogFile = LogHelper.GetPath("anomaly-context.log");
    /// <summary>
    /// _next is the slot the next entry goes into; _count grows up to Capacity and then stays
    /// there.
    /// </summary>
    private static int _next;
    private static int _count;

    public static event Action? SnapshotCompleted;

    public static void Record(string category, string details)
    {
        var now = Environment.TickCount64;
        var safeCategory = Safe(category);
        // Compare-and-swap loop: if another thread adds or updates the category between the read
        // and the write, the loop retries with the fresh value, so at most one caller wins per 100
        // ms window. Example: with the last record at 1000, a call at 1050 returns without
        // recording, and a call at 1100 updates the tick and records.
        while (true)
        {
            if (!LastRecordByCategory.TryGetValue(safeCategory, out var lastRecord))
            {
                if (LastRecordByCategory.TryAdd(safeCategory, now))
                    break;
                continue;
            }
            if (lastRecord > 0 && now - lastRecord < RecordMinimumIntervalMs)
                return;
            if (LastRecordByCategory.TryUpdate(safeCategory, now, lastRecord))
                break;
        }
        RecordCore(now, safeCategory, SafeDetails(details));
    }

    private static void RecordCore(long now, string category, string details)
    {
        lock (Gate)
        {
            // Writing before advancing means that, once the ring is full, _next always points at
            // the oldest entry.
            Entries[_next] = new(now, category, details);
            _next = (_next + 1) % Entries.Length;
            if (_count < Entries.Length) _count++;
        }
    }

    public static string Trigger(string trigger, string details, string? sessionId = null)
    {
        var now = Environment.TickCount64;
        var key = Safe(trigger);
        // The cooldown is per session, so the same trigger in two sessions is throttled
        // separately; a null session shares the "unknown" bucket.
        var trackerKey = Safe(sessionId ?? "unknown") + ':' + key;
        while (true)
        {
            if (!LastTriggerByName.TryGetValue(trackerKey, out var last))
            {
                if (LastTriggerByName.TryAdd(trackerKey, now))
                    break;
                continue;
            }
            // Within two minutes of the last accepted trigger for this pair, the caller gets an
            // empty id and nothing is recorded.
            if (last > 0 && now - last < TriggerCooldownMs)
                return string.Empty;
            if (LastTriggerByName.TryUpdate(trackerKey, now, last))
                break;
        }
        // The first 12 hex characters of a new GUID serve as the id that ties together every log
        // line of this snapshot.
        var anomalyId = Guid.NewGuid().ToString("N")[..12];
        RecordCore(now, "trigger", $"id={anomalyId} trigger={key} {SafeDetails(details)}");
        // Fire-and-forget, so the caller gets the id at once; failures other than out-of-memory
        // are logged, and a failure of that logging is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(AfterMs).ConfigureAwait(false);
                WriteSnapshot(anomalyId, key, sessionId, now);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                try { LogHelper.Write(LogFile, $"anomaly_snapshot_error id={anomalyId} type={ex.GetType().Name}"); } catch { }
            }
        });
        return anomalyId;
    }

    private static void WriteSnapshot(string anomalyId, string trigger, string? sessionId, long triggerTick)
    {
        Entry[] ordered;
        lock (Gate)
        {
            ordered = new Entry[_count];
            // Index of the oldest entry. Example: a full ring with _next 5 gives start 5, while
            // _count 3 with _next 3 gives start 0.
            var start = (_next - _count + Entries.Length) % Entries.Length;
            for (var i = 0; i < _count; i++) ordered[i] = Entries[(start + i) % Entries.Length];
        }
        var minTick = triggerTick - BeforeMs;
        var maxTick = triggerTick + AfterMs;
        var sb = new StringBuilder(2048);
        sb.Append("anomaly_snapshot id=").Append(anomalyId)
            .Append(" trigger=").Append(trigger)
            .Append(" session=").Append(Safe(sessionId ?? "unknown"))
            .Append(" before_ms=").Append(BeforeMs)
            .Append(" after_ms=").Append(AfterMs);
        LogHelper.Write(LogFile, sb.ToString());
        foreach (var entry in ordered)
        {
            // The window is measured from the trigger tick; entries more than 20 s before it are
            // skipped, as are any recorded after the window if the delay overran.
            if (entry.Tick < minTick || entry.Tick > maxTick) continue;
            var offset = entry.Tick - triggerTick;
            LogHelper.Write(LogFile, $"anomaly_point id={anomalyId} offset_ms={offset} category={entry.Category} {entry.Details}");
        }
        LogHelper.Write(LogFile, "anomaly_snapshot_end id=" + anomalyId);
        // Handler exceptions are swallowed so they never reach the task's error logging.
        try { SnapshotCompleted?.Invoke(); } catch (Exception) { }
    }

    private static string SafeDetails(string value)
    {
        // Null or whitespace-only details become empty. Line breaks become spaces so that each
        // entry stays on one log line, and the text is cut to 600 characters.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        value = value.Replace('\r', ' ').Replace('\n', ' ');
        return value.Length <= 600 ? value : value[..600];
    }

    private readonly record struct Entry(long Tick, string Category, string Details);
}
