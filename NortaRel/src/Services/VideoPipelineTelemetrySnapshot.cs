/*
 * Holds one video pipeline telemetry event as an immutable value that System.Text.Json can write
 * with snake_case keys. Each record carries the sender's role, session and event name, plus
 * elapsed times and counters for capture, GPU, staging, native decoder buffers and ICE restarts.
 * It also holds a free-form dictionary of named numeric metrics and, optionally, details of the
 * selected local and remote network candidates. The type has no behaviour of its own; callers
 * build a complete snapshot and hand it to the serializer.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NortaRel.Services;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property rather than on the
/// constructor parameter; without it the serializer would write the C# member names. As a record
/// struct it compares by value, but Metrics is compared by reference, so two snapshots with equal
/// dictionary contents in separate instances are not equal. The trailing candidate-pair parameters
/// default to empty strings and zero, so callers can leave them out. They are still written as ""
/// and 0 unless the serializer options ignore default values.
/// </summary>
internal readonly record struct VideoPipelineTelemetrySnapshot(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("elapsed_ms")] long ElapsedMs,
    [property: JsonPropertyName("safe_mode")] bool SafeMode,
    [property: JsonPropertyName("async_capture")] bool AsyncCapture,
    [property: JsonPropertyName("async_encoded_frames")] long AsyncEncodedFrames,
    [property: JsonPropertyName("gpu_device")] bool GpuDevice,
    [property: JsonPropertyName("gpu_surfaces")] bool GpuSurfaces,
    [property: JsonPropertyName("gpu_frames")] long GpuFrames,
    [property: JsonPropertyName("presentation_mode")] string PresentationMode,
    [property: JsonPropertyName("rtx")] bool Rtx,
    [property: JsonPropertyName("adaptive_reorder")] bool AdaptiveReorder,
    [property: JsonPropertyName("reorder_ms")] int ReorderMs,
    [property: JsonPropertyName("frame_deadlines")] bool FrameDeadlines,
    [property: JsonPropertyName("first_frame_ms")] int FirstFrameMs,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("connection_type")] string ConnectionType,
    [property: JsonPropertyName("startup_idr_boost_frames")] long StartupIdrBoostFrames,
    [property: JsonPropertyName("staging_ring")] bool StagingRing,
    [property: JsonPropertyName("staging_frames")] long StagingFrames,
    [property: JsonPropertyName("staging_failures")] long StagingFailures,
    [property: JsonPropertyName("staging_fence_wait_us")] int StagingFenceWaitUs,
    [property: JsonPropertyName("staging_fence_timeouts")] long StagingFenceTimeouts,
    [property: JsonPropertyName("d3d11_upload")] bool D3D11Upload,
    [property: JsonPropertyName("native_decoder_buffers")] bool NativeDecoderBuffers,
    [property: JsonPropertyName("native_decoded_frames")] long NativeDecodedFrames,
    [property: JsonPropertyName("native_pool_outstanding_bytes")] long NativePoolOutstandingBytes,
    [property: JsonPropertyName("native_pool_peak_bytes")] long NativePoolPeakBytes,
    [property: JsonPropertyName("ice_restart_enabled")] bool IceRestartEnabled,
    [property: JsonPropertyName("ice_restart_attempts")] long IceRestartAttempts,
    [property: JsonPropertyName("ice_restart_successes")] long IceRestartSuccesses,
    [property: JsonPropertyName("ice_restart_in_progress")] bool IceRestartInProgress,
    [property: JsonPropertyName("attempt_elapsed_ms")] long AttemptElapsedMs,
    [property: JsonPropertyName("ice_connected_ms")] long IceConnectedMs,
    [property: JsonPropertyName("peer_connected_ms")] long PeerConnectedMs,
    [property: JsonPropertyName("control_channel_ms")] long ControlChannelMs,
    [property: JsonPropertyName("first_video_rtp_ms")] long FirstVideoRtpMs,
    [property: JsonPropertyName("ice_restart_elapsed_ms")] int IceRestartElapsedMs,
    [property: JsonPropertyName("event_sequence")] long EventSequence,
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("rtp_timestamp")] uint RtpTimestamp,
    [property: JsonPropertyName("metrics")] IReadOnlyDictionary<string, double> Metrics,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("selected_local_ip")] string SelectedLocalIp = "",
    [property: JsonPropertyName("selected_local_port")] int SelectedLocalPort = 0,
    [property: JsonPropertyName("selected_remote_ip")] string SelectedRemoteIp = "",
    [property: JsonPropertyName("selected_remote_port")] int SelectedRemotePort = 0,
    [property: JsonPropertyName("selected_protocol")] string SelectedProtocol = "",
    [property: JsonPropertyName("selected_family")] string SelectedFamily = "",
    [property: JsonPropertyName("selected_local_type")] string SelectedLocalType = "",
    [property: JsonPropertyName("selected_remote_type")] string SelectedRemoteType = "",
    [property: JsonPropertyName("remote_peer_id")] string RemotePeerId = "");
