/*
 * Splits a ready frame's delay, measured in Stopwatch ticks, into time before the worker started,
 * worker time and output-queue wait, and writes them in milliseconds to an incident metrics map
 * along with a flag for the dominant segment.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace NortaRel.Core;

/// <summary>
/// Timing attached to a ready video frame.
/// </summary>
internal readonly record struct ReadyFrameTiming(
    long CaptureTicks,
    long WorkerStartedTicks,
    long OutputQueuedTicks,
    long CodecTicks)
{
    internal void AppendIncidentMetrics(
        Dictionary<string, double> metrics,
        long inspectedTicks)
    {
        // Any out-of-order timestamp, or a capture time at or below zero, writes nothing;
        // requiring inspection after capture keeps total above zero.
        if (CaptureTicks <= 0
            || WorkerStartedTicks < CaptureTicks
            || OutputQueuedTicks < WorkerStartedTicks
            || inspectedTicks <= CaptureTicks
            || inspectedTicks < OutputQueuedTicks)
        {
            return;
        }

        double millisecondsPerTick = 1000d / Stopwatch.Frequency;
        long before = WorkerStartedTicks - CaptureTicks;
        long worker = OutputQueuedTicks - WorkerStartedTicks;
        long wait = inspectedTicks - OutputQueuedTicks;
        long total = inspectedTicks - CaptureTicks;
        long majorityThreshold = total / 2;

        metrics["frame_before_worker_ms"] = before * millisecondsPerTick;
        metrics["frame_worker_to_output_ms"] = worker * millisecondsPerTick;
        metrics["frame_output_wait_ms"] = wait * millisecondsPerTick;
        if (CodecTicks >= 0 && CodecTicks <= worker)
            metrics["frame_codec_ms"] = CodecTicks * millisecondsPerTick;

        // The three segments sum to total, so at most one can exceed half: with a total of 100
        // ticks the threshold is 50, so 60/20/20 flags before-worker and 40/30/30 flags mixed.
        string majority = before > majorityThreshold ? "frame_majority_before_worker"
            : worker > majorityThreshold ? "frame_majority_worker"
            : wait > majorityThreshold ? "frame_majority_output_wait"
            : "frame_mixed_delay";
        metrics[majority] = 1;
    }
}
