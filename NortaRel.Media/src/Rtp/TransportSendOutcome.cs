using System.Net.Sockets;

namespace NortaRel.Media.Rtp;

/// <summary>
/// Classifies exceptions thrown by an RTP send. A socket send that ends in ERROR_IO_PENDING has
/// been handed to the stack and completes later, so it is not a transport failure.
/// </summary>
internal static class TransportSendOutcome
{
    public static bool IsPendingIo(Exception ex) =>
        ex is SocketException { SocketErrorCode: SocketError.IOPending };
}
