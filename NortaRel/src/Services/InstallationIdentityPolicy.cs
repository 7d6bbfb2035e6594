/*
 * Creates a random installation identity and derives, in a fixed chain, a device ID and a short
 * display ID from it by prefixed SHA-256 hashing. Installation IDs are 64 uppercase hex
 * characters, device IDs are 32, and DeriveDisplayId takes a device ID. Each derivation normalizes
 * its input first and throws ArgumentException when the length or characters are wrong.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NortaRel.Services;

internal static class InstallationIdentityPolicy
{
    /// <summary>
    /// Also reused as the 32-character device ID length, so changing it changes both formats.
    /// </summary>
    internal const int RandomBytes = 32;

    public static string GenerateInstallationId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(RandomBytes));

    /// <summary>
    /// Accepts lowercase or padded input and returns null instead of throwing.
    /// </summary>
    public static string? NormalizeInstallationId(string? value) =>
        NormalizeHex(value, RandomBytes * 2);

    public static string DeriveDeviceId(string installationId)
    {
        string normalized = NormalizeInstallationId(installationId)
                            ?? throw new ArgumentException("Identidade de instalação inválida.", nameof(installationId));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("NortaRel_INSTALL_V2_" + normalized));

        // 128 bits do hash: forte para dedup/conflito sem depender do suporte do hand exibir IDs longos.
        return Convert.ToHexString(hash)[..(RandomBytes)];
    }

    public static string DeriveDisplayId(string deviceId)
    {
        string normalized = NormalizeHex(deviceId, RandomBytes)
                            ?? throw new ArgumentException("Identidade de dispositivo inválida.", nameof(deviceId));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("NortaRel_DISPLAY_" + normalized));

        ulong number = 0;
        // Packs the first five hash bytes big-endian into a 40-bit value, which fits in the ulong.
        for (int i = 0; i < 5; i++)
            number = (number << 8) | hash[i];

        // Keeps nine decimal digits with leading zeros, e.g. 1234567 gives "001234567" and then
        // "001-234-567".
        string raw = (number % 1_000_000_000UL).ToString("D9", System.Globalization.CultureInfo.InvariantCulture);
        return $"{raw[..3]}-{raw[3..6]}-{raw[6..]}";
    }

    private static string? NormalizeHex(string? value, int length)
    {
        // Null becomes empty, which then fails the length check.
        string normalized = value?.Trim().ToUpperInvariant() ?? "";
        if (normalized.Length != length)
            return null;

        foreach (char c in normalized)
        {
            if (!(c is >= '0' and <= '9' || c is >= 'A' and <= 'F'))
                return null;
        }

        return normalized;
    }
}
