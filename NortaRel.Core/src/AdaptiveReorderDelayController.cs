namespace NortaRel.Core;

/// <summary>
/// One observation of the receive path for the adaptive video reorder (jitter) buffer: smoothed
/// RTT, RTP jitter, sequence numbers still missing and gaps detected since the last sample.
/// </summary>
public readonly record struct AdaptiveReorderDelaySample(double RttMs, double JitterMs, int MissingCount, int NewGaps);

/// <summary>Result of one <see cref="AdaptiveReorderDelayController.Observe"/> call.</summary>
public readonly record struct AdaptiveReorderDelayDecision(
    bool Changed, int DelayMs, int TargetDelayMs, string Reason, double SmoothedRttMs, double SmoothedJitterMs);

/// <summary>
/// Sizes how long the video receiver waits for out-of-order or retransmitted packets before it
/// gives a frame up. Without loss the wait covers a few jitter periods; while gaps appear it also
/// covers one NACK round trip (request out, RTX back) so a retransmission can still fill the hole.
/// The delay rises at once and falls in small steps, so one quiet sample does not undo it.
/// </summary>
public sealed class AdaptiveReorderDelayController
{
    public const int InitialDelayMs = 200;
    public const int MinDelayMs = 40;
    public const int MaxDelayMs = 400;
    private const int MinChangeMs = 10;
    private const int MaxDecreaseStepMs = 20;
    private const double Smoothing = 0.2;
    /// <summary>Samples after the last gap during which the NACK allowance is kept.</summary>
    private const int LossHoldSamples = 10;

    private double _rttMs = -1;
    private double _jitterMs = -1;
    private int _delayMs = InitialDelayMs;
    private int _samplesSinceLoss = LossHoldSamples;

    public void Reset()
    {
        _rttMs = -1;
        _jitterMs = -1;
        _delayMs = InitialDelayMs;
        _samplesSinceLoss = LossHoldSamples;
    }

    public AdaptiveReorderDelayDecision Observe(ref AdaptiveReorderDelaySample sample)
    {
        // Non-positive or non-finite readings mean "not measured yet" and keep the smoothed value.
        if (double.IsFinite(sample.RttMs) && sample.RttMs > 0)
            _rttMs = _rttMs < 0 ? sample.RttMs : _rttMs + Smoothing * (sample.RttMs - _rttMs);
        if (double.IsFinite(sample.JitterMs) && sample.JitterMs >= 0)
            _jitterMs = _jitterMs < 0 ? sample.JitterMs : _jitterMs + Smoothing * (sample.JitterMs - _jitterMs);

        bool loss = sample.NewGaps > 0 || sample.MissingCount > 0;
        _samplesSinceLoss = loss ? 0 : Math.Min(LossHoldSamples, _samplesSinceLoss + 1);

        double jitter = Math.Max(0, _jitterMs);
        double target = 3 * jitter + MinDelayMs;
        string reason = "jitter";
        if (_samplesSinceLoss < LossHoldSamples && _rttMs > 0)
        {
            // One retransmission round trip plus jitter on both legs.
            double nackWait = 1.5 * _rttMs + 2 * jitter + MinDelayMs;
            if (nackWait > target)
            {
                target = nackWait;
                reason = loss ? "loss" : "loss_hold";
            }
        }
        int targetMs = (int)Math.Clamp(Math.Round(target), MinDelayMs, MaxDelayMs);

        int next = _delayMs;
        if (targetMs >= _delayMs + MinChangeMs)
            next = targetMs;
        else if (targetMs <= _delayMs - MinChangeMs)
            next = Math.Max(targetMs, _delayMs - MaxDecreaseStepMs);

        bool changed = next != _delayMs;
        _delayMs = next;
        return new AdaptiveReorderDelayDecision(changed, _delayMs, targetMs, reason, Math.Max(0, _rttMs), jitter);
    }
}
