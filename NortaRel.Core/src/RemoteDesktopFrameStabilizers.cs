using System;
using System.Collections.Concurrent;

namespace NortaRel.Core;

/// <summary>
/// Classifica mudanças repentinas de ROI usando histerese.
///
/// Uma subida grande desliga o ROI imediatamente. Só religa depois de pequenas
/// mudanças sustentadas e abaixo do limiar mais baixo, evitando ligar/desligar
/// o ROI instantaneamente quando a área alterada oscila em torno do corte.
/// Timestamps ficam fora desta classe para permitir testes determinísticos.
/// </summary>
public sealed class RoiHysteresisPolicy
{
    /// <summary>
    /// ROI turns off at 0.60 or more but only turns back on at 0.45 or less; a fraction in between
    /// keeps whatever state is current.
    /// </summary>
    public const double EnableBelow = 0.45;
    public const double DisableAbove = 0.60;
    public const double LargeTransitionThreshold = 0.65;
    public const int ReenableSamplesRequired = 4;

    /// <summary>
    /// Starts enabled, and PreviousDirtyFraction starts at 1.0, so the first sample can never count
    /// as a large transition.
    /// </summary>
    public bool UseRoi { get; private set; } = true;
    public double PreviousDirtyFraction { get; private set; } = 1.0;
    private int _belowEnableSamples;

    public RoiDecision Observe(double dirtyFraction)
    {
        dirtyFraction = Math.Clamp(dirtyFraction, 0.0, 1.0);
        bool previousUse = UseRoi;
        string reason = "hold";

        if (UseRoi)
        {
            // While ROI is on, the counter is kept at zero so a later re-enable always needs four
            // fresh small samples.
            _belowEnableSamples = 0;
            if (dirtyFraction >= DisableAbove) { UseRoi = false; reason = "large-area-disable"; }
        }
        else if (dirtyFraction <= EnableBelow)
        {
            _belowEnableSamples++;
            if (_belowEnableSamples >= ReenableSamplesRequired) { UseRoi = true; _belowEnableSamples = 0; reason = "sustained-small-area-enable"; }
        }
        else
        {
            // A sample between the two limits breaks the run; re-enabling needs four consecutive
            // samples at or below 0.45.
            _belowEnableSamples = 0;
        }

        // Reported separately from the state change: with the previous sample at 0.30 and this one
        // at 0.70, this is true and ROI turns off in the same call.
        bool isLargeTransition = PreviousDirtyFraction < EnableBelow &&
                                dirtyFraction >= LargeTransitionThreshold;
        PreviousDirtyFraction = dirtyFraction;
        return new RoiDecision(UseRoi, previousUse != UseRoi, isLargeTransition, dirtyFraction, reason);
    }

    /// <summary>
    /// An unchanged frame counts as a small-area sample of 0.0, so it can advance re-enabling but
    /// never disable ROI.
    /// </summary>
    public void ObserveNoChange()
    {
        PreviousDirtyFraction = 0.0;
        if (!UseRoi)
        {
            _belowEnableSamples++;
            if (_belowEnableSamples >= ReenableSamplesRequired)
            {
                UseRoi = true;
                _belowEnableSamples = 0;
            }
        }
    }
}

public readonly record struct RoiDecision(
    bool UseRoi,
    bool StateChanged,
    bool IsLargeTransition,
    double DirtyFraction,
    string Reason);

/// <summary>
/// Tracker diagnóstico de sequência RTP por frame.
///
/// Mantém numeração relativa à primeira sequência observada no frame. Pacotes
/// podem chegar fora de ordem e repetidos; duplicatas conhecidas não inflam o
/// `PacketCount` e nem a estimativa de ausências.
/// </summary>
public sealed class RtpFramePacketTracker
{
    /// <summary>
    /// Positions are tracked within ±2048 of the first sequence, giving 4096 bits in 64 words.
    /// </summary>
    private const int RelativeRadius = 2048;
    private const int BitmapBits = RelativeRadius * 2;
    private const int BitmapWords = BitmapBits / 64;

    private ulong[]? _seenBitmap;
    private bool _rangeOverflow;

    public bool Initialized { get; private set; }
    public ushort FirstSequence { get; private set; }
    public int MinRelative { get; private set; }
    public int MaxRelative { get; private set; }
    public int LastRelative { get; private set; }
    public int PacketCount { get; private set; }
    public int PayloadBytes { get; private set; }
    public int OutOfOrderCount { get; private set; }
    public int MarkerCount { get; private set; }
    public long FirstTick { get; private set; }
    public long LastTick { get; private set; }
    public bool BitmapAllocated => _seenBitmap is not null;
    public bool RangeOverflow => _rangeOverflow;

    public bool Observe(ushort sequence, int payloadBytes, int markerBit, long nowTick)
    {
        if (!Initialized)
        {
            Initialized = true;
            FirstSequence = sequence;
            MinRelative = 0;
            MaxRelative = 0;
            LastRelative = 0;
            PacketCount = 1;
            PayloadBytes = Math.Max(0, payloadBytes);
            MarkerCount = markerBit != 0 ? 1 : 0;
            FirstTick = nowTick;
            LastTick = nowTick;
            return true;
        }

        // The short cast takes the signed 16-bit distance, so wraparound works: first 65535 and
        // sequence 2 give relative 3.
        int relative = unchecked((short)(sequence - FirstSequence));
        // While packets arrive strictly in order, relative equals PacketCount and no bitmap is
        // allocated; the first gap, reorder or repeat switches to the bitmap.
        if (_seenBitmap is null && relative != PacketCount)
            EnsureBitmapAndBackfill();

        // A repeated sequence returns false before any counter changes, so duplicates never
        // inflate PacketCount or the missing estimate.
        if (_seenBitmap is not null && !TryMark(relative))
            return false;

        if (PacketCount > 0 && relative < LastRelative)
            OutOfOrderCount++;
        LastRelative = relative;
        MinRelative = Math.Min(MinRelative, relative);
        MaxRelative = Math.Max(MaxRelative, relative);
        PacketCount++;
        PayloadBytes += Math.Max(0, payloadBytes);
        if (markerBit != 0)
            MarkerCount++;
        LastTick = nowTick;
        return true;
    }

