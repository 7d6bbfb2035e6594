/*
 * Carries one ICE attempt's candidate counts, checklist pair states, checks sent and nomination
 * for logging. The trailing counters default to -1, the same value Unavailable gives every count,
 * so -1 reads as not supplied rather than zero.
 */
namespace NortaRel.Core;

public readonly record struct IceAttemptDiagnostics(
    string IceConnectionState,
    string GatheringState,
    int LocalCandidates,
    int RemoteCandidates,
    int ChecklistPairs,
    int PairsWaiting,
    int PairsInProgress,
    int PairsSucceeded,
    int PairsFailed,
    int ChecksSent,
    bool HasNominated,
    int PairsUdp = -1,
    int PairsTcp = -1,
    string NominatedProtocol = "",
    int PairsRequestReceived = -1,
    int PairsV4 = -1,
    int PairsV6 = -1,
    int PairsSucceededUdp = -1,
    int PairsSucceededTcp = -1)
{
    /// <summary>
    /// Keeps only the given connection state, reports gathering as unavailable, and sets every
    /// count to -1 with nothing nominated.
    /// </summary>
    public static IceAttemptDiagnostics Unavailable(string iceConnectionState) =>
        new(IceConnectionState: iceConnectionState,
            GatheringState: "unavailable",
            LocalCandidates: -1,
            RemoteCandidates: -1,
            ChecklistPairs: -1,
            PairsWaiting: -1,
            PairsInProgress: -1,
            PairsSucceeded: -1,
            PairsFailed: -1,
            ChecksSent: -1,
            HasNominated: false);

    /// <summary>
    /// Renders space-separated key=value pairs on one line. HasNominated prints as 1 or 0, and a
    /// null or empty protocol prints as none. PairsSucceededUdp and PairsSucceededTcp are not
    /// included.
    /// </summary>
    public string ToCompactString() =>
        $"ice={IceConnectionState} gather={GatheringState} " +
        $"cand_local={LocalCandidates} cand_remote={RemoteCandidates} " +
        $"pairs={ChecklistPairs} waiting={PairsWaiting} in_progress={PairsInProgress} " +
        $"succeeded={PairsSucceeded} failed={PairsFailed} " +
        $"checks_sent={ChecksSent} nominated={(HasNominated ? 1 : 0)} " +
        $"pairs_udp={PairsUdp} pairs_tcp={PairsTcp} req_received={PairsRequestReceived} " +
        $"pairs_v4={PairsV4} pairs_v6={PairsV6} " +
        $"nominated_proto={(string.IsNullOrEmpty(NominatedProtocol) ? "none" : NominatedProtocol)}";
}
