/*
 * Sets size caps for JSON, binary frames, clipboard text and chat, and provides a helper that
 * checks a string's encoded size against a cap.
 */
using System.Text;

namespace NortaRel.Core;

public static class PayloadLimits
{
    public const int MaxJsonBytes = 1_048_576;
    public const int MaxJsonDepth = 32;
    public const int MaxBinaryFrameBytes = 1_048_576;
    public const int MaxClipboardUtf8Bytes = 1_048_576;

    public const int MaxChatUtf8Bytes = 16_384;

    public const int MaxChatMessages = 500;
    public const int MaxChatMessagesPerSecond = 5;

    /// <summary>
    /// Null never fits. The check counts UTF-8 bytes, not chars, so "é" costs 2 bytes toward the
    /// cap.
    /// </summary>
    public static bool FitsUtf8(string value, int maxBytes)
        => value is not null && Encoding.UTF8.GetByteCount(value) <= maxBytes;
}
