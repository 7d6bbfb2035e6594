namespace NortaRel.Core;

/// <summary>Qualidade do link medida em tempo real pelo QUIC.</summary>
public enum RealtimeNetworkState { Startup, Steady, Drain, Recovery }
/// <summary>
/// Plain string constants so every caller shares one spelling of each task name.
/// </summary>
public static class RealtimeThreadTask { public const string Capture = "Capture"; public const string Playback = "Playback"; public const string Games = "Games"; }
/// <summary>Prioridade realmente aplicada pelo runtime a um thread de vídeo.</summary>
public enum RealtimeThreadPriority { Low = -1, Normal = 0, High = 1, Critical = 2 }
