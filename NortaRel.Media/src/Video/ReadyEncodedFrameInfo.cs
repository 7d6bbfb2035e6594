/*
 * Describes a finished encoded frame by its byte length, keyframe flag and capture timestamp
 * ticks.
 */
using System.Collections.Concurrent;
using FFmpeg.AutoGen;

namespace NortaRel.Media.Video;

internal readonly record struct ReadyEncodedFrameInfo(int Length, bool IsKeyframe, long CaptureTimestampTicks);
