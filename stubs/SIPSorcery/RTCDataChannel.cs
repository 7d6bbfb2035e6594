// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers. There is no SCTP transport behind it: a channel is
// created connecting, never opens on its own, and close() moves it to closed.
using System.Text;

namespace SIPSorcery.Net;

/// <summary>State of a data channel (W3C WebRTC §6.2).</summary>
public enum RTCDataChannelState
{
    connecting,
    open,
    closed,
}

/// <summary>SCTP payload protocol identifier of a data channel message (RFC 8831 §8).</summary>
public enum DataChannelPayloadProtocols : uint
{
    WebRTC_Binary = 53,
}

/// <summary>Options of a new data channel: ordered delivery and a retransmission limit.</summary>
public class RTCDataChannelInit
{
    /// <summary>Deliver in order (the default) or as messages arrive.</summary>
    public bool? ordered { get; set; }

    /// <summary>Retransmissions before a message is dropped; null for fully reliable.</summary>
    public ushort? maxRetransmits { get; set; }
}

/// <summary>A data channel of a peer connection.</summary>
public class RTCDataChannel
{
    public string label { get; }

    public bool ordered { get; }

    public ushort? maxRetransmits { get; }

    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

    /// <summary>Bytes handed to <see cref="send(byte[])"/> and not yet sent.</summary>
    public ulong bufferedAmount { get; private set; }

#pragma warning disable CS0067 // Raised by the SCTP transport this stand-in does not have.
    /// <summary>Raised when the channel opens.</summary>
    public event Action? onopen;

    /// <summary>Raised once when the channel closes.</summary>
    public event Action? onclose;

    /// <summary>Raised for each message received: the channel, the payload protocol and the bytes.</summary>
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;
#pragma warning restore CS0067

    public RTCDataChannel(string label, RTCDataChannelInit? init = null)
    {
        this.label = label;
        ordered = init?.ordered ?? true;
        maxRetransmits = init?.maxRetransmits;
    }

    /// <summary>Sends a text message (UTF-8).</summary>
    /// <exception cref="InvalidOperationException">The channel is not open.</exception>
    public void send(string message) => Queue(Encoding.UTF8.GetBytes(message));

    /// <summary>Sends a binary message.</summary>
    /// <exception cref="InvalidOperationException">The channel is not open.</exception>
    public void send(byte[] data) => Queue(data);

    /// <summary>Closes the channel; the first call raises <see cref="onclose"/>.</summary>
    public void close()
    {
        if (readyState == RTCDataChannelState.closed)
            return;
        readyState = RTCDataChannelState.closed;
        bufferedAmount = 0;
        onclose?.Invoke();
    }

    private void Queue(byte[] data)
    {
        if (readyState != RTCDataChannelState.open)
            throw new InvalidOperationException($"data channel '{label}' is {readyState}, not open");
        // Nothing drains the queue: there is no transport behind this stand-in.
        bufferedAmount += (ulong)data.Length;
    }
}
