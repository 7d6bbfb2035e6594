/*
 * Bundles one snapshot of frame-sending, encoder, network-feedback and content measurements into a
 * single immutable value that can be passed around as one argument.
 */
using System.Diagnostics;
using System.Text.Json;

namespace NortaRel.Core;

/// <summary>
/// As a positional readonly record struct, it compares by value and copies on assignment.
/// Parameters from ConfirmedBitrateBps onward have defaults, so callers can omit them and get zero
/// or false, or -1 for EncoderAverageQp.
/// </summary>
public readonly record struct AdaptiveSessionSample(
long NowMs, double WindowSeconds, long SentBytes, long SentFrames,
double EncodedFps, double WorkerCapacityFps, int MaximumFps,
ContentActivity Activity, bool FeedbackAvailable, double RttMs,
double LossFraction, double PacerQueueMs, long AsyncRawReplacements,
bool TwccFeedbackAvailable, double TwccLossFraction, bool VisualHealthKnown,
bool VisualHealthGood, double ChangedFraction, double ConfirmedBitrateBps = 0,
long BytesInFlight = 0, double OneWayQueueDelayMs = 0, long PacerQueuedBytes = 0,
double SourceChangeFps = 0, long PrePacketizationDeadlineDrops = 0,
double ReadyEncodedFrameAgeMs = 0, long ReadyEncodedReanchors = 0,
long AdmissionSkips = 0, int EstimatedFrameBytes = 0, bool RenderedAckFresh = false,
double EncoderAverageQp = -1, int EncoderQpSamples = 0);
