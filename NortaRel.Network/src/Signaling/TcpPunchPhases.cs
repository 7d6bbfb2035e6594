namespace NortaRel.Network.Signaling;

/// <summary>
/// Milliseconds spent in each phase of a TCP punch attempt: registering with the signalling
/// server, waiting for the plan, the synchronised start and the socket connect.
/// </summary>
internal readonly record struct TcpPunchPhases(int RegisterMs, int PlanMs, int SyncMs, int SocketMs);
