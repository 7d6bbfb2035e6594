namespace NortaRel.Core;

/// <summary>
/// Immutable product contract. Every value below was explicitly ordered by the
/// owner and must not be changed, weakened or replaced by an implementation
/// convenience. A change requires a new explicit owner order and a new contract
/// revision.
/// </summary>
public static class NonNegotiableNortaRelContract
{
    public const int Revision = 11;

    /// <summary>The host must use its real Windows mode; no fixed output profile.</summary>
    public const bool NativeHostResolution = true;
    /// <summary>
    /// Width and height are each capped on their own, yet 8192 by 8192 is about 67 million pixels,
    /// so the pixel cap below is the tighter limit for large modes.
    /// </summary>
    public const int MaximumNativeWidth = 8192;
    public const int MaximumNativeHeight = 8192;

    /// <summary>Extreme but explicit upper bound on native pixels per frame.</summary>
    public const long MaximumNativePixels = 40_000_000L;

    public const int DefaultNominalFps = 60;

    /// <summary>
    /// Wire v4 negotiation carries the host's advertised target fps. This cap protects legacy
    /// 60 Hz decoders; v8 peers negotiate the real fixed step from the exact host monitor.
    /// </summary>
    public const int LegacyHandshakeMaximumFps = 60;

    /// <summary>
    /// Bitrate stays between 2 and 12 Mbit/s, with the minimum six times below the maximum.
    /// </summary>
    public const int MinimumBitrateBps = 2_000_000;
    public const int MaximumBitrateBps = 12_000_000;

    /// <summary>Only below this measured rate may the fallback transport add minimal fragmentation headroom.</summary>
    public const int MinimumBlindTcpBitrateBps = 500_000;

    // Video transport / encoder.
    public const string VideoCodec = "libx264rgb";
    /// <summary>
    /// The pixel format, colour format and profile go together: bgr0 input through libx264rgb keeps
    /// full 4:4:4 colour, which needs the high444 profile.
    /// </summary>
    public const string PixelFormat = "bgr0";
    public const string ColorFormat = "RGB 4:4:4";
    public const string H264Profile = "high444";
    public const string EncoderPreset = "veryfast";
    public const string EncoderTune = "zerolatency";
    /// <summary>
    /// Together with MaximumQp this bounds the quantizer to 18..37; a lower value means finer
    /// quality at more bits.
    /// </summary>
    public const int MinimumQp = 18;

    /// <summary>
    /// Constrained desktop motion may use a WebRTC-style QP ceiling, but only while
    /// the sender's encoding deadline is healthy. Pressure handling remains the place
    /// that protects a saturated x264 worker instead of making the encoder ever slower.
    /// </summary>
    public const int MaximumQp = 37;

    /// <summary>
    /// High-resolution hosts benefit from a wider x264 worker gate: screen motion can
    /// become expensive exactly because macroblock rows are bound by a gap-free dependency
    /// wavefront. The explicit limit preserves a small native slice pool on high-core-count
    /// capture workstations.
    /// Added workers still adhere to the profile's zero-B-frame zero-latency contract.
    /// </summary>
    public const int MaximumEncoderThreads = 6;

    /// <summary>Exactly 9 999 frames: about 2 minutes 46 seconds at 60 fps.</summary>
    public const int GopSize = 9999;

    /// <summary>
    /// Zero B-frames keeps each frame decodable without waiting for later frames, which the
    /// zerolatency tune depends on.
    /// </summary>
    public const int MaximumBFrames = 0;

    // Connectivity.
    public const bool DirectP2pOnly = true;
    /// <summary>
    /// STUN may be used to discover a direct path, but with TURN and relays both disallowed a peer
    /// pair that cannot connect directly gets no fallback route.
    /// </summary>
    public const bool StunAllowed = true;
    public const bool TurnAllowed = false;
    public const bool RelayAllowed = false;

    /// <summary>
    /// Runtime text kept verbatim; it restates in Portuguese the rule in the class summary.
    /// </summary>
    public const string ChangePolicy =
        "PROIBIDO ALTERAR SEM NOVA ORDEM EXPLICITA DO PROPRIETARIO DO NORTAREL";
}
