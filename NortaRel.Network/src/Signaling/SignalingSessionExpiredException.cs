namespace NortaRel.Network.Signaling;

/// <summary>
/// Excecao de transporte/sessao: SignalingId ausente ou expirado — diferente de
/// FileTransferException (transfer recusado/abortado).
/// </summary>
internal sealed class SignalingSessionExpiredException(string signalingId)
    : Exception($"Signaling session expired: {signalingId}")
{
    /// <summary>
    /// Kept separate from the message so callers can read the expired id without parsing text.
    /// </summary>
    public string SignalingId { get; } = signalingId;
}
