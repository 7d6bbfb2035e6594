using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Process-level requests to the Windows helper agent (the service behind the "NortaRelInput" pipe,
/// see InputService): relaunching this program as SYSTEM in the interactive session.
/// </summary>
internal static class Program
{
    private const int AgentTimeoutMs = 3000;
    private static readonly string _logFile = LogHelper.GetPath("inputagent.log");

    /// <summary>
    /// Asks the agent to start a new instance of this program as SYSTEM; true when the agent
    /// accepted ("ok"). The request goes over InputService's connection and framing.
    /// </summary>
    public static bool RequestRelaunchAsSystem()
    {
        string? reply = InputService.RequestCommand("relaunch_system", AgentTimeoutMs);
        LogHelper.Write(_logFile, "relaunch_system reply: " + (reply ?? "none"));
        return reply == "ok";
    }
}
