// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
namespace SIPSorcery.Net;

/// <summary>An RTP header extension a track offers (RFC 8285), announced by an a=extmap line.</summary>
public abstract class RTPHeaderExtension
{
    /// <summary>The local identifier (1-14 for one-byte headers) the extmap line binds.</summary>
    public int Id { get; }

    /// <summary>The extension's URI as the extmap line names it.</summary>
    public string Uri { get; }

    protected RTPHeaderExtension(int id, string uri)
    {
        Id = id;
        Uri = uri;
    }
}

/// <summary>
/// The transport-wide sequence number extension (draft-holmer-rmcat-transport-wide-cc-extensions):
/// a 16-bit number the sender stamps on each packet and the receiver reports back in TWCC feedback.
/// </summary>
public class TransportWideCCExtension : RTPHeaderExtension
{
    public const string RTP_HEADER_EXTENSION_URI =
        "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01";

    /// <summary>The sequence number the next packet sent carries.</summary>
    public ushort SequenceNumber { get; private set; }

    public TransportWideCCExtension(int id) : base(id, RTP_HEADER_EXTENSION_URI)
    {
    }

    /// <summary>Sets the sequence number the next packet sent carries.</summary>
    public void Set(ushort sequenceNumber) => SequenceNumber = sequenceNumber;
}
