using System;

namespace NortaRel.Core;

/// <summary>
/// Controla caminhos de vídeo opt-in. Ficar sem feature avançada NÃO significa
/// perder capacidade principal de acesso remoto: o caminho validado de captura,
/// decode, ROI, RTX e apresentação continua em uso. Ele controla apenas
/// experimentos adicionais ainda bloqueados por critério de performance, decode
/// ou sincronização.
///
/// Safe Mode nunca é ativado: a tela ativa não é rebaixada. Quando uma feature
/// avançada é desligada, o helper continua na tela/RTP/cliente existentes sem
/// oferecer um segundo transporte de vídeo.
/// </summary>
public static class SafeVideoFeaturePolicy
{
    private const string AsyncCaptureSwitch = "NortaRel.Video.AsyncCapture";
    private const string GpuDecodeSwitch = "NortaRel.Video.GpuDecode";
    private const string AdaptiveReorderSwitch = "NortaRel.Video.AdaptiveReorder";
    private const string RtxSwitch = "NortaRel.Video.Rtx";
    private const string FrameDeadlinesSwitch = "NortaRel.Video.FrameDeadlines";
    private const string StartupIdrBoostSwitch = "NortaRel.Video.StartupIdrBoost";
    private const string StagingRingSwitch = "NortaRel.Video.StagingRing";
    private const string D3D11UploadSwitch = "NortaRel.Video.D3D11Upload";
    private const string IceRestartSwitch = "NortaRel.Network.IceRestart";
    private const string NativeDecoderBuffersSwitch = "NortaRel.Video.NativeDecoderBuffers";

    /// <summary>
    /// These always report false, so callers never enter a safe mode.
    /// </summary>
    public static bool IsSafeMode => false;
    public static bool AsyncCaptureEnabled => FeatureEnabled(AsyncCaptureSwitch, true);
    public static bool GpuDecodeEnabled => FeatureEnabled(GpuDecodeSwitch, true);
    public static bool AdaptiveReorderEnabled => FeatureEnabled(AdaptiveReorderSwitch, true);
    public static bool RtxEnabled => FeatureEnabled(RtxSwitch, true);
    public static bool FrameDeadlinesEnabled => FeatureEnabled(FrameDeadlinesSwitch, true);
    public static bool StartupIdrBoostEnabled => FeatureEnabled(StartupIdrBoostSwitch, true);
    public static bool StagingRingEnabled => FeatureEnabled(StagingRingSwitch, true);
    /// <summary>
    /// This is the only switch that is off unless explicitly enabled.
    /// </summary>
    public static bool D3D11UploadEnabled => FeatureEnabled(D3D11UploadSwitch, false);
    public static bool IceRestartEnabled => FeatureEnabled(IceRestartSwitch, true);
    public static bool NativeDecoderBuffersEnabled => FeatureEnabled(NativeDecoderBuffersSwitch, true);

    public static string Summary
        => $"async={(AsyncCaptureEnabled ? 1 : 0)} gpu={(GpuDecodeEnabled ? 1 : 0)} " +
           $"reorder={(AdaptiveReorderEnabled ? 1 : 0)} rtx={(RtxEnabled ? 1 : 0)} " +
           $"deadlines={(FrameDeadlinesEnabled ? 1 : 0)} idr={(StartupIdrBoostEnabled ? 1 : 0)} " +
           $"ring={(StagingRingEnabled ? 1 : 0)} upload11={(D3D11UploadEnabled ? 1 : 0)} " +
           $"ice_restart={(IceRestartEnabled ? 1 : 0)} native_decode={(NativeDecoderBuffersEnabled ? 1 : 0)}";

    public static bool ForceSafeMode(string reason) => false;

    internal static void ClearSafeModeForTests()
    {
    }

    private static bool FeatureEnabled(string appContextSwitch, bool defaultValue)
    {
        // An AppContext switch takes priority over the environment variable.
        if (AppContext.TryGetSwitch(appContextSwitch, out bool enabled))
            return enabled;

        // The environment name is the switch name with dots turned into underscores, in upper
        // case, for example NORTAREL_VIDEO_RTX.
        string? explicitValue = Environment.GetEnvironmentVariable(
            appContextSwitch.Replace('.', '_').ToUpperInvariant());
        // Accepts true or false in any letter case, plus 1 or 0; any other value, or none, falls
        // back to the default.
        if (bool.TryParse(explicitValue, out bool parsed))
            return parsed;
        if (string.Equals(explicitValue, "1", StringComparison.Ordinal))
            return true;
        if (string.Equals(explicitValue, "0", StringComparison.Ordinal))
            return false;

        return defaultValue;
    }
}
