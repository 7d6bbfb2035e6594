namespace NortaRel.Core;

/// <summary>Nível de demanda de movimento da tela.</summary>
public enum ScreenMotionDemandLevel
{
    /// <summary>
    /// Idle is 0 and is therefore the default demand level.
    /// </summary>
    Idle,
    Interactive,
    Continuous
}
