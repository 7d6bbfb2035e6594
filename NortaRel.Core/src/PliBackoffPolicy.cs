namespace NortaRel.Core;

// Detector de PLI flood. Cada pedido de keyframe (PLI/FIR do receiver) recebido
// reseta a janela de quiet em zero. Se outro chega antes da janela expirar, o
// cooldown dobra (500 → 1000 → 2000, capado em 4000) e o pedido subsequente e
// suprimido. So incrementa quando o fluxo esta sob stress — em rede saudavel
// o receiver espera uns segundos antes de mandar PLI e o cooldown nunca cresce.
public sealed class PliBackoffPolicy
{
    private readonly long _baseCooldownMs;
    private readonly long _maxCooldownMs;
    private readonly long _calmResetMs;
    private long _cooldownMs;
    private long _lastGrantAt;
    private bool _grantedOnce;

    /// <summary>
    /// The base cooldown is not checked against the limit, so a base above the max is only capped
    /// after the first doubling.
    /// </summary>
    public PliBackoffPolicy(long baseCooldownMs = 500, long maxCooldownMs = 4000, long calmResetMs = 5000)
    {
        // maxCooldownMs >= calmResetMs faria o cap do doubling coincidir com o periodo calmo:
        // no cap, o proximo pedido ja seria tratado como "novo calmo" e o backoff se anularia.
        if (maxCooldownMs >= calmResetMs)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCooldownMs),
                $"maxCooldownMs ({maxCooldownMs}) deve ser menor que calmResetMs ({calmResetMs}): "
                + "no cap, o cooldown seria interpretado como periodo calmo e o backoff se auto-anularia.");
        }
        _baseCooldownMs = baseCooldownMs;
        _maxCooldownMs = maxCooldownMs;
        _calmResetMs = calmResetMs;
        _cooldownMs = baseCooldownMs;
    }

    // Exposto para teste.
    public long CurrentCooldownMs => _cooldownMs;

    public void Reset()
    {
        _cooldownMs = _baseCooldownMs;
        _lastGrantAt = 0;
        _grantedOnce = false;
    }

    public bool ShouldRequest(long nowMs)
    {
        // The first request, or any request after a calm gap of 5000 ms or more, is granted and
        // resets the cooldown to the base.
        if (!_grantedOnce || nowMs - _lastGrantAt >= _calmResetMs)
        {
            _cooldownMs = _baseCooldownMs;
            _lastGrantAt = nowMs;
            _grantedOnce = true;
            return true;
        }

        // Denied requests do not move the last grant time, so the cooldown is measured from the
        // last granted request.
        if (nowMs - _lastGrantAt < _cooldownMs)
            return false;

        _lastGrantAt = nowMs;
        // The cooldown doubles only on a grant inside the calm window: 500, 1000, 2000, then 4000
        // and held there.
        _cooldownMs = Math.Min(_cooldownMs * 2, _maxCooldownMs);
        return true;
    }
}
