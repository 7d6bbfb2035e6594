/*
 * Declares a disposable readback timer: arm it, then wait with a millisecond timeout.
 */
namespace NortaRel.Core;

internal enum FrameReadbackWaitResult
{
    Signaled,
    Timeout,
    Failed
}

internal interface IFrameReadbackTimer : IDisposable
{
    bool TryArm();
    FrameReadbackWaitResult Wait(int timeoutMs);
}
