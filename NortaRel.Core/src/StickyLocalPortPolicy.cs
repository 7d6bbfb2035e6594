namespace NortaRel.Core;

/// <summary>
/// Keeps the direct-transport NAT mapping sticky when media reconnects.
///
/// Letting every reconnect bind a new source port throws away the property
/// that lets the other peer keep sending datagrams here.
///
/// Port zero means "ask the operating system for one fresh ephemeral port".
/// Only an even prior port in the range 1024–65534 is reusable; well-known ports,
/// odd ports and the 65535 boundary are rejected. Recording uses the same predicate.
/// </summary>
public static class StickyLocalPortPolicy
{
    public const int MinReusablePort = 1024;
    public const int MaxReusablePort = 65534;

    /// <summary>
    /// Example: 50000 is reusable; 50001, 1022 and 65535 are not.
    /// </summary>
    public static bool IsReusable(int rememberedLocalPort) =>
        rememberedLocalPort >= MinReusablePort
        && rememberedLocalPort <= MaxReusablePort
        && rememberedLocalPort % 2 == 0;

    /// <summary>
    /// The bind target for a new UDP media endpoint. A zero/invalid memory yields
    /// port zero (ephemeral); a safe prior port is preferred to make reconnect
    /// sticky.
    /// </summary>
    public static int PreferredBindPort(int rememberedLocalPort) =>
        IsReusable(rememberedLocalPort) ? rememberedLocalPort : 0;

    /// <summary>
    /// Recording and binding share one predicate so a recorded port is always one that will be
    /// bound.
    /// </summary>
    public static bool ShouldRecord(int localPort) => IsReusable(localPort);
}

/// <summary>
/// Derives a deterministic symmetric-NAT mapping predictor from two consecutive
/// observed external ports. The mapping is an externally reachable port, not the
/// reusable local UDP source port.
///
/// Candidates continue the observed stride forward from the anchor, in order.
/// </summary>
public static class SymmetricNatPortPredictor
{
    public const int MaxPredictions = 8;
    public const int MaxPlausibleStep = 8;
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    /// <summary>
    /// Predicts from two observed externally-mapped ports. A difference of zero
    /// is stable and yields no candidates. Differences larger than eight are not
    /// trusted as a NAT stride and yield no candidates either.
    ///
    /// The returned sequence is bounded to eight candidates and has no socket or
    /// advertisement side effects.
    /// </summary>
    public static IReadOnlyList<int> Predict(int firstObservedPort, int secondObservedPort)
    {
        // Ports below 1024 or above 65535 in either observation yield no predictions.
        if (!IsUsablePort(firstObservedPort) || !IsUsablePort(secondObservedPort))
            return Array.Empty<int>();

        var stride = secondObservedPort - firstObservedPort;
        if (stride == 0)
            return Array.Empty<int>();
        // Strides of 1 to 8 in either direction are accepted; 9 or more is treated as unrelated
        // mappings.
        if (Math.Abs(stride) > MaxPlausibleStep)
            return Array.Empty<int>();

        var predictions = new List<int>(MaxPredictions);
        var candidate = secondObservedPort;
        // Example: 40000 then 40002 predicts 40004 through 40018, eight in all.
        for (var i = 0; i < MaxPredictions; i++)
        {
            candidate += stride;
            // Stopping keeps the list ascending or descending in stride order; near the edge it
            // may hold fewer than eight.
            if (!IsUsablePort(candidate))
                break; // stop at the first out-of-range predicted port; never wrap or reorder.
            predictions.Add(candidate);
        }

        return predictions;
    }

    public static bool IsPredictable(int firstObservedPort, int secondObservedPort)
    {
        var predictions = Predict(firstObservedPort, secondObservedPort);
        return predictions is { Count: > 0 };
    }

    /// <summary>
    /// Same stride as <see cref="Predict"/>, but anchored on the currently mapped
    /// port so predictions keep flowing from the current truth. A zero stride or one
    /// wider than the plausibility bound returns empty.
    /// </summary>
    public static IReadOnlyList<int> PredictFromCurrentMapping(
        int firstObservedPort, int secondObservedPort, int currentMappedPort)
    {
        if (!IsUsablePort(firstObservedPort) || !IsUsablePort(secondObservedPort)
            || !IsUsablePort(currentMappedPort))
            return Array.Empty<int>();

        var stride = secondObservedPort - firstObservedPort;
        if (stride == 0 || Math.Abs(stride) > MaxPlausibleStep)
            return Array.Empty<int>();

        var predictions = new List<int>(MaxPredictions);
        // Candidates start after the current mapping, not the second observation, so the stride
        // continues from where the mapping is now.
        var candidate = currentMappedPort;
        for (var i = 0; i < MaxPredictions; i++)
        {
            candidate += stride;
            if (!IsUsablePort(candidate))
                break;
            predictions.Add(candidate);
        }

        return predictions;
    }

    private static bool IsUsablePort(int port) => port >= MinPort && port <= MaxPort;
}
