// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers.
using System.Globalization;
using System.Text;

namespace SIPSorcery.Net;

/// <summary>ICE candidate type (RFC 8445): host, server reflexive, peer reflexive or relayed.</summary>
public enum RTCIceCandidateType
{
    host,
    srflx,
    prflx,
    relay
}

/// <summary>Transport protocol of an ICE candidate.</summary>
public enum RTCIceProtocol
{
    udp,
    tcp
}

/// <summary>A candidate as carried over signalling: the candidate line and the m-line it belongs to.</summary>
public class RTCIceCandidateInit
{
    /// <summary>The candidate attribute, "candidate:&lt;foundation&gt; &lt;component&gt; ...".</summary>
    public string candidate { get; set; } = string.Empty;

    public string? sdpMid { get; set; }

    public ushort sdpMLineIndex { get; set; }

    public string? usernameFragment { get; set; }
}

/// <summary>An ICE candidate as gathered or received over signalling.</summary>
public class RTCIceCandidate
{
    public string foundation { get; set; } = string.Empty;

    /// <summary>Component id; 1 is RTP (RTCP is muxed on it).</summary>
    public ushort component { get; set; } = 1;

    public RTCIceCandidateType type { get; set; }

    public RTCIceProtocol protocol { get; set; }

    public uint priority { get; set; }

    /// <summary>The candidate's IP address (or host name) as text.</summary>
    public string address { get; set; } = string.Empty;

    public ushort port { get; set; }

    /// <summary>The base address of a reflexive or relayed candidate (raddr), when given.</summary>
    public string? relatedAddress { get; set; }

    public ushort relatedPort { get; set; }

    /// <summary>RFC 6544 TCP candidate type (active, passive, so), for TCP candidates.</summary>
    public string? tcpType { get; set; }

    public string? sdpMid { get; set; }

    public ushort sdpMLineIndex { get; set; }

    public string? usernameFragment { get; set; }

    public RTCIceCandidate()
    {
    }

    /// <summary>Parses the candidate line of <paramref name="init"/> and keeps its m-line reference.</summary>
    public RTCIceCandidate(RTCIceCandidateInit init)
    {
        ParseInto(this, init.candidate);
        sdpMid = init.sdpMid;
        sdpMLineIndex = init.sdpMLineIndex;
        usernameFragment = init.usernameFragment;
    }

    /// <summary>
    /// The candidate attribute (RFC 8839 §5.1) built from the fields, so a changed
    /// <see cref="priority"/> is what goes out: "candidate:F 1 udp P addr port typ T [raddr A rport R]
    /// [tcptype X]".
    /// </summary>
    public string candidate
    {
        get
        {
            var sb = new StringBuilder("candidate:");
            sb.Append(foundation).Append(' ')
              .Append(component.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(protocol.ToString()).Append(' ')
              .Append(priority.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(address).Append(' ')
              .Append(port.ToString(CultureInfo.InvariantCulture))
              .Append(" typ ").Append(type.ToString());
            if (!string.IsNullOrEmpty(relatedAddress))
                sb.Append(" raddr ").Append(relatedAddress)
                  .Append(" rport ").Append(relatedPort.ToString(CultureInfo.InvariantCulture));
            if (protocol == RTCIceProtocol.tcp && !string.IsNullOrEmpty(tcpType))
                sb.Append(" tcptype ").Append(tcpType);
            return sb.ToString();
        }
    }

    /// <summary>Parses a candidate line, with or without the "a=" and "candidate:" prefixes.</summary>
    /// <exception cref="FormatException">The line lacks a field or a field does not parse.</exception>
    public static RTCIceCandidate Parse(string candidateLine)
    {
        var c = new RTCIceCandidate();
        ParseInto(c, candidateLine);
        return c;
    }

    public override string ToString() => candidate;

    private static void ParseInto(RTCIceCandidate c, string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            throw new FormatException("empty ICE candidate");
        var text = line.Trim();
        if (text.StartsWith("a=", StringComparison.Ordinal)) text = text[2..];
        if (text.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase)) text = text["candidate:".Length..];

        var f = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 8 || !string.Equals(f[6], "typ", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("ICE candidate needs 'foundation component transport priority address port typ type': " + line);

        c.foundation = f[0];
        c.component = ushort.Parse(f[1], CultureInfo.InvariantCulture);
        c.protocol = f[2].ToLowerInvariant() switch
        {
            "udp" => RTCIceProtocol.udp,
            "tcp" => RTCIceProtocol.tcp,
            _ => throw new FormatException("unknown ICE candidate transport: " + f[2]),
        };
        c.priority = uint.Parse(f[3], CultureInfo.InvariantCulture);
        c.address = f[4];
        c.port = ushort.Parse(f[5], CultureInfo.InvariantCulture);
        c.type = f[7] switch
        {
            "host" => RTCIceCandidateType.host,
            "srflx" => RTCIceCandidateType.srflx,
            "prflx" => RTCIceCandidateType.prflx,
            "relay" => RTCIceCandidateType.relay,
            _ => throw new FormatException("unknown ICE candidate type: " + f[7]),
        };

        // The rest are name/value pairs (raddr, rport, tcptype, generation, ufrag, ...).
        for (int i = 8; i + 1 < f.Length; i += 2)
        {
            switch (f[i])
            {
                case "raddr": c.relatedAddress = f[i + 1]; break;
                case "rport": c.relatedPort = ushort.Parse(f[i + 1], CultureInfo.InvariantCulture); break;
                case "tcptype": c.tcpType = f[i + 1]; break;
                case "ufrag": c.usernameFragment = f[i + 1]; break;
            }
        }
    }
}
