/*
 * Decides what to do with a transfer request: wait up to 5 s for a response, hold while transport
 * is down, then retry until three attempts before failing.
 */
namespace NortaRel.Core;

public static class TransferRequestRetryPolicy
{
    public const int ResponseTimeoutMs = 5_000;
    public const int MaxAttempts = 3;
    public const int NoProgressTimeoutMs = 120_000;

    public static TransferRequestDecision Evaluate(bool responseSeen, int attempts, long elapsedSinceRequestMs, bool transportReady)
    {
        if (responseSeen || elapsedSinceRequestMs < ResponseTimeoutMs) return TransferRequestDecision.Wait;
        if (!transportReady) return TransferRequestDecision.WaitForTransport;
        return attempts < MaxAttempts ? TransferRequestDecision.Retry : TransferRequestDecision.Fail;
    }
}
