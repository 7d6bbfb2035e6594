/*
 * Three screen motion demand levels: idle, interactive and continuous.
 */
namespace NortaRel.Core;

public enum ScreenMotionDemandLevel
{
    Idle,
    Interactive,
    Continuous,
}
