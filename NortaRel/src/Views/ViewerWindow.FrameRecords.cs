/*
 * Declares the small immutable records the viewer passes between its frame stages: encoded
 * payloads waiting to be decoded, decoded frames waiting to be rendered, visual probe requests,
 * and telemetry snapshots tied to their window.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using Microsoft.Win32;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Services;
using Clipboard = System.Windows.Clipboard;
using Brushes = System.Windows.Media.Brushes;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Length gives the number of bytes in Data that hold the payload, so Data may be longer than
    /// the frame itself.
    /// </summary>
    private readonly record struct PendingDecodeFrame(
        byte[] Data,
        int Length,
        uint Timestamp,
        long ReceivedTicks);

    /// <summary>
    /// Carries the RTP timestamp and decode timing along with the decoded frame, so the render
    /// stage can link it back to the frame that was received.
    /// </summary>
    private readonly record struct PendingRenderFrame(
        DecodedVideoFrame Frame,
        uint RtpTimestamp,
        long DecodedTicks,
        double DecodeMs);

    private sealed record VisualProbeRequest(
        VisualFrameSignature Source,
        int SourceWidth,
        int SourceHeight,
        long ReceivedTick);

    /// <summary>
    /// Groups the Fps and Mbps figures with the window they belong to, so a single object holds
    /// everything a telemetry update needs.
    /// </summary>
    private sealed class ViewerTelemetryWorkItem
    {
        public ViewerTelemetryWorkItem(ViewerWindow owner, int fps, double mbps)
        {
            Owner = owner;
            Fps = fps;
            Mbps = mbps;
        }

        public ViewerWindow Owner { get; }

        public int Fps { get; }

        public double Mbps { get; }
    }
}