    public RtpFramePacketTrackerSnapshot Snapshot()
    {
        if (!Initialized)
            return default;

        // Example: relatives -1..5 with 6 packets give span 7 and missing 1.
        int span = Math.Max(0, MaxRelative - MinRelative + 1);
        int missing = Math.Max(0, span - PacketCount);
        if (_rangeOverflow && missing == 0)
            // Reordenação > ±2048 pacotes é mau sinal de rede e não deve passar como frame limpo.
            missing = 1;
        ushort first = unchecked((ushort)(FirstSequence + MinRelative));
        ushort last = unchecked((ushort)(FirstSequence + MaxRelative));
        return new RtpFramePacketTrackerSnapshot(
            first,
            last,
            PacketCount,
            PayloadBytes,
            missing,
            OutOfOrderCount,
            MarkerCount,
            FirstTick,
            LastTick);
    }

    public ushort? FirstMissingSequence()
    {
        // With no bitmap every packet arrived in order, so there is no gap; after an overflow the
        // bitmap no longer covers the whole range.
        if (!Initialized || _seenBitmap is null || _rangeOverflow)
            return null;

        for (int relative = MinRelative; relative <= MaxRelative; relative++)
        {
            if (!IsMarked(relative))
                return unchecked((ushort)(FirstSequence + relative));
        }
        return null;
    }

    public void Reset()
    {
        _seenBitmap = null;
        _rangeOverflow = false;
        Initialized = false;
        FirstSequence = 0;
        MinRelative = 0;
        MaxRelative = 0;
        LastRelative = 0;
        PacketCount = 0;
        PayloadBytes = 0;
        OutOfOrderCount = 0;
        MarkerCount = 0;
        FirstTick = 0;
        LastTick = 0;
    }

    private void EnsureBitmapAndBackfill()
    {
        // Backfill is valid only because, before the bitmap exists, the packets seen are exactly
        // relatives 0..PacketCount-1.
        _seenBitmap = new ulong[BitmapWords];
        for (int i = 0; i < PacketCount; i++)
            MarkWithoutDuplicateCheck(i);
    }

    private bool TryMark(int relative)
    {
        int bit = relative + RelativeRadius;
        // The uint cast also rejects negative bits. Packets outside the window are counted but
        // cannot be checked for duplicates.
        if ((uint)bit >= BitmapBits)
        {
            _rangeOverflow = true;
            return true;
        }

        int word = bit >> 6;
        ulong mask = 1UL << (bit & 63);
        if ((_seenBitmap![word] & mask) != 0)
            return false;
        _seenBitmap[word] |= mask;
        return true;
    }

    private void MarkWithoutDuplicateCheck(int relative)
    {
        int bit = relative + RelativeRadius;
        if ((uint)bit >= BitmapBits)
        {
            _rangeOverflow = true;
            return;
        }
        _seenBitmap![bit >> 6] |= 1UL << (bit & 63);
    }

    private bool IsMarked(int relative)
    {
        int bit = relative + RelativeRadius;
        if ((uint)bit >= BitmapBits)
            return false;
        return (_seenBitmap![bit >> 6] & (1UL << (bit & 63))) != 0;
    }
}

public readonly record struct RtpFramePacketTrackerSnapshot(
    ushort FirstSequence,
    ushort LastSequence,
    int PacketCount,
    int PayloadBytes,
    int MissingEstimated,
    int OutOfOrderCount,
    int MarkerCount,
    long FirstTick,
    long LastTick);

/// <summary>
/// Detector de descontinuidade RTP por (sessão, SSRC), independente do frame.
///
/// Ausência de pacote no fim do frame não aparece na continuidade entre o último
/// pacote de um frame e o primeiro do próximo. Este tracker é alimentado pelo
/// socket bruto logo após a leitura, antes de a RTCP/RTP library descartá-los.
/// Diagnóstico apenas: não pede recuperação nem afeta o transporte.
/// </summary>
public sealed class RtpSequenceContinuityTracker
{
    private readonly object _sync = new();
    private bool _initialized;
    private uint _ssrc;
    private ushort _lastSequence;

    /// <summary>Retorna a quantidade de pacotes ausentes entre o pacote anterior e este.</summary>
    public int Observe(uint ssrc, ushort sequence)
    {
        lock (_sync)
        {
            // A change of SSRC starts a new baseline instead of reporting a jump between the two
            // streams.
            if (!_initialized || _ssrc != ssrc)
            {
                _initialized = true;
                _ssrc = ssrc;
                _lastSequence = sequence;
                return 0;
            }

            // A delta of zero or less, meaning a repeat or a late packet, reports nothing and
            // leaves the last sequence in place, so only forward jumps count as losses.
            int delta = unchecked((short)(sequence - _lastSequence));
            if (delta <= 0)
                return 0;
            _lastSequence = sequence;
            return delta - 1;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _initialized = false;
            _ssrc = 0;
            _lastSequence = 0;
        }
    }
}
