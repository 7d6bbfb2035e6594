/*
 * Host choices: do nothing, request a recovery frame, or disconnect.
 */
namespace NortaRel.Core;

public enum HostMediaProgressAction
{
    None,
    RequestRecoveryFrame,
    DisconnectForFreshSession,
}
