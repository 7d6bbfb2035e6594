using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Client of the Windows helper agent (the NortaRelHelper service, "InputAgent"), which injects
/// input and touches the clipboard and browser from the interactive desktop. Mouse and keyboard
/// events travel as the 17-byte <see cref="InputBinaryProtocol"/> frame; clipboard and URL
/// requests as text commands "clip_set,&lt;base64&gt;" and "open_url,&lt;base64&gt;". As in
/// <see cref="ClipboardPipeClient"/>, every frame is a 4-byte little-endian length followed by the
/// body, the agent answers each request with one UTF-8 frame ("ok" when applied), and one shared
/// connection is torn down on any IO failure and reopened lazily.
/// </summary>
internal static class InputService
{
    private const string PIPE_NAME = "NortaRelInput";
    private const int CONNECT_TIMEOUT_MS = 500;
    private const int RECONNECT_THROTTLE_MS = 500;
    private const int INPUT_TIMEOUT_MS = 500;
    private const int URL_TIMEOUT_MS = 2000;

    /// <summary>Reply given when the frame reached the agent but its answer was lost.</summary>
    public const string DeliveryUnknownReply = "delivery_unknown";

    /// <summary>Reply given when the agent could not be reached before the frame was written.</summary>
    public const string PipeUnavailableReply = "pipe_unavailable";

    /// <summary>Reply given for an action the binary protocol does not know.</summary>
    public const string UnsupportedReply = "unsupported";

    private static NamedPipeClientStream? _pipe;

    private static readonly string _logFile = LogHelper.GetPath("inputagent.log");

    private static void Log(string msg)
    {
        LogHelper.Write(_logFile, msg);
    }

    /// <summary>
    /// One request at a time: each exchange writes and then reads the same pipe, so parallel IO
    /// would interleave the stream.
    /// </summary>
    private static readonly SemaphoreSlim _sem = new(1, 1);

    private static DateTime _lastConnectAttempt = DateTime.MinValue;

    /// <summary>
    /// Outcome of one injected event: whether the agent applied it, its reply ("ok", the agent's
    /// failure text, <see cref="DeliveryUnknownReply"/> or <see cref="PipeUnavailableReply"/>)
    /// and the round trip to the agent in milliseconds.
    /// </summary>
    internal readonly record struct InputApplyTelemetry(bool Applied, string Reply, double AgentMs);

