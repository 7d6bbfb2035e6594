using System.Diagnostics.CodeAnalysis;

namespace NortaRel.Core;

/// <summary>
/// Signature computed by <see cref="VisualFrameDiagnostics.Compute"/>: the per-cell luma and
/// saturation bytes with the dark and gray sample percentages and the edge energy. The cells travel
/// in the probe JSON as base64.
/// </summary>
public sealed record VisualFrameSignature(
    ReadOnlyMemory<byte> Cells,
    byte DarkPercent,
    byte GrayPercent,
    ushort EdgeEnergy)
{
    public string PayloadBase64 => Convert.ToBase64String(Cells.Span);

    /// <summary>
    /// False for a payload that is not base64 of exactly <see cref="VisualFrameDiagnostics.SignatureBytes"/>
    /// bytes, or for a percentage or edge energy outside its range.
    /// </summary>
    public static bool TryParse(
        string? payloadBase64,
        int darkPercent,
        int grayPercent,
        int edgeEnergy,
        [NotNullWhen(true)] out VisualFrameSignature? signature)
    {
        signature = null;
        if (string.IsNullOrEmpty(payloadBase64)
            || darkPercent is < 0 or > 100
            || grayPercent is < 0 or > 100
            || edgeEnergy is < 0 or > ushort.MaxValue)
            return false;
        var cells = new byte[VisualFrameDiagnostics.SignatureBytes];
        if (!Convert.TryFromBase64String(payloadBase64, cells, out int written) || written != cells.Length)
            return false;
        signature = new VisualFrameSignature(cells, (byte)darkPercent, (byte)grayPercent, (ushort)edgeEnergy);
        return true;
    }
}
