namespace NortaRel.Network.Congestion
{
    public sealed class AlrDetector
    {
        // Leaky-bucket budget algorithm.
        // Budget accumulates when the sender is idle (wall-clock elapsed time adds to budget).
        // Budget drains each time bytes are sent, proportional to how long those bytes would take
        // to transmit at the estimated bitrate relative to a 65% "safe" bandwidth usage target.
        // ALR starts when budget exceeds 400ms and stops when it drops below 250ms (hysteresis).
        private readonly object _lock = new();
        private double _estimatedBitrateBps;
        private double _budgetMs;
        private long _lastSentTicksMs;   // timestamp (ms) at last budget update
        private bool _alrStarted;

        public void SetEstimatedBitrate(int bitrateBps)
        {
            lock (_lock)
                _estimatedBitrateBps = bitrateBps;
        }

        public void OnBytesSent(int sentBytes, long nowTicksMs)
        {
            lock (_lock)
            {
                // With no bitrate estimate the budget and ALR state stay frozen; only the
                // timestamp moves, so idle time before an estimate arrives is never credited.
                if (_estimatedBitrateBps <= 0)
                {
                    _lastSentTicksMs = nowTicksMs;
                    return;
                }

                // Accumulate idle time as budget (wall-clock elapsed)
                if (_lastSentTicksMs > 0)
                {
                    long elapsed = nowTicksMs - _lastSentTicksMs;
                    if (elapsed > 0) _budgetMs += elapsed;
                }

                // Drain budget by ideal transmission time at 65% usage target
                const double bandwidthUsageRatio = 0.65;
                // Time the bytes take at the estimated rate; for example 1250 bytes at 1,000,000
                // bps is 10 ms, which drains 10 / 0.65 ≈ 15.4 ms of budget.
                double sentMs = (sentBytes * 8.0 * 1000.0) / _estimatedBitrateBps;
                _budgetMs -= sentMs / bandwidthUsageRatio;

                // Clamp budget to ±500ms to prevent runaway accumulation
                _budgetMs = Math.Clamp(_budgetMs, -500.0, 500.0);

                _lastSentTicksMs = nowTicksMs;

                // Hysteresis: start at 80% of 500ms = 400ms, stop at 50% = 250ms
                const double alrStartThresholdPercent = 0.8;
                const double alrStopThresholdPercent = 0.5;
                const double alrStartThresholdMs = 500.0 * alrStartThresholdPercent;
                const double alrStopThresholdMs = 500.0 * alrStopThresholdPercent;

                // A budget above 400 ms starts ALR and only one below 250 ms stops it, so a budget
                // moving between those values leaves the state unchanged.
                if (!_alrStarted && _budgetMs > alrStartThresholdMs)
                    _alrStarted = true;
                else if (_alrStarted && _budgetMs < alrStopThresholdMs)
                    _alrStarted = false;
            }
        }

        public bool IsApplicationLimited()
        {
            lock (_lock)
                return _alrStarted;
        }

        public string DebugStats()
        {
            lock (_lock)
                return $"alr={(_alrStarted ? "yes" : "no")} budget={_budgetMs:F0}ms";
        }
    }
}
