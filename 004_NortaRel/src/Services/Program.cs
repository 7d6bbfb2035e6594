using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Process-level requests to the Windows helper agent (the service behind the "NortaRelInput" pipe,
/// see InputService): relaunching this program as SYSTEM in the interactive session.
/// </summary>
internal static class Program
{
    private const string AgentPipeName = "NortaRelInput";
    private const int AgentTimeoutMs = 3000;
    private static readonly string _logFile = LogHelper.GetPath("inputagent.log");

    /// <summary>
    /// Asks the agent to start a new instance of this program as SYSTEM; true when the agent
    /// accepted ("ok").
    /// </summary>
    public static bool RequestRelaunchAsSystem()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AgentPipeName, PipeDirection.InOut);
            pipe.Connect(AgentTimeoutMs);
            pipe.ReadTimeout = AgentTimeoutMs;
            // Same framing as the agent's other requests: 4-byte little-endian length, UTF-8 body.
            var body = Encoding.UTF8.GetBytes("relaunch_system");
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();

            var lenBuf = new byte[4];
            pipe.ReadExactly(lenBuf, 0, 4);
            int len = BitConverter.ToInt32(lenBuf, 0);
            if (len is < 0 or > 4096) return false;
            var reply = new byte[len];
            pipe.ReadExactly(reply, 0, len);
            var text = Encoding.UTF8.GetString(reply);
            LogHelper.Write(_logFile, "relaunch_system reply: " + text);
            return text == "ok";
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException
                                       or InvalidOperationException or EndOfStreamException)
        {
            LogHelper.Write(_logFile, $"relaunch_system failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
