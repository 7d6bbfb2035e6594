namespace NortaRel.Core;

/// <summary>
/// One NAL unit inside an Annex-B buffer: Offset is the NAL header byte after the start code and
/// Length runs to the next start code.
/// </summary>
public readonly record struct H264NalRange(int Offset, int Length);
