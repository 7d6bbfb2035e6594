namespace NortaRel.Core;

/// <summary>
/// Captura inicial em background é otimização, não teto de abertura. Se o viewer
/// já decodificou ou há frame recente, nada é feito. Sem captura disponível a
/// captura é reiniciada; caso contrário, passada a janela inicial, reinicia quando
/// nenhum frame recente foi enviado.
/// </summary>
public static class StartupCaptureRecoveryPolicy
{
    public const int BootstrapGraceMs = 2_000;
    public const int RecentFrameMs = 6_500;

    public static bool ShouldReinitialize(
        bool viewerDecodedOk,
        bool captureAvailable,
        long pipelineAgeMs,
        long framesSent,
        long lastFrameAgeMs)
    {
        if (viewerDecodedOk) return false;
        // A fresh frame needs at least one frame sent and an age in [0, 6500) ms.
        var freshFrame = framesSent > 0 && lastFrameAgeMs >= 0 && lastFrameAgeMs < RecentFrameMs;
        if (freshFrame) return false;
        // Missing capture triggers a restart even inside the bootstrap grace window.
        if (!captureAvailable) return true;
        // The grace window applies only while capture is available.
        if (pipelineAgeMs < BootstrapGraceMs) return false;
        return framesSent <= 0 || lastFrameAgeMs < 0 || lastFrameAgeMs >= RecentFrameMs;
    }
}
