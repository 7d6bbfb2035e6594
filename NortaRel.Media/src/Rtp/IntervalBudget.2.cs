/*
 * Keeps a byte allowance that refills with elapsed time at the target rate and drains as bytes are
 * used, held between minus and plus half a second's worth of bytes. Callers pass elapsed
 * milliseconds to IncreaseBudget and bytes sent to UseBudget, and read BytesRemaining to decide
 * whether more may go out.
 */
namespace NortaRel.Media.Rtp;

/// <summary>
/// Tracks byte budget over short intervals. Supports underuse buildup (up to max per interval).
/// WebRTC leaky-bucket byte budget evaluation window.
/// </summary>
internal sealed class IntervalBudget
{
    private const int WINDOW_MS = 500; // 500 ms interval window
    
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
        
        // kbps * ms / 8 = bytes
        _maxBytesInBudget = (long)WINDOW_MS * _targetRateKbps / 8;
        // Clamps the balance into the new range; cutting 1000 kbps to 100 kbps shrinks the cap
        // from 62500 to 6250 bytes.
        _bytesRemaining = Math.Min(Math.Max(-_maxBytesInBudget, _bytesRemaining), _maxBytesInBudget);
    }

    public void IncreaseBudget(long deltaTimeMs)
    {
        // At 800 kbps over 10 ms this gives 1000 bytes.
        long bytesAvailableUsingTimeDelta = _targetRateKbps * deltaTimeMs / 8;
        
        if (_bytesRemaining < 0 || _canBuildUpUnderuse)
        {
            _bytesRemaining = Math.Min(_bytesRemaining + bytesAvailableUsingTimeDelta, _maxBytesInBudget);
        }
        else
        {
            // Unused positive balance is dropped here, so idle time grants only this interval's
            // bytes; debt is instead paid down above.
            _bytesRemaining = Math.Min(bytesAvailableUsingTimeDelta, _maxBytesInBudget);
        }
    }

    public void UseBudget(int bytes)
    {
        // Overspending leaves a debt down to minus the cap.
        _bytesRemaining = Math.Max(_bytesRemaining - bytes, -_maxBytesInBudget);
    }

    /// <summary>
    /// Debt reads as zero.
    /// </summary>
    public int BytesRemaining => (int)Math.Max(0, _bytesRemaining);
    public int TargetRateKbps => _targetRateKbps;
}
