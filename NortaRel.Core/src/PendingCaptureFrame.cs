namespace NortaRel.Core;

/// <summary>
/// Guarda o slot do quadro copiado cuja submissao ao encoder ainda nao terminou.
/// </summary>
public sealed class PendingCaptureFrame
{
    /// <summary>
    /// -1 marks no pending frame, so only slots of zero or more count as pending.
    /// </summary>
    private int _pendingSlot = -1;

    public bool HasPendingFrame => _pendingSlot >= 0;

    public void Copied(int slot)
    {
        // slot negativo seria lido como "sem quadro pendente"; codigo interno,
        // entao a invariante vira ArgumentOutOfRangeException em vez de tolerancia.
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        _pendingSlot = slot;
    }

    /// <summary>
    /// A submit for a slot other than the pending one leaves it pending, so a stale completion
    /// cannot clear a newer copy.
    /// </summary>
    public void Submitted(int slot)
    {
        if (_pendingSlot == slot)
            _pendingSlot = -1;
    }

    public void Reset() => _pendingSlot = -1;
}
