// Stand-in for SIPSorcery (SIPSorcery.Media.AudioEncoder), which no registry here serves: only
// what NortaRel names, written from its callers. OpusQualityTuner reaches the real encoder's
// private Opus instance by reflection; this stand-in has none, so the tuner logs and leaves it.
namespace SIPSorcery.Media;

/// <summary>Stand-in for SIPSorcery's audio encoder.</summary>
public class AudioEncoder
{
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
    }
}
