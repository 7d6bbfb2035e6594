/*
 * Gives four outcomes for a transfer request: wait, await transport, retry or fail.
 */
namespace NortaRel.Core;

public enum TransferRequestDecision { Wait, WaitForTransport, Retry, Fail }
