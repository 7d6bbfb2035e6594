namespace NortaRel.Core;

/// <summary>Componentes do vídeo que podem ser reconstruídos sem renegociar o QUIC.</summary>
[Flags]
public enum SessionVideoFallbackComponents
{
	None = 0,
	Capture = 1 << 0,
	Transport = 1 << 1,
	Decoder = 1 << 2,
	Presenter = 1 << 3,
	/// <summary>
	/// All is the union of the four bits, value 15. It must be extended whenever a new component is
	/// added.
	/// </summary>
	All = Capture | Transport | Decoder | Presenter,
}
