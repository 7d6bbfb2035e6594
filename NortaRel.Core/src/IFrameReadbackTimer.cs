namespace NortaRel.Core;

/// <summary>Armable timer used to wait for a frame readback.</summary>
internal interface IFrameReadbackTimer : IDisposable
{
    /// <summary>
    /// Returns false when the timer could not be armed.
    /// </summary>
    bool TryArm();

    FrameReadbackWaitResult Wait(int timeoutMs);
}
