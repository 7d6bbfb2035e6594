using System;
using SIPSorceryMedia.Abstractions;

namespace NortaRel.Media.Rtp;

internal sealed class IntervalBudget
{
    private const int WINDOW_MS = 500;

    private int _targetRateKbps;
    private long _maxBytesInBudget;
    private long _bytesRemaining;
    private readonly bool _canBuildUpUnderuse;

    public IntervalBudget(int initialTargetRateKbps, bool canBuildUpUnderuse = false)
    {
        _bytesRemaining = 0;
        _canBuildUpUnderuse = canBuildUpUnderuse;
        SetTargetRateKbps(initialTargetRateKbps);
    }

    public void SetTargetRateKbps(int targetRateKbps)
    {
        _targetRateKbps = targetRateKbps;
        // Caps both saved credit and debt at half a second of data. For example, 1000 kbps gives
        // 62500 bytes.
        _maxBytesInBudget = ((long)WINDOW_MS * _targetRateKbps) / 8L;
        _bytesRemaining = Math.Min(Math.Max(-_maxBytesInBudget, _bytesRemaining), _maxBytesInBudget);
    }

    public void IncreaseBudget(long deltaTimeMs)
    {
        long bytesToAdd = (_targetRateKbps * deltaTimeMs) / 8L;
        if (_bytesRemaining < 0 || _canBuildUpUnderuse)
        {
            _bytesRemaining = Math.Min(_bytesRemaining + bytesToAdd, _maxBytesInBudget);
        }
        else
        {
            // Without build-up, leftover positive credit is dropped and replaced by this
            // interval's allowance.
            _bytesRemaining = Math.Min(bytesToAdd, _maxBytesInBudget);
        }
    }

    public void UseBudget(int bytes)
    {
        _bytesRemaining = Math.Max(_bytesRemaining - bytes, -_maxBytesInBudget);
    }

    public int BytesRemaining => (int)Math.Max(0, _bytesRemaining);

    public int TargetRateKbps => _targetRateKbps;

    public int TimeUntilBudgetAvailableMs
    {
        get
        {
            if (_bytesRemaining > 0) return 0;
            // Waits until the balance reaches at least one byte. For example, -1000 bytes at 800
            // kbps gives 11 ms. A zero rate divides by 1.
            return (int)Math.Min(int.MaxValue, Math.Ceiling((1.0 - _bytesRemaining) * 8.0 / Math.Max(1, _targetRateKbps)));
        }
    }

    public void DiscardPositiveCredit()
    {
        _bytesRemaining = Math.Min(0, _bytesRemaining);
    }

    public void LimitPositiveCredit(int burstMs)
    {
        // A negative burst counts as zero and removes all positive credit.
        _bytesRemaining = Math.Min(_bytesRemaining, (long)Math.Max(0, burstMs) * _targetRateKbps / 8L);
    }
}
