using System;
using System.Runtime.CompilerServices;

namespace NortaRel.Media.Video;

/// <summary>
/// Internal accumulator para transparent ROI fast-forward sub-dirty-rect.
/// Acumula regions de todos os frames capturados desde o último SendFrame.
/// </summary>
internal sealed class RoiAccumulator
{
    /// <summary>
    /// Past this many accumulated regions the accumulator gives up on regions and asks for a
    /// full-quality frame instead.
    /// </summary>
    public const int MaxRegions = 256;

    private (int X, int Y, int W, int H)[] _buf = new (int, int, int, int)[64];
    private int _count;
    private bool _fullQuality;
    private int _srcW, _srcH;

    public void Add(ReadOnlySpan<(int X, int Y, int W, int H)> regions, int count,
                    int sourceWidth, int sourceHeight)
    {
        if (regions.IsEmpty || count <= 0) return;

        // Resolução mudou — invalida acumulado e exige full quality no próximo frame de saída.
        if (_srcW != 0 && (_srcW != sourceWidth || _srcH != sourceHeight))
        {
            ForceFullQuality(sourceWidth, sourceHeight);
            return;
        }

        _srcW = sourceWidth;
        _srcH = sourceHeight;

        // While full quality is pending, new regions are dropped, since the next frame covers the
        // whole screen anyway.
        if (_fullQuality) return;

        // Count is capped by the span length, so a caller's count larger than the span cannot read
        // past it.
        count = Math.Min(count, regions.Length);
        if (_count + count > MaxRegions)
        {
            ForceFullQuality(sourceWidth, sourceHeight);
            return;
        }

        // Cresce o buffer se necessário
        if (_count + count > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _count + count));

        regions.Slice(0, count).CopyTo(_buf.AsSpan(_count));
        _count += count;
    }

    public void ForceFullQuality(int sourceWidth, int sourceHeight)
    {
        _fullQuality = true;
        _count = 0;
        _srcW = sourceWidth;
        _srcH = sourceHeight;
    }

    /// <summary>
    /// Retorna as regions acumuladas e reseta para o próximo ciclo.
    /// Quando FullQuality == true, count é 0 — o encoder passará null para EncodeAsync,
    /// forçando um frame de qualidade máxima sem bounded regions.
    /// </summary>
    public (
        (int X, int Y, int W, int H)[] Buf,
        int Count,
        int SrcW,
        int SrcH) Consume()
    {
        int count = _fullQuality ? 0 : _count;
        // The internal array is handed out, not copied, so callers must read it before the next
        // Add overwrites it.
        var result = (_buf, count, _srcW, _srcH);
        _count = 0;
        _fullQuality = false;
        return result;
    }

    /// <summary>Descarta o estado acumulado sem produzir output (ex: encoder sem vida não recebe frame).</summary>
    public void Reset()
    {
        _count = 0;
        _fullQuality = false;
    }
}
