/*
 * Models a send budget that is refilled at 65% of the estimated bitrate and drained by the bytes
 * sent, with hysteresis deciding when the sender counts as application-limited.
 * SetEstimatedBitrate must be called before Observe does anything, and the first Observe after
 * that only records the time. Each later call subtracts the bytes sent and adds a refill for the
 * elapsed time. It then turns the flag on above 80% of the budget and off below 50%.
 */
namespace NortaRel.Core;

/// <summary>
/// Tracks the transmit budget with a leaky bucket and flags application-limited intervals.
/// </summary>
public sealed class ApplicationLimitedRegionDetector
{
    public const double BandwidthUsageRatio = 0.65;
    public const double StartBudgetLevelRatio = 0.80;
    public const double StopBudgetLevelRatio = 0.50;
    public const int BudgetWindowMs = 500;

    private long? _lastSampleTimeMs;
    private long _bytesRemaining;
    private long _maxBytesInBudget;
    private int _targetRateBps;
    private bool _isApplicationLimited;

    public bool IsApplicationLimited => _isApplicationLimited;

    public double BudgetRatio => _maxBytesInBudget > 0
        ? _bytesRemaining / (double)_maxBytesInBudget
        : 0;

    public void Reset()
    {
        _lastSampleTimeMs = null;
        _bytesRemaining = 0;
        _maxBytesInBudget = 0;
        _targetRateBps = 0;
        _isApplicationLimited = false;
    }

    public void SetEstimatedBitrate(int bitrateBps)
    {
        var normalizedBitrateBps = Math.Max(1, bitrateBps);
        // Example: 1,000,000 bps gives a target of 650,000 bps and a budget of 500 ms × 650
        // bits/ms ÷ 8 = 40,625 bytes.
        _targetRateBps = (int)Math.Round(normalizedBitrateBps * BandwidthUsageRatio);
        _maxBytesInBudget = Math.Max(
            1L,
            (long)Math.Round(BudgetWindowMs * (_targetRateBps / 1000d) / 8d));
        // The existing balance survives a bitrate change and is only clamped into the new range.
        _bytesRemaining = Math.Clamp(_bytesRemaining, -_maxBytesInBudget, _maxBytesInBudget);
    }

    /// <returns>True while the last elapsed interval was application-limited.</returns>
    public bool Observe(long sentBytes, long nowMs)
    {
        if (_targetRateBps <= 0)
            return _isApplicationLimited;

        if (_lastSampleTimeMs is null)
        {
            _lastSampleTimeMs = nowMs;
            return _isApplicationLimited;
        }

        var deltaMs = Math.Max(0, nowMs - _lastSampleTimeMs.Value);
        _lastSampleTimeMs = nowMs;
        var normalizedSentBytes = Math.Max(0, sentBytes);

        // The first term consumes the previous interval; the second refills it.
        _bytesRemaining = Math.Max(_bytesRemaining - normalizedSentBytes, -_maxBytesInBudget);
        // Example: at 650,000 bps with 100 ms elapsed, the refill is 650 × 100 ÷ 8 = 8,125 bytes.
        var refillBytes = (long)Math.Round(_targetRateBps / 1000d * deltaMs / 8d);
        _bytesRemaining = Math.Min(_bytesRemaining + refillBytes, _maxBytesInBudget);

        var budgetRatio = BudgetRatio;
        // Between 50% and 80% the flag keeps its previous value.
        if (!_isApplicationLimited && budgetRatio > StartBudgetLevelRatio)
        {
            _isApplicationLimited = true;
        }
        else if (_isApplicationLimited && budgetRatio < StopBudgetLevelRatio)
        {
            _isApplicationLimited = false;
        }

        return _isApplicationLimited;
    }
}
