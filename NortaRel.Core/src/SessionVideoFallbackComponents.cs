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
	EncoderH264 = 1 << 4,
	Blur = 1 << 5,
	NativeBuffers = 1 << 6,
	/// <summary>
	/// All is the union of the seven bits, value 127. It must be extended whenever a new component
	/// is added.
	/// </summary>
	All = Capture | Transport | Decoder | Presenter | EncoderH264 | Blur | NativeBuffers,
	/// <summary>
	/// The persistent safe-video profile: the set the decoder's safe video mode enters (H.264
	/// encoder, decoder, blur and native buffers). A preset, not a component of its own.
	/// </summary>
	ProductionSafe = EncoderH264 | Decoder | Blur | NativeBuffers,
}
