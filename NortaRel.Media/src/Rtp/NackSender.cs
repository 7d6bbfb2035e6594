using System.Runtime.CompilerServices;

namespace NortaRel.Media.Rtp;

/// <summary>
/// Detecta gaps na sequencia RTP recebida e envia NACK
/// para solicitar retransmissao dos pacotes perdidos.
///
/// Estrategia simples: cada novo pacote deixa gap_count = (new_seq - last_seq - 1).
/// Cada seq perdida eh registrada com o instante da deteccao e do ultimo NACK.
/// Quando NACK eh enviado, marca o horario para so repetir apos o intervalo por-seq.
/// </summary>
internal sealed class NackSender
{
    private readonly object _lock = new();
    private readonly Dictionary<ushort, MissingEntry> _missing = new();
    private ushort _highestSeq;
    private bool _hasFirst;

    // Intervalo entre NACKs "do mesmo seq" — evita reenvio em loop
    private const int MISSING_TIMEOUT_MS = 1500;    // 1.5s - NACK via rede ocupada nao perde o keyframe
    /// <summary>
    /// A seq is asked for again no more often than every 200 ms, and is dropped after 1500 ms since
    /// it was first detected.
    /// </summary>
    private const int PER_SEQ_NACK_INTERVAL_MS = 200; // 200ms - evita spam, repete ate encher RTX/timeout
    private long _lastNackSentAt;

    public int MissingCount { get { lock (_lock) return _missing.Count; } }

    // Contadores publicos (sem lock — read-only safe via Interlocked se necessario)
    public long TotalNacksSent;
    public long TotalGapsDetected;
    public long TotalRecovered;

    /// <summary>
    /// Processa novo pacote recebido. Retorna lista de seqs que precisam de NACK
    /// (pode ser null se nada novo detectado E nenhum seq por-seq pode ser reenviado).
    ///
    /// Logica:
    /// 1. Registra gaps novos no _missing (quantos seqs faltam entre last e new)
    /// 2. Busca entre TODOS os seqs em _missing quais estao aguardando NACK
    /// 3. Rate limiting GLOBAL: max 1 RTCP NACK a cada 30ms (evita flood em rajadas)
    /// 4. Per-seq rate limit: max 1 reenvio por seq a cada 200ms (anti-spam do repeat loop)
    /// </summary>
    public List<ushort>? OnPacketReceived(ushort seqNum)
    {
        lock (_lock)
        {
            // Marca como recebido se estavamos esperando
            if (_missing.Remove(seqNum))
            {
                TotalRecovered++;
            }

            // Expira entradas antigas (> MISSING_TIMEOUT_MS)
            long now0 = Environment.TickCount64;
            List<ushort>? expired = null;
            foreach (var kv in _missing)
            {
                // Expiry is measured from first detection, not from the last NACK, so a seq is
                // asked for at most about 1500/200 times.
                if (now0 - kv.Value.FirstDetectedAt > MISSING_TIMEOUT_MS)
                {
                    (expired ??= new List<ushort>()).Add(kv.Key);
                }
            }
            if (expired is not null)
            {
                foreach (var k in expired) _missing.Remove(k);
            }

            if (!_hasFirst)
            {
                _hasFirst = true;
                _highestSeq = seqNum;
                return null;
            }

            // Detecta seqs PULADOS entre highestSeq e seqNum
            // short cast pro wrap-around (uint16 automaticamente mod 65536)
            short gapMinusOne = (short)(seqNum - _highestSeq);
            if (gapMinusOne <= 0)
            {
                // Pacote velho ou duplicado — descarta
                if (gapMinusOne < -10000) { _missing.Clear(); _highestSeq = seqNum; }
                return null;
            }
            if (gapMinusOne > 10000)
            {
                // Gap absurdo (SSRC mudou, stream resetou, 80% perdido) — nao NACKa,
                // apenas reseta pra evitar storm de 10000+ seqs
                _missing.Clear();
                _highestSeq = seqNum;
                return null;
            }
            if (gapMinusOne > 1)
            {
                // Nacks tem que aguardar muito, entao cap agressivo em gaps > 100 pra NAO
                // acumular centenas de seqs em _missing — isso faz flush() montar NACK
                // com centenas de seqs em 1 pacote, e o encoder pede PLI quando
                // _pendingIFrame fica true (mesmo sem gap no keyframe atual, porque o
                // frame anterior com gap ainda nao chegou). Receiver so pede PLI apos
                // 500ms de pending, mas sender ja trava o encoder ate NACK ser atendido.
                if (gapMinusOne - 1 > 100)
                {
                    _missing.Clear();
                }
                else
                {
                    long now = Environment.TickCount64;
                    // The ushort loop wraps from 65535 to 0 and stops at seqNum without ever
                    // adding it.
                    for (ushort s = (ushort)(_highestSeq + 1); s != seqNum; s++)
                    {
                        if (!_missing.ContainsKey(s))
                        {
                            // Novo gap - LastNackedAt 0 faz o seq entrar no proximo NACK
                            _missing[s] = new MissingEntry { FirstDetectedAt = now, LastNackedAt = 0 };
                            TotalGapsDetected++;
                        }
                    }
                }
            }
            _highestSeq = seqNum;

            // Busca TODOS os seqs aguardando NACK (novos + antigos)
            // Rate limit: max 1 RTCP NACK a cada 30ms
            long nowRate = Environment.TickCount64;
            // Even when this packet opened a new gap, no NACK goes out within 30 ms of the last
            // one; those seqs wait for a later packet to arrive.
            if (_missing.Count == 0 || nowRate - _lastNackSentAt <= 30)
                return null;

            // Busca seqs para pedir NACK (nunca pedidos OU ultimo NACK > PER_SEQ)
            var toSubmit = new List<ushort>();
            foreach (var kv in _missing)
            {
                if (kv.Value.LastNackedAt == 0 || (nowRate - kv.Value.LastNackedAt > PER_SEQ_NACK_INTERVAL_MS))
                {
                    toSubmit.Add(kv.Key);
                }
            }

            if (toSubmit.Count == 0) return null;

            // Marca todos como "NACK enviado agora" (mesmo RTCP inclui todos eles)
            foreach (var seq in toSubmit)
            {
                // MissingEntry is a struct, so the modified copy has to be written back into the
                // dictionary.
                var entry = _missing[seq];
                entry.LastNackedAt = nowRate;
                _missing[seq] = entry;
            }

            _lastNackSentAt = nowRate;
            TotalNacksSent++;
            // The returned list is sorted by numeric value, so across a wrap 0 comes before 65535.
            toSubmit.Sort();
            return toSubmit;
        }
    }

    /// <summary>
    /// String com contadores internos — pra debug / log no GuiLog.
    /// </summary>
    public string DumpStats()
    {
        // Reads _missing.Count without the lock, unlike MissingCount.
        return $"NackSender: detected={TotalGapsDetected} recovered={TotalRecovered} nacksSent={TotalNacksSent} missingNow={_missing.Count}";
    }

    public void Reset()
    {
        lock (_lock)
        {
            _missing.Clear();
            _highestSeq = 0;
            _hasFirst = false;
            _lastNackSentAt = 0;
            TotalNacksSent = 0;
            TotalGapsDetected = 0;
            TotalRecovered = 0;
        }
    }

    private struct MissingEntry
    {
        public long FirstDetectedAt;
        public long LastNackedAt; // tick do ultimo NACK enviado (0 = nunca)
    }
}
