/*
 * Mutable per-route record: last time and protocol, plus the early UDP failure count and UDP
 * instability score, each with its update time.
 */
using System;

namespace NortaRel.Core;

internal sealed class TransportRouteHistoryEntry
{
    public DateTime WhenUtc { get; set; }
    public string Protocol { get; set; }
    public int EarlyUdpFailures { get; set; }
    public DateTime? EarlyUdpFailureUtc { get; set; }
    public int UdpInstabilityScore { get; set; }
    public DateTime? UdpScoreUpdatedUtc { get; set; }
}
