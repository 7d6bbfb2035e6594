using System.Runtime.CompilerServices;

namespace NortaRel.Media.Rtp;

/// <summary>
/// Buffer para armazenar pacotes RTP enviados recentemente.
/// Usado para retransmissao NACK do lado sender: quando receiver reporta
/// perda de seq, podemos retransmitir o pacote sem chamar encoder de novo.
///
/// WebRTC reserva pacotes de 8192 a 16384 sec entradas para RTX;
/// aqui keep 8192 (foque em pacotes recentes, descarta antigos).
///
/// Implementacao: array circular protegido por um unico lock.
/// </summary>
internal sealed class RtxBuffer
{
    /// <summary>
    /// Must stay a power of two so that seq &amp; MASK picks a slot; 8192 is a divisor of 65536, so
    /// seqs 8192 apart share a slot.
    /// </summary>
    private const int SIZE = 8192;
    private const int MASK = SIZE - 1;

    // Cap de staleness para manter RTX util sob perda em rajada.
    // Keyframes ficam proporcionalmente mais longos para PLI ter chance real
    // de recuperar em perdas agrupadas sem ser descartado no sender.
    private const int MAX_RETRANSMIT_AGE_MS = 1800;
    /// <summary>
    /// Keyframe packets may be resent up to 4500 ms after sending, ordinary ones only up to 1800
    /// ms.
    /// </summary>
    private const int MAX_RETRANSMIT_KEYFRAME_AGE_MS = 4500;

    // Cooldown anti-FEC-cascade: se RTX nao chegou (ex: FEC mag=3 perdeu pacotes
    // na rajada onde o RTX tambem foi dropped), receiver vai re-NACKar em ~100-150 ms.
    // _retransmitForReceiver incrementa SRI cumulativo a cada reenvio, que alimenta
    // _fecMag=3 no encoder. Limitar RETX por seq a uma vez por cooldown e burst-por-flush
    // (max 25/12ms) evita o ciclo vicioso NACK->RTX->SRI alto->FEC pesado->perda->NACK.
    //
    // Frame-burst context: o receiver SO pede PLI se o frame ficar pendente > 250 ms e
    // NACKs falharem. Pendencia e mantida por pacotes perdidos. Se RTX perde seq de frame
    // (rajada), o frame morre, PLI eventual gera keyframe novo enquanto FEC=3 protege.
    // Aceita impacto visual breve (~1 keyframe) em troca de estabilidade do canal.
    private const int RETX_PER_SEQ_COOLDOWN_MS = 50;
    /// <summary>
    /// The keyframe cooldown is shorter than the ordinary one, so repeated requests for keyframe
    /// packets are answered sooner.
    /// </summary>
    private const int RETX_PER_SEQ_COOLDOWN_KEYFRAME_MS = 20;

    private readonly object _lock = new();
    private readonly Slot[] _slots = new Slot[SIZE];
    private readonly RtpPayloadPool _payloadPool;

    public long TotalAdded;
    public long TotalRetransmits;
    public long TotalIgnoredOld;
    public long TotalIgnoredRecent;
    public long TotalNotFound;

    public RtxBuffer(RtpPayloadPool? payloadPool = null)
    {
        // Without a pool argument every buffer shares RtpPayloadPool.Shared.
        _payloadPool = payloadPool ?? RtpPayloadPool.Shared;
    }

    /// <summary>
    /// Registra o pacote recem-criado, com seq. Sender chama em SendRtpPacketToAll.
    /// O payload e' copiado: encoders como OpenH264/FFmpeg podem reutilizar/zerar
    /// o buffer de saida assim que entregam o proximo frame.
    /// </summary>
    public void AddSentPacket(ushort seqNum, uint timestamp, int markerBit,
        int payloadTypeId, byte[] payload, bool isKeyframe = false)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The copy is rented and filled before the lock is taken, so the copy itself does not
        // lengthen the time the lock is held.
        byte[] payloadCopy = _payloadPool.Rent(payload.Length);
        Buffer.BlockCopy(payload, 0, payloadCopy, 0, payload.Length);

