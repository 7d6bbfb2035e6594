namespace NortaRel.Core;

/// <summary>
/// Budget de falhas de ICE restart. O budget
/// conta apenas FALHAS consecutivas — um restart bem-sucedido repõe a
/// contagem — e após <see cref="Limit"/> falhas a presença é abandonada
/// (<see cref="Exhausted"/>).
/// </summary>
internal sealed class IceRestartFailureBudget
{
    private const int Limit = 3;
    private int _failures;

    internal bool Exhausted => System.Threading.Volatile.Read(ref _failures) >= Limit;

    /// <returns>true quando este restart estoura o budget e deve abandonar a presença.</returns>
    internal bool Record(bool success)
    {
        if (success)
        {
            System.Threading.Volatile.Write(ref _failures, 0);
            return false;
        }

        // Equality rather than >= makes only the third consecutive failure return true; a fourth
        // returns false while Exhausted stays true until a success.
        return System.Threading.Interlocked.Increment(ref _failures) == Limit;
    }
}
