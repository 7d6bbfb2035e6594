/*
 * Lists the responses available for host media progress and for capture recovery.
 */
namespace NortaRel.Core;

public enum HostMediaProgressAction { None, RequestRecoveryFrame, DisconnectForFreshSession }
public enum CaptureRecoveryAction { RecoverCurrentBackend, ForceBackendSwitch }
