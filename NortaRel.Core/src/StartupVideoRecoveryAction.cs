/*
 * Enumerates startup video recovery choices, from none through transport, decoder, presenter, safe
 * mode and remote.
 */
namespace NortaRel.Core;

public enum StartupVideoRecoveryAction
{
	None,
	ReconnectTransport,
	RestartDecoderSoftware,
	DisableGpuPresenter,
	EnterSafeMode,
	RequestRemoteRecovery,
}
