using System.Collections.Generic;

namespace NortaRel.Core;

/// <summary>
/// Preferred UDP sources used before the ephemeral fallback. After a remembered port, port 443
/// is tried because it is broadly allowed by residential routers; when it cannot be used the
/// listener still falls back to port 3478 and then to an ephemeral port,
/// so an unsupported router cannot trap the listener on one fixed port.
/// </summary>
public static class WellKnownUdpBindPolicy
{
    public const int QuicPort = 443;
    public const int StunPort = 3478;

    public static IReadOnlyList<int> BindCandidates(int rememberedLocalPort)
    {
        var candidates = new List<int>(4);
        // A non-positive result means there is no remembered port, and it is skipped.
        int remembered = StickyLocalPortPolicy.PreferredBindPort(rememberedLocalPort);
        if (remembered > 0)
            candidates.Add(remembered);
        // The checks skip 443 or 3478 when it is already the remembered port, so no port is tried
        // twice.
        if (remembered != QuicPort)
            candidates.Add(QuicPort);
        if (remembered != StunPort)
            candidates.Add(StunPort);
        // Port 0 asks the OS for an ephemeral port and is always the last candidate.
        candidates.Add(0);
        return candidates;
    }
}
