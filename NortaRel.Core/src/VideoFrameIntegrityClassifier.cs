namespace NortaRel.Core;

/// <summary>
/// Names the stage at which one video frame went wrong, from what the host recorded when it sent
/// the frame and what the viewer reported for it (video_diag_request). The stages are checked in
/// the order the frame travels: host packetization, viewer security check, the network, the
/// viewer's reordering, then the payload fingerprint.
/// </summary>
public static class VideoFrameIntegrityClassifier
{
    /// <param name="hostFound">False when the host no longer holds diagnostics for the frame.</param>
    /// <param name="host">The host's record of the sent frame; not read when hostFound is false.</param>
    /// <param name="viewerFingerprint">The viewer's fingerprint of the assembled frame, 0 when
    /// the viewer sent none or it did not parse.</param>
    /// <param name="viewer">The viewer's accepted and delivered packet counts.</param>
    public static string Classify(
        bool hostFound,
        VideoFrameSenderDiagnostics host,
        ulong viewerFingerprint,
        VideoFramePipelineDiagnostics viewer)
    {
        if (!hostFound) return "host_frame_unknown";
        // Packets the host never queued cannot arrive.
        if (host.QueuedPackets < host.ExpectedPackets) return "host_send_incomplete";
        if (viewer.SecurityRejectCount > 0) return "viewer_security_rejected";
        if (viewer.Accepted.PacketCount < host.ExpectedPackets) return "network_packet_loss";
        if (viewer.Delivered.PacketCount < viewer.Accepted.PacketCount) return "viewer_reorder_dropped";
        if (viewerFingerprint == 0) return "viewer_fingerprint_missing";
        // Every packet arrived; a different fingerprint means the bytes changed on the way.
        return viewerFingerprint == host.Fingerprint ? "intact" : "payload_mismatch";
    }
}
