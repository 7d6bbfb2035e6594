/*
 * Defines frame scaler modes and the actions a video stall can trigger.
 */
namespace NortaRel.Core;

public enum VideoScalerMode { DirectCopy, Bilinear, FastBilinear }
public enum VideoStallAction { None, RequestKeyframe, RestartDecoderSoftware, EnterSafeMode, Reconnect, RecoverVideoProducer }
