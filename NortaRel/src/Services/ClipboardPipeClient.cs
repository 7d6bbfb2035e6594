/*
 * Reads and writes clipboard text through a named pipe server on the local machine, using
 * length-prefixed request/response frames. GetText and SetText build text commands and hand them
 * to Request. Request serializes callers with a one-slot semaphore and reconnects the shared
 * static pipe when needed. It then writes a 4-byte length and the UTF-8 body and reads a reply in
 * the same framing. Every I/O step draws on one deadline derived from the caller's timeout, and
 * I/O or framing failures dispose the pipe so a later call reconnects, subject to a half-second
 * throttle.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

internal static class ClipboardPipeClient
{
    private const string PIPE_NAME = "ObleZoClipboard";
    private const int CONNECT_TIMEOUT_MS = 500;
    private const int RECONNECT_THROTTLE_MS = 500;

    /// <summary>
    /// Shared by all callers; it is only read or replaced while the semaphore is held, inside
    /// Request and the helpers it calls.
    /// </summary>
    private static NamedPipeClientStream? _pipe;

    private static readonly string _logFile = LogHelper.GetPath("clipboardpipe.log");

    private static void Log(string msg)
    {
        LogHelper.Write(_logFile, msg);
    }

    /// <summary>
    /// Serializa requests através de um semáforo de 1 slot.
    /// Sequência envolve escrita e leitura do mesmo pipe; IO paralelo
    /// embaralharia o stream.
    /// </summary>
    private static readonly SemaphoreSlim _sem = new(1, 1);

    /// <summary>
    /// Only touched under the semaphore; it starts at MinValue so the first connect attempt is
    /// never throttled.
    /// </summary>
    private static DateTime _lastConnectAttempt = DateTime.MinValue;

    /// <summary>
    /// Expects a reply of "clip:" plus base64 of UTF-8 text. Any other reply, a failed request or
    /// bad base64 gives null, while an empty payload means an empty clipboard and returns "". For
    /// example, "clip:aGk=" yields "hi".
    /// </summary>
    public static string? GetText(int timeoutMs)
    {
        var response = Request("clip_get", timeoutMs);
        if (response is null || !response.StartsWith("clip:", StringComparison.Ordinal))
            return null;
        // Skips the five characters of the "clip:" prefix.
        var b64 = response.Substring(5);
        if (b64.Length == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch (FormatException)
        {
            return null;
        }
        catch (DecoderFallbackException)
        {
            // GetString é overridable em Encoding; implementações custom podem
            // propagar (default não propaga, mas defendemos).
            return null;
        }
    }

    public static bool SetText(string text, int timeoutMs)
    {
        // A null text is sent as an empty string. The base64 alphabet has no commas, so the
        // payload cannot be confused with the separator after "clip_set".
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        var response = Request("clip_set," + b64, timeoutMs);
        // Only an exact "ok" counts as success; any other reply, or null from a failed request,
        // returns false.
        return response == "ok";
    }

    /// <summary>
    /// Request/response framing de 4 bytes LE + body UTF-8.
    /// </summary>
    private static string? Request(string cmd, int timeoutMs)
    {
        // Cada IO (write/read) recebe o tempo restante do orçamento total.
        var deadline = Environment.TickCount64 + timeoutMs;

        // The deadline was fixed before this wait, so time spent queued behind another caller is
        // taken from the budget left for I/O.
        if (!_sem.Wait(timeoutMs))
            return null;
        try
        {
            if (!EnsureConnectedLocked())
                return null;

            // Non-null after a successful EnsureConnectedLocked, and no other caller can replace
            // it while the semaphore is held.
            var pipe = _pipe!;
            var body = Encoding.UTF8.GetBytes(cmd);
            // The header is the 4-byte int length of the UTF-8 body in bytes, not the character
            // count of cmd.
            var hdr = BitConverter.GetBytes(body.Length);

            try
            {
                IoWait(pipe.WriteAsync(hdr, 0, 4), deadline, "write header");
                IoWait(pipe.WriteAsync(body, 0, body.Length), deadline, "write body");
                IoWait(pipe.FlushAsync(), deadline, "flush");

                var lenBuf = new byte[4];
                // A short read means EOF, timeout or an I/O error, and the stream may be left
                // mid-frame. The pipe is therefore discarded rather than reused, which also
                // applies to the exceptions caught below.
                if (ReadExact(pipe, lenBuf, 4, deadline) < 4)
                {
                    Teardown();
                    return null;
                }

                var len = BitConverter.ToInt32(lenBuf, 0);
                // Lengths below zero or above 4 MiB are treated as a corrupt stream and rejected
                // before any buffer is allocated.
                if (len < 0 || len > 4 * 1024 * 1024)
                {
                    Teardown();
                    return null;
                }
                // A zero-length reply returns "" without a second read.
                if (len == 0) return "";

                var resp = new byte[len];
                if (ReadExact(pipe, resp, len, deadline) < len)
                {
                    Teardown();
                    return null;
                }
                return Encoding.UTF8.GetString(resp);
            }
            catch (IOException) { Teardown(); return null; }
            catch (ObjectDisposedException) { Teardown(); return null; }
            catch (OperationCanceledException) { Teardown(); return null; }
            catch (DecoderFallbackException) { Teardown(); return null; }
        }
        finally
        {
            // Reached only after a successful Wait, so each release matches one acquire.
            _sem.Release();
        }
    }

    /// <summary>
    /// Clamped at zero: a deadline of 1000 with TickCount64 at 1200 gives 0, which both callers
    /// treat as already expired.
    /// </summary>
    private static int Remaining(long deadline) =>
        (int)Math.Max(0L, deadline - Environment.TickCount64);

    /// <summary>Aguarda uma Task até o orçamento restante; lança IOException em timeout.</summary>
    internal static void IoWait(Task t, long deadline, string label)
    {
        // On timeout the task is not cancelled; the IOException makes Request tear down the pipe,
        // which disposes the stream beneath the pending operation.
        var wait = Remaining(deadline);
        try
        {
            if (wait <= 0 || !t.Wait(wait))
                throw new IOException("clipboard pipe timeout (" + label + ")");
        }
        catch (AggregateException agg) when (agg.InnerException != null)
        {
            // Unwraps the task's fault so Request's catch clauses see the IOException or
            // ObjectDisposedException itself instead of an AggregateException.
            throw agg.InnerException;
        }
    }

    /// <summary>
    /// Requires the semaphore to be held. A connected pipe is reused; otherwise any leftover is
    /// disposed and at most one connect is tried per RECONNECT_THROTTLE_MS. After a failed attempt
    /// at 0 ms, calls at 100 and 400 ms return false at once, and a call at 600 ms tries again.
    /// </summary>
    private static bool EnsureConnectedLocked()
    {
        if (_pipe is { IsConnected: true })
            return true;

        Teardown();

        // Throttle: evita spin quando service está parado
        // (toda chamada faria tentativa nova).
        var elapsed = (DateTime.UtcNow - _lastConnectAttempt).TotalMilliseconds;
        if (elapsed < RECONNECT_THROTTLE_MS)
            return false;
        // Stamped before connecting, so failed attempts count toward the throttle too.
        _lastConnectAttempt = DateTime.UtcNow;

        try
        {
            var p = new NamedPipeClientStream(".", PIPE_NAME,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // Blocks for up to CONNECT_TIMEOUT_MS regardless of the caller's deadline.
            p.Connect(CONNECT_TIMEOUT_MS);
            _pipe = p;
            return true;
        }
        catch (TimeoutException) { Teardown(); return false; }
        catch (IOException ioex)
        {
            Log("Pipe connect IO ERR: " + ioex.Message);
            Teardown();
            return false;
        }
        catch (UnauthorizedAccessException uaex)
        {
            Log("Pipe connect denied: " + uaex.Message);
            Teardown();
            return false;
        }
    }

    private static void Teardown()
    {
        // _pipe is cleared after the guarded Dispose, so the next request takes the reconnect
        // path.
        SafeRun.Safe(() => _pipe?.Dispose());
        _pipe = null;
    }

    /// <summary>
    /// Lê exatamente <paramref name="count"/> bytes com deadline total.
    /// Retorna número de bytes realmente lidos (pode ser menos se EOF
    /// ou timeout — caller verifica comparando com count).
    /// </summary>
    internal static int ReadExact(Stream s, byte[] buf, int count, long deadline)
    {
        // Each pass reads with whatever remains of the shared deadline, and partial reads
        // accumulate. For count 4, reads of 3 and then 1 bytes complete, while 3 bytes followed by
        // EOF returns 3.
        int off = 0;
        while (off < count)
        {
            var wait = Remaining(deadline);
            if (wait <= 0) return off;

            int n;
            try
            {
                var t = s.ReadAsync(buf, off, count - off);
                if (!t.Wait(wait)) return off;   // deadline estourou — caller limpa pipe
                n = t.Result;
            }
            catch (AggregateException ae) when (ae.InnerException is IOException or ObjectDisposedException or OperationCanceledException)
            {
                return off;
            }
            catch (IOException)
            {
                return off;
            }
            catch (ObjectDisposedException) { return off; }
            catch (OperationCanceledException) { return off; }

            if (n == 0) return off;   // peer fechou
            off += n;
        }
        return off;
    }
}
