/*
 * Tracks whether a keyframe is needed after the encoder dropped frames under backpressure, and
 * paces the requests for one. A drop sets Required, and a dropped keyframe pushes the next request
 * back by 750 ms. TryReserveKeyframeRequest grants at most one outstanding request, a failed
 * request allows a retry after 100 ms, and only a sent keyframe clears the state.
 */
namespace NortaRel.Core;

public sealed class BackpressureKeyframeRecoveryPolicy
{
    public const int DroppedKeyframeRetryMs = 750;

    private long _retryNotBeforeMs;
    private bool _requestOutstanding;

    public bool Required { get; private set; }
    public bool RequestOutstanding => _requestOutstanding;

    public void OnEncodedFrameDropped(bool wasKeyframe, long nowMs)
    {
        Required = true;
        // A new drop cancels the outstanding request so that a fresh one can be reserved.
        _requestOutstanding = false;
        if (wasKeyframe)
            _retryNotBeforeMs = Math.Max(_retryNotBeforeMs, nowMs + DroppedKeyframeRetryMs);
    }

    public bool TryReserveKeyframeRequest(
        bool encoderAlreadyHasPendingKeyframe,
        bool keyframeCanBeAdmitted,
        long nowMs)
    {
        if (!Required || _requestOutstanding ||
            encoderAlreadyHasPendingKeyframe || !keyframeCanBeAdmitted ||
            nowMs < _retryNotBeforeMs)
        {
            return false;
        }
        _requestOutstanding = true;
        return true;
    }

    public void OnKeyframeRequestFailed(long nowMs)
    {
        _requestOutstanding = false;
        _retryNotBeforeMs = Math.Max(_retryNotBeforeMs, nowMs + 100);
    }

    /// <summary>
    /// While recovery is required, normal capture is held back unless a recovery keyframe is
    /// already pending.
    /// </summary>
    public bool ShouldSuppressNormalCapture(bool recoveryKeyframePending)
        => Required && !recoveryKeyframePending;

    public void OnFrameSent(bool wasKeyframe)
    {
        if (!wasKeyframe) return;
        Required = false;
        _requestOutstanding = false;
        _retryNotBeforeMs = 0;
    }

    public void Reset()
    {
        Required = false;
        _requestOutstanding = false;
        _retryNotBeforeMs = 0;
    }
}
