namespace NortaRel.Core;

/// <summary>
/// Process-wide authentication identity for Tracker API calls over the active
/// NAT route.  Static HttpClient instances are shared, so credentials must enter
/// each rendezvous request rather than becoming their DefaultRequestHeaders.
/// </summary>
public static class P2PAuthState
{
    private static string? _token;
    private static string? _peerId;
    private static string? _deviceId;

    public static string? Token => Volatile.Read(ref _token);
    public static string? PeerId => Volatile.Read(ref _peerId);
    public static string? DeviceId => Volatile.Read(ref _deviceId);

    public static void Set(string? token, string? peerId, string? deviceId)
    {
        // Blank values are stored as null so Apply leaves their headers out.
        Volatile.Write(ref _token, string.IsNullOrWhiteSpace(token) ? null : token);
        Volatile.Write(ref _peerId, string.IsNullOrWhiteSpace(peerId) ? null : peerId);
        Volatile.Write(ref _deviceId, string.IsNullOrWhiteSpace(deviceId) ? null : deviceId);
    }

    /// <summary>
    /// Adds headers to this request only; the device id is stored but never sent.
    /// TryAddWithoutValidation skips header value checks.
    /// </summary>
    public static void Apply(System.Net.Http.HttpRequestMessage request)
    {
        // The values are read once so both headers come from one snapshot of each field, though
        // Set writes the fields separately.
        string? token = Token, peer = PeerId;
        if (!string.IsNullOrEmpty(token)) request.Headers.TryAddWithoutValidation("X-NortaRel-Token", token);
        if (!string.IsNullOrEmpty(peer)) request.Headers.TryAddWithoutValidation("X-NortaRel-Peer", peer);
    }
}