    public static bool EnsureConnected()
    {
        if (!_sem.Wait(CONNECT_TIMEOUT_MS + RECONNECT_THROTTLE_MS))
            return false;
        try
        {
            return EnsureConnectedLocked();
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>
    /// Injects one remote input action ("move", "left_down", "scroll", "key_down", "ctrl_alt_del"
    /// …) at absolute desktop coordinates; extra carries the wheel delta. Keys pass their
    /// virtual-key code as x. A failure before the frame was fully written, or an explicit agent
    /// failure, is retried once where <see cref="InputDeliveryRetryPolicy"/> allows it.
    /// </summary>
    public static InputApplyTelemetry ApplyRemoteInput(string action, int x = 0, int y = 0, int extra = 0)
    {
        var frame = new byte[InputBinaryProtocol.FrameLength];
        if (!InputBinaryProtocol.TryEncode($"{action},{x},{y},{extra}", frame, out _))
            return new InputApplyTelemetry(false, UnsupportedReply, 0);

        long started = Stopwatch.GetTimestamp();
        string? reply = Request(frame, INPUT_TIMEOUT_MS, out bool committed);
        if (reply is null && InputDeliveryRetryPolicy.ShouldRetryAfterFailure(action, committed))
        {
            Thread.Sleep(InputResiliencePolicy.PipeRetryDelayMs);
            reply = Request(frame, INPUT_TIMEOUT_MS, out committed);
        }
        else if (reply is not null && reply != "ok" &&
                 InputDeliveryRetryPolicy.CanRetryExplicitSendInputFailure(action))
        {
            reply = Request(frame, INPUT_TIMEOUT_MS, out committed);
        }
        double agentMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        if (reply is null)
        {
            // A frame that was written may have been applied even though no answer came back.
            string unknown = committed ? DeliveryUnknownReply : PipeUnavailableReply;
            Log($"Input {action} not confirmed: {unknown}");
            return new InputApplyTelemetry(false, unknown, agentMs);
        }
        return new InputApplyTelemetry(reply == "ok", reply, agentMs);
    }

    public static bool KeyDown(int vk) => ApplyRemoteInput("key_down", vk).Applied;

    public static bool KeyUp(int vk) => ApplyRemoteInput("key_up", vk).Applied;

    /// <summary>
    /// Releases every key and mouse button the viewer left held, buttons at the last pointer
    /// position. Releases are idempotent on the agent, so all are sent even if one fails.
    /// </summary>
    public static void ReleasePressedInput(
        IEnumerable<byte> keys,
        bool leftPressed,
        bool rightPressed,
        bool middlePressed,
        bool x1Pressed,
        bool x2Pressed,
        int x,
        int y)
    {
        foreach (byte vk in keys)
            KeyUp(vk);
        if (leftPressed) ApplyRemoteInput("left_up", x, y);
        if (rightPressed) ApplyRemoteInput("right_up", x, y);
        if (middlePressed) ApplyRemoteInput("middle_up", x, y);
        if (x1Pressed) ApplyRemoteInput("x1_up", x, y);
        if (x2Pressed) ApplyRemoteInput("x2_up", x, y);
    }

    /// <summary>
    /// Writes the clipboard of the interactive desktop through the agent.
    /// </summary>
    public static bool SetClipboardTextViaAgent(string text, int timeoutMs)
    {
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        return Request(Encoding.UTF8.GetBytes("clip_set," + b64), timeoutMs, out _) == "ok";
    }

    /// <summary>
    /// Opens the URL in the interactive user's browser through the agent; without the agent it is
    /// opened from this process, and a failure there reaches the caller as an exception.
    /// </summary>
    public static void OpenUrlViaAgent(string url)
    {
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
        if (Request(Encoding.UTF8.GetBytes("open_url," + b64), URL_TIMEOUT_MS, out _) == "ok")
            return;
        Log("open_url via agent failed; opening from this process");
        using var browser = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Sends one text command to the agent on the shared connection; its reply, or null when
    /// none came within <paramref name="timeoutMs"/>.
    /// </summary>
    public static string? RequestCommand(string command, int timeoutMs)
        => Request(Encoding.UTF8.GetBytes(command), timeoutMs, out _);

    /// <summary>
    /// Request/response framing de 4 bytes LE + body. committed tells whether the whole request
    /// frame was written and flushed, i.e. whether the agent may have acted on it.
    /// </summary>
    private static string? Request(byte[] body, int timeoutMs, out bool committed)
    {
        committed = false;
        var deadline = Environment.TickCount64 + timeoutMs;
        if (!_sem.Wait(timeoutMs))
            return null;
        try
        {
            if (!EnsureConnectedLocked())
                return null;

            var pipe = _pipe!;
            var hdr = BitConverter.GetBytes(body.Length);
            try
            {
                ClipboardPipeClient.IoWait(pipe.WriteAsync(hdr, 0, 4), deadline, "write header");
                ClipboardPipeClient.IoWait(pipe.WriteAsync(body, 0, body.Length), deadline, "write body");
                ClipboardPipeClient.IoWait(pipe.FlushAsync(), deadline, "flush");
                committed = true;

                var lenBuf = new byte[4];
                if (ClipboardPipeClient.ReadExact(pipe, lenBuf, 4, deadline) < 4)
                {
                    Teardown();
                    return null;
                }

                var len = BitConverter.ToInt32(lenBuf, 0);
                // A negative length or one above 4 MiB means the stream is out of step.
                if (len < 0 || len > 4 * 1024 * 1024)
                {
                    Teardown();
                    return null;
                }
                if (len == 0) return "";

                var resp = new byte[len];
                if (ClipboardPipeClient.ReadExact(pipe, resp, len, deadline) < len)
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
            _sem.Release();
        }
    }

    private static bool EnsureConnectedLocked()
    {
        if (_pipe is { IsConnected: true })
            return true;

        Teardown();

        // With the agent down, at most one connect attempt per 500 ms.
        var elapsed = (DateTime.UtcNow - _lastConnectAttempt).TotalMilliseconds;
        if (elapsed < RECONNECT_THROTTLE_MS)
            return false;
        _lastConnectAttempt = DateTime.UtcNow;

        try
        {
            var p = new NamedPipeClientStream(".", PIPE_NAME,
                PipeDirection.InOut, PipeOptions.Asynchronous);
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
        SafeRun.Safe(() => _pipe?.Dispose());
        _pipe = null;
    }
}
