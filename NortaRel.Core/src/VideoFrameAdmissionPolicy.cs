using System.Buffers;

namespace NortaRel.Core;

public readonly record struct VideoFrameAdmissionDecision(bool Reject, string Reason);

public static class VideoFrameAdmissionPolicy
{
    public static VideoFrameAdmissionDecision Evaluate(
        in H264FrameSummary summary,
        bool hasPipelineDiagnostics,
        in VideoFramePipelineDiagnostics pipeline,
        int expectedVclNalCount)
    {
        // Checks run in a fixed order and the first match sets Reason, so reordering changes which
        // reason is reported.
        if (!summary.HasAnnexBStartCode || summary.NalCount <= 0 || summary.VclNalCount <= 0)
            return new VideoFrameAdmissionDecision(true, "malformed-annexb");
        // An IDR without SPS and PPS cannot be decoded on its own.
        if (summary.HasIdr && (!summary.HasSps || !summary.HasPps))
            return new VideoFrameAdmissionDecision(true, "idr-missing-headers");
        if (hasPipelineDiagnostics)
        {
            if (pipeline.SecurityRejectCount > 0)
                return new VideoFrameAdmissionDecision(true, "srtp-reject");
            if (pipeline.Accepted.MissingEstimated > 0 || pipeline.Delivered.MissingEstimated > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-gap");
            // Inter-frame gaps only matter for P-frames; an IDR restarts decoding regardless.
            if (!summary.HasIdr && pipeline.InterFrameMissingCount > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-interframe-gap");
            if (!pipeline.Accepted.MarkerValid || !pipeline.Delivered.MarkerValid)
                return new VideoFrameAdmissionDecision(true, "rtp-marker");
            if (pipeline.ReorderDroppedPackets > 0)
                return new VideoFrameAdmissionDecision(true, "rtp-reorder-drop");
        }

        // A chroma-only loss can leave a complete H.264 NAL sequence in Annex-B data.
        // P-frames keep the sender's VCL identity; IDR recovery may contain fewer slices
        // than a blueprint stream's normal P-frame, so it is protected by headers above.
        if (!summary.HasIdr && expectedVclNalCount > 0 && summary.VclNalCount != expectedVclNalCount)
            return new VideoFrameAdmissionDecision(true, "vcl-count");

        return new VideoFrameAdmissionDecision(false, "complete");
    }
}
