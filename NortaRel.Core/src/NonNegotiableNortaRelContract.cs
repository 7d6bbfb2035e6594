using System.Text.Json;

namespace NortaRel.Core;

/// <summary>
/// Contrato arquitetural imutável. Revisão 13 mantém o vídeo de fidelidade máxima:
/// resolução nativa do HOST, 2–12 Mbps, Level 5.2 e 60 FPS por padrão.
/// QUIC persistente, H.264, Direct P2P, STUN permitido e TURN/relay proibidos.
/// </summary>
public static class NonNegotiableNortaRelContract
{
    public const int Revision = 13;

    // Nenhuma constante abaixo pode ser alterada sem ordem explícita do dono.
    public const bool NativeHostResolution = true;
    public const int MaximumNativeWidth = 8192;
    public const int MaximumNativeHeight = 8192;
    /// <summary>
    /// 40 million is below 8192x8192, so both axes at their maximum exceed the pixel limit.
    /// </summary>
    public const long MaximumNativePixels = 40_000_000L; // High 5.2; nunca recodificar como 1080p.
    public const int DefaultNominalFps = 60;
    public const int LegacyHandshakeMaximumFps = 60;
    public const int MinimumBitrateBps = 2_000_000;
    /// <summary>
    /// Bitrate control is bounded to 2–12 Mbps; the free-encoder guard below is separate from this
    /// range.
    /// </summary>
    public const int MaximumBitrateBps = 12_000_000;
    /// <summary>Guard-rail físico exclusivo dos encoders de FREE. Ele é menor
    /// que qualquer meta útil de FHD/vídeo e não tem relação com a política de
    /// 2–12 Mbps.</summary>
    public const int FreeBandwidthEncoderSafetyBitrateBps = 64_000;
    public const string VideoCodec = "libx264rgb";
    public const string PixelFormat = "bgr0";
    public const string ColorFormat = "RGB 4:4:4";
    public const string H264Profile = "high444";
    public const string EncoderPreset = "veryfast";
    public const string EncoderTune = "zerolatency";
    /// <summary>
    /// QP is kept between 18 and 37; lower values mean finer quantisation.
    /// </summary>
    public const int MinimumQp = 18;
    public const int MaximumQp = 37;
    public const int MaximumEncoderThreads = 6;
    /// <summary>
    /// At 60 fps a 9999-frame GOP spaces scheduled keyframes about 166 seconds apart, so recovery
    /// relies on explicit keyframe requests.
    /// </summary>
    public const int GopSize = 9999; // longo
    /// <summary>
    /// Without B-frames, no frame waits for a later one to be encoded, which keeps latency down.
    /// </summary>
    public const int MaximumBFrames = 0;

    public const bool DirectP2pOnly = true;
    public const bool StunAllowed = true;
    public const bool TurnAllowed = false;
    public const bool RelayAllowed = false;
    public const string ChangePolicy = "PROIBIDO ALTERAR SEM NOVA ORDEM EXPLICITA DO PROPRIETARIO DO NORTAREL";
}
