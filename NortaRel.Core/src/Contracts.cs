/*
 * Declares shared enums naming recovery steps, scaler modes, stall responses, transfer-request
 * outcomes, and a combinable set of video pipeline parts.
 */
using System;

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

public enum VideoScalerMode
{
    DirectCopy,
    Bilinear,
    FastBilinear,
}

public enum VideoStallAction
{
    None,
    RequestKeyframe,
    RestartDecoderSoftware,
    EnterSafeMode,
    Reconnect,
}

public enum TransferRequestDecision
{
    Wait,
    WaitForTransport,
    Retry,
    Fail,
}

/// <summary>
/// Each part is its own bit, so parts combine with OR; All is 15, with all four bits set.
/// </summary>
[Flags]
public enum SessionVideoFallbackComponents
{
    None = 0,
    Capture = 1 << 0,
    Transport = 1 << 1,
    Decoder = 1 << 2,
    Presenter = 1 << 3,
    All = Capture | Transport | Decoder | Presenter,
}
