/*
 * Appends timestamped UTF-8 lines to log files. Writes to files under the per-user local
 * application data folder go to one background thread, and any other path is written on the
 * calling thread. Write puts entries into a bounded queue. The writer thread drains up to 256
 * entries at a time, joins them per file and appends each joined block under a per-path lock that
 * synchronous writes also take. Two counters, enqueued and written, let Flush wait for everything
 * queued before its call, and Flush also runs at process exit.
 */
using System.Collections.Concurrent;

namespace NortaRel.Core;

internal static class LogHelper
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaRel");

    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bounded at 8192 entries so a stalled writer cannot grow memory without limit; when the queue
    /// is full, Write falls back to a direct write.
    /// </summary>
    private static readonly BlockingCollection<LogEntry> Queue = new(new ConcurrentQueue<LogEntry>(), 8192);
    private static readonly AutoResetEvent Progress = new(false);
    /// <summary>
    /// _enqueued counts entries accepted into the queue and _written counts entries the writer has
    /// passed to WriteBatch; Flush compares the two.
    /// </summary>
    private static long _enqueued;
    private static long _written;
    /// <summary>
    /// Field initializers run in order before the static constructor body, so Queue and Progress
    /// already exist when the writer thread starts.
    /// </summary>
    private static readonly Thread Writer = StartWriter();

    static LogHelper()
    {
        _ = Writer;
        try { Directory.CreateDirectory(LogDir); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The writer is a background thread and is stopped at process exit, so this gives queued
        // lines up to two seconds to reach the file first.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    internal static string GetPath(string name) => Path.Combine(LogDir, name);

    internal static void Write(string path, string msg)
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes($"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            // Paths outside the log folder skip the queue, so their lines are in the file when
            // Write returns.
            if (!IsManagedLogPath(path))
            {
                WriteBatch(path, bytes);
                return;
            }
            // TryAdd without a timeout fails at once when 8192 entries are waiting; the line is
            // then written on this thread, possibly ahead of older queued lines for the same file.
            if (Queue.TryAdd(new LogEntry(path, bytes)))
            {
                Interlocked.Increment(ref _enqueued);
                return;
            }
            WriteBatch(path, bytes);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ObjectDisposedException) { }
        // Diagnostics are optional; never convert a log failure into an error synchronously returned into an I/O thread.
        catch (InvalidOperationException) { }
    }

    internal static bool Flush(int timeoutMs = 2000)
    {
        // The append becomes visible only after the background writer confirms the file operation.
        // Callers that need read-after-write (premature-stop diagnostics) wait on this marker.
        long target = Interlocked.Read(ref _enqueued);
        // A negative timeout counts as zero, which returns false at once unless nothing is
        // pending. Each wait is capped at 50 ms, so progress is rechecked even when another waiter
        // took the event's single release.
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (Interlocked.Read(ref _written) < target)
        {
            int remaining = (int)Math.Max(0, deadline - Environment.TickCount64);
            if (remaining <= 0) return false;
            try { Progress.WaitOne(Math.Min(remaining, 50)); }
            catch (ObjectDisposedException) { return false; }
        }
        return true;
    }

    private static bool IsManagedLogPath(string path)
    {
        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        // Trimming and re-adding one separator leaves the root ending in exactly one separator, so
        // a sibling folder whose name only starts with NortaRel is not treated as inside it.
        string root = Path.GetFullPath(LogDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static Thread StartWriter()
    {
        var thread = new Thread(WriterLoop) { IsBackground = true, Name = "NortaRel.LogWriter", Priority = ThreadPriority.BelowNormal };
        thread.Start();
        return thread;
    }

    private static void WriterLoop()
    {
        var batch = new List<LogEntry>(256);
        while (true)
        {
            LogEntry first;
            // Take blocks until an entry arrives and throws InvalidOperationException only once
            // the collection is marked complete and empty, which ends the loop.
            try { first = Queue.Take(); } catch (InvalidOperationException) { break; }
            // After the blocking take, up to 255 more ready entries are drained without waiting,
            // so a burst becomes one batch of at most 256.
            batch.Add(first);
            while (batch.Count < 256 && Queue.TryTake(out var next)) batch.Add(next);
            // Grouping keeps each file's lines in queue order and opens each file once per batch;
            // for example, lines of 40, 50 and 30 bytes become one 120-byte append.
            foreach (var group in batch.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
            {
                var bytes = new byte[group.Sum(x => x.Bytes.Length)];
                int offset = 0; int count = 0;
                foreach (var item in group)
                {
                    Buffer.BlockCopy(item.Bytes, 0, bytes, offset, item.Bytes.Length);
                    offset += item.Bytes.Length; count++;
                }
                WriteBatch(group.Key, bytes);
                // Counted once WriteBatch returns; WriteBatch swallows I/O and access errors, so a
                // failed append still counts.
                Interlocked.Add(ref _written, count);
            }
            batch.Clear();
            // One Set per batch wakes a waiting Flush to recheck _written.
            try { Progress.Set(); } catch (ObjectDisposedException) { }
        }
    }

    private static void WriteBatch(string path, byte[] bytes)
    {
        // The lock object is keyed case-insensitively by the path string, so queued and
        // synchronous writes to the same spelling of a path do not interleave.
        lock (Locks.GetOrAdd(path, _ => new object()))
        {
            try
            {
                // Creating the folder on every write lets logging continue if the folder is
                // removed while running.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? LogDir);
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
                try
                {
                    const long MaxSize = 1024 * 1024;
                    // Once the file is over 1 MiB, it is closed, any older .old copy is deleted,
                    // the file is renamed to .old and a new file is opened. The size check runs
                    // before writing, so a file can pass 1 MiB by one batch.
                    if (stream.Length > MaxSize)
                    {
                        stream.Dispose();
                        try { File.Delete(path + ".old"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        try { File.Move(path, path + ".old"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
                    }
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(false);
                }
                finally { stream.Dispose(); }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    private sealed record LogEntry(string Path, byte[] Bytes);
}
