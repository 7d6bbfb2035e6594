/*
 * Lists int codes for why an RTP frame enqueue was rejected; None is zero, the enum's default
 * value.
 */
namespace NortaRel.Media.Rtp
{
    internal enum RtpFrameEnqueueRejectReason : int
    {
        None = 0,
        /// <summary>
        /// Later members number upward from one implicitly, so inserting or reordering members
        /// shifts their values.
        /// </summary>
        Disposed,
        InvalidCount,
        FrameTooLarge,
        MissingFrameBoundary,
        InvalidPayload,
        RetransmissionPacket,
        TimestampMismatch,
        KeyframeMismatch,
        FrameStartMismatch,
        MarkerMismatch,
        SequenceMismatch,
        Capacity
    }
}
