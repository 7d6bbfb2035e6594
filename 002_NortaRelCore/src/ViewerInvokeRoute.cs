namespace NortaRel.Core;

/// <summary>
/// How the viewer's last invite and offer reached the host; kept on the viewer's PeerService for
/// the connect logs.
/// </summary>
public enum ViewerInvokeRoute
{
    /// <summary>No invite was sent yet.</summary>
    None,

    /// <summary>The offer was posted over HTTP signaling and the invite pointed the host at it.</summary>
    HttpOfferAssisted,
}
