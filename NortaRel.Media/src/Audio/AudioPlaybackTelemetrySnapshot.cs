/*
 * Immutable value record holding one point-in-time copy of the audio playback figures: packet and
 * decode counts, jitter-buffer targets and floors, underrun, rebuffer, overflow and latency-trim
 * counters, and device start results.
 */
namespace NortaRel.Media.Audio;

internal readonly record struct AudioPlaybackTelemetrySnapshot(
    bool Started,
    long PacketsReceived,
    long SamplesDecoded,
    long DecodeErrors,
    int JitterTargetMs,
    int JitterP95Ms,
    int JitterWindowSamples,
    int JitterLearnedFloorMs,
    long JitterUnderrunAgeMs,
    long JitterFloorHoldRemainingMs,
    double PlaybackBufferMs,
    long PotentialUnderruns,
    long ConfirmedUnderruns,
    long ConfirmedUnderrunBytes,
    long ConfirmedUnderrunAgeMs,
    bool PlaybackPrimed,
    bool Rebuffering,
    long Rebuffers,
    long RebufferRecoveries,
    long RebufferAgeMs,
    long BufferOverflows,
    long OverflowBytes,
    long LatencyTrims,
    long LatencyTrimmedBytes,
    long DeviceStarts,
    long DeviceStartFailures);