        lock (_lock)
        {
            // The new packet overwrites whatever seq held this slot; its old payload goes back to
            // the pool here.
            int slot = seqNum & MASK;
            byte[]? previous = _slots[slot].Payload;
            if (previous is not null)
                _payloadPool.Return(previous);

            _slots[slot] = new Slot
            {
                SeqNum = seqNum,
                Timestamp = timestamp,
                MarkerBit = markerBit,
                PayloadTypeId = payloadTypeId,
                Payload = payloadCopy,
                SentAtTicks = Environment.TickCount64,
                LastResentAt = 0, // sentinel 0 = nunca reenviado
                IsKeyframe = isKeyframe,
            };
            TotalAdded++;
        }
    }

    /// <summary>
    /// Tenta recuperar pacote para retransmissao.
    /// </summary>
    /// <param name="seqNum">Seq RTP pedido pelo NACK</param>
    /// <param name="payload">Payload do pacote original</param>
    /// <param name="timestamp">Timestamp do pacote original</param>
    /// <returns>True se encontrado, False se expirou/descartado</returns>
    public bool TryGetForRetransmit(ushort seqNum, out byte[]? payload,
        out uint timestamp, out int markerBit, out int payloadTypeId)
    {
        payload = null;
        timestamp = 0;
        markerBit = 0;
        payloadTypeId = 0;

        lock (_lock)
        {
            int slot = seqNum & MASK;
            ref var entry = ref _slots[slot];

            // Comparing the stored seq rejects a request whose slot has since been overwritten by
            // a seq 8192 away.
            if (entry.SeqNum != seqNum || entry.Payload is null)
            {
                TotalNotFound++;
                return false;
            }

            // Mesmo em perda em rajada, retransmitir depois que o playout do
            // receiver ja atravessou o buraco nao entrega frame vivo: o coletor
            // precisa de um keyframe novo. Manter esse teto evita criar mais
            // FEC e mais PLI no meio da janela ruim.
            long now = Environment.TickCount64;
            int maxAge = entry.IsKeyframe
                ? MAX_RETRANSMIT_KEYFRAME_AGE_MS
                : MAX_RETRANSMIT_AGE_MS;
            // Ticks are milliseconds from Environment.TickCount64, so this compares directly
            // against the age limit in ms.
            if (now - entry.SentAtTicks > maxAge)
            {
                TotalIgnoredOld++;
                return false;
            }

            // Cooldown por-seq anti-RTX-storm
            int cooldownMs = entry.IsKeyframe ? RETX_PER_SEQ_COOLDOWN_KEYFRAME_MS : RETX_PER_SEQ_COOLDOWN_MS;
            // Zero marks a slot that was never resent, so the first resend is never held back by
            // the cooldown.
            if (entry.LastResentAt > 0 && now - entry.LastResentAt < cooldownMs)
            {
                TotalIgnoredRecent++;
                return false;
            }

            // Referencia direta ao buffer interno — sem copia. Seguro porque
            // _rtpWriteGate (NkSender.MaxConcurrentSends=1) serializa este caller com
            // SendRtpPacketToAll, que e' o unico writer de slots.
            payload = entry.Payload;
            timestamp = entry.Timestamp;
            markerBit = entry.MarkerBit;
            payloadTypeId = entry.PayloadTypeId;
            // The cooldown starts when the payload is handed out, whether or not the caller
            // actually sends it.
            entry.LastResentAt = now;
            TotalRetransmits++;
            return true;
        }
    }

    public bool TryUseForRetransmit(ushort seqNum, Action<byte[], uint, int, int> usePayload)
    {
        ArgumentNullException.ThrowIfNull(usePayload);

        byte[]? payload;
        uint timestamp;
        int markerBit;
        int payloadTypeId;

        lock (_lock)
        {
            int slot = seqNum & MASK;
            ref var entry = ref _slots[slot];

            if (entry.SeqNum != seqNum || entry.Payload is null)
            {
                TotalNotFound++;
                return false;
            }

            long now = Environment.TickCount64;
            int maxAge = entry.IsKeyframe
                ? MAX_RETRANSMIT_KEYFRAME_AGE_MS
                : MAX_RETRANSMIT_AGE_MS;
            if (now - entry.SentAtTicks > maxAge)
            {
                TotalIgnoredOld++;
                return false;
            }

            int cooldownMs = entry.IsKeyframe ? RETX_PER_SEQ_COOLDOWN_KEYFRAME_MS : RETX_PER_SEQ_COOLDOWN_MS;
            if (entry.LastResentAt > 0 && now - entry.LastResentAt < cooldownMs)
            {
                TotalIgnoredRecent++;
                return false;
            }

            // Copia curta mantém o lock de estado pequeno. Mesmo depois de soltar
            // o lock, o NkSender ainda reserva a janela 0xE3xx antes de chamar
            // este metodo, entao o writer desta janela continua serializado.
            payload = _payloadPool.Rent(entry.Payload.Length);
            Buffer.BlockCopy(entry.Payload, 0, payload, 0, entry.Payload.Length);
            timestamp = entry.Timestamp;
            markerBit = entry.MarkerBit;
            payloadTypeId = entry.PayloadTypeId;
            entry.LastResentAt = now;
            TotalRetransmits++;
        }

        try
        {
            usePayload(payload, timestamp, markerBit, payloadTypeId);
            return true;
        }
        finally
        {
            // The copy goes back to the pool even when the callback throws; the callback must not
            // keep the array after it returns.
            _payloadPool.Return(payload);
        }
    }

    public string DumpStats()
    {
        return $"RtxBuffer: added={TotalAdded} retx={TotalRetransmits} ignOld={TotalIgnoredOld} ignRecent={TotalIgnoredRecent} notFound={TotalNotFound}";
    }

    public void Reset()
    {
        lock (_lock)
        {
            // Every payload still in a slot goes back to the pool before the slots are cleared, so
            // nothing is lost from the pool.
            for (int i = 0; i < _slots.Length; i++)
            {
                byte[]? payload = _slots[i].Payload;
                if (payload is not null)
                    _payloadPool.Return(payload);
            }

            Array.Clear(_slots);
            TotalAdded = 0;
            TotalRetransmits = 0;
            TotalIgnoredOld = 0;
            TotalIgnoredRecent = 0;
            TotalNotFound = 0;
        }
    }

    private struct Slot
    {
        public ushort SeqNum;
        public uint Timestamp;
        public int MarkerBit;
        public int PayloadTypeId;
        public byte[]? Payload;
        public long SentAtTicks;
        public long LastResentAt; // tick do ultimo reenvio deste seq (0 = nunca)
        public bool IsKeyframe; // keyframes usam idade maxima e cooldown RETX proprios
    }
}
