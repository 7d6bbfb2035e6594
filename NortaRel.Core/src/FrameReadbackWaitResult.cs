/*
 * Three outcomes the readback timer's Wait reports: signaled, timeout, failed.
 */
namespace NortaRel.Core;

internal enum FrameReadbackWaitResult
{
    Signaled,
    Timeout,
    Failed,
}
