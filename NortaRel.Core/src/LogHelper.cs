/*
 * Appends timestamped UTF-8 lines to log files. Paths under the per-user NortaRel folder go
 * through a bounded queue to one background writer thread, and other paths are written directly on
 * the caller's thread. WriterLoop drains the queue in batches, joins the entries for each file,
 * and passes them to WriteBatch, which locks per path and rotates files past 1 MB. The _enqueued
 * and _written counters and the Progress event let Flush wait for queued lines, and the static
 * constructor hooks Flush to process exit. IO and permission failures are swallowed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace NortaRel.Core;

/// <summary>
/// Persistent diagnostic log. Files live in %LOCALAPPDATA%\NortaRel\. Silently ignores
/// IO failures so logging can never crash the app.
/// </summary>
internal static class LogHelper
{
    private static readonly string LogDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaRel");

    /// <summary>
    /// Keyed case-insensitively, so differently cased spellings of one path share a lock. This
    /// matches the grouping in WriterLoop.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most 8192 entries. When it is full, Write falls back to a synchronous write instead
    /// of blocking.
    /// </summary>
    private static readonly BlockingCollection<LogEntry> Queue = new(new ConcurrentQueue<LogEntry>(), 8192);
    private static readonly AutoResetEvent Progress = new(false);
    private static readonly Thread Writer = StartWriter();

    // Shared between callers, the writer thread and Flush(); always accessed via Interlocked.
    private static long _enqueued;
    private static long _written;

    static LogHelper()
    {
        _ = Writer;
        try { Directory.CreateDirectory(LogDir); }
        catch (IOException) { /* unwritable profile dir: writes are silently dropped */ }
        catch (UnauthorizedAccessException) { }
        // Writer is a background thread and would be stopped at exit with lines still queued.
        // Flushing here gives it up to the default 2000 ms to drain.
        AppDomain.CurrentDomain.ProcessExit += static (_, _) => Flush();
    }

    internal static string GetPath(string name) => System.IO.Path.Combine(LogDir, name);

    /// <summary>Queue an append without making the caller wait for disk IO.</summary>
    internal static void Write(string path, string msg)
    {
        try
        {
            // The line is encoded once here, so the writer thread only copies bytes. The timestamp
            // is local time with millisecond precision.
            var bytes = Encoding.UTF8.GetBytes($"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            // Paths outside LogDir skip the queue and are never counted in _enqueued, so Flush
            // does not wait for them.
            if (!IsManagedLogPath(path))
            {
                WriteBatch(path, bytes);
                return;
            }
            // A timeout of 0 makes TryAdd fail at once when the queue is full. The counter rises
            // only after a successful add, so _written can always catch up to it.
            if (Queue.TryAdd(new LogEntry(path, bytes), 0))
                Interlocked.Increment(ref _enqueued);
            else
                WriteBatch(path, bytes); // queue full: write synchronously instead of dropping
        }
        catch (IOException) { /* never let logging crash the app */ }
        catch (UnauthorizedAccessException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>Wait until every line queued before this call reached disk.</summary>
    internal static bool Flush(int timeoutMs = 2000)
    {
        // Only lines enqueued before this read are waited for. If the writer stalls with a 2000 ms
        // timeout, the loop rechecks at least every 50 ms and returns false once the deadline
        // passes.
        long target = Interlocked.Read(ref _enqueued);
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (Interlocked.Read(ref _written) < target)
        {
            int remaining = (int)Math.Max(0, deadline - Environment.TickCount64);
            if (remaining <= 0) return false;
            // An AutoResetEvent releases only one waiter per Set. The 50 ms cap lets other
            // concurrent Flush callers recheck the counters on their own.
            try { Progress.WaitOne(Math.Min(remaining, 50)); }
            catch (ObjectDisposedException) { return false; }
        }
        return true;
    }

    private static bool IsManagedLogPath(string path)
    {
        string full;
        // A path that cannot be resolved counts as unmanaged and is written synchronously.
        try { full = System.IO.Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        // The trailing separator stops a sibling folder whose name merely starts with "NortaRel"
        // from counting as managed.
        string root = System.IO.Path.GetFullPath(LogDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static Thread StartWriter()
    {
        var thread = new Thread(WriterLoop)
        {
            IsBackground = true,
            Name = "NortaRel.LogWriter",
            Priority = ThreadPriority.BelowNormal,
        };
        thread.Start();
        return thread;
    }

    private static void WriterLoop()
    {
        var batch = new List<LogEntry>(256);
        while (true)
        {
            // Take blocks until an entry arrives. It throws InvalidOperationException only when
            // the collection is completed and empty, which ends the loop.
            try { batch.Add(Queue.Take()); }
            catch (InvalidOperationException) { break; }
            while (batch.Count < 256 && Queue.TryTake(out var item)) batch.Add(item);
            // Grouping opens each file once per batch, and GroupBy keeps queue order within a
            // group. For [a.log x, b.log y, a.log z], a.log receives x then z in one write.
            foreach (var file in batch.GroupBy(static x => x.Path, StringComparer.OrdinalIgnoreCase))
            {
                byte[] bytes = new byte[file.Sum(static x => x.Bytes.Length)];
                int offset = 0, count = 0;
                foreach (var entry in file)
                {
                    Buffer.BlockCopy(entry.Bytes, 0, bytes, offset, entry.Bytes.Length);
                    offset += entry.Bytes.Length;
                    count++;
                }
                WriteBatch(file.Key, bytes);
                // Counts advance even when WriteBatch swallowed an IO error, so Flush never waits
                // forever on a failing file.
                Interlocked.Add(ref _written, count);
            }
            batch.Clear();
            // Wakes a waiting Flush after each batch so it can recheck _written.
            try { Progress.Set(); }
            catch (ObjectDisposedException) { /* process is tearing down */ }
        }
    }

    private static void WriteBatch(string path, byte[] bytes)
    {
        // The writer thread and synchronous callers share this per-path lock, so rotation and
        // appends to one file never interleave.
        var mutex = Locks.GetOrAdd(path, static _ => new object());
        lock (mutex)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? LogDir);
                var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
                try
                {
                    // Size is checked before the append, so a file can exceed 1 MB by one batch.
                    // If the delete or move fails, the reopened stream simply appends to the
                    // existing file.
                    if (fs.Length > 1048576)
                    { // rotate at 1 MB, keep exactly one .old
                        fs.Dispose();
                        try { File.Delete(path + ".old"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        try { File.Move(path, path + ".old"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                            FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
                    }
                    fs.Write(bytes);
                    // Passing false hands the buffered bytes to the operating system without
                    // forcing them to the physical disk.
                    fs.Flush(false);
                }
                finally { fs.Dispose(); }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private sealed record LogEntry(string Path, byte[] Bytes);
}
