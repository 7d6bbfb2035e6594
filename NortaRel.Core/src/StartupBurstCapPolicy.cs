namespace NortaRel.Core;

/// <summary>
/// Caps the initial send burst at stream creation.
/// </summary>
public static class StartupBurstCapPolicy
{
    /// <summary>
    /// With a confirmed receiver bitrate the burst is capped at this multiple of it.
    /// </summary>
    public const int ConfirmedBitrateMultiple = 2;

    /// <summary>
    /// Burst ceiling applied by <see cref="ApplyWithCeiling"/> while no receiver
    /// bitrate has been confirmed.
    /// </summary>
    public const int AbsoluteCeilingKbps = 2500;

    /// <summary>
    /// With no confirmed receiver bitrate but a known pacer target, the burst is
    /// capped at this multiple of the pacer's target budget.
    /// </summary>
    public const int UnconfirmedPacingMultiple = 2;

    /// <summary>
    /// Lowest value a multiple-based cap is raised to.
    /// </summary>
    public const int MinimumBurstKbps = 1500;

    /// <summary>
    /// Returns the starting burst budget: the request capped at a multiple of the
    /// confirmed bitrate, else at a multiple of the pacer target, never lower than
    /// <see cref="MinimumBurstKbps"/>. With neither known the request is used as-is.
    /// </summary>
    public static int Apply(int requestedKbps, int confirmedBitrateKbps, int pacingTargetKbps = 0)
    {
        long cap;
        if (confirmedBitrateKbps > 0)
        {
            // Multiplying in long keeps a very large confirmed bitrate from overflowing before the
            // comparison.
            cap = confirmedBitrateKbps * (long)ConfirmedBitrateMultiple;
        }
        else if (pacingTargetKbps > 0)
        {
            cap = pacingTargetKbps * (long)UnconfirmedPacingMultiple;
        }
        else
        {
            // With no evidence at all, not even the minimum floor applies.
            return requestedKbps;
        }

        // Example: a pacer target of 600 kbps gives a 1200 cap, raised to 1500; a request of 4000
        // then yields 1500.
        if (cap < MinimumBurstKbps)
            cap = MinimumBurstKbps;

        // The cap only ever lowers a request; a request below the floor passes unchanged.
        return requestedKbps > cap ? (int)cap : requestedKbps;
    }

    /// <summary>
    /// Like <see cref="Apply"/>, but with no confirmed receiver bitrate the result is
    /// further limited to <see cref="AbsoluteCeilingKbps"/>.
    /// </summary>
    public static int ApplyWithCeiling(int requestedKbps, int confirmedBitrateKbps, int pacingTargetKbps)
    {
        int burst = Apply(requestedKbps, confirmedBitrateKbps, pacingTargetKbps);
        if (confirmedBitrateKbps > 0)
            return burst; // confirmed path — unchanged.

        // Example: pacer 2000 gives cap 4000, a request of 3500 stays 3500, then the ceiling
        // yields 2500.
        return Math.Min(burst, AbsoluteCeilingKbps);
    }
}
