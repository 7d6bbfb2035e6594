using System.Globalization;

namespace NortaRel.Core;

public static class NominatedPathFingerprint
{
    // UTF-16 code units preserve IP family/canonical form without heap churn. The ':' delimiter prevents
    // adjacent endpoint fields from producing the same byte stream.
    public static int Compute(string? localAddress, int localPort, string? remoteAddress, int remotePort)
    {
        // Both addresses empty gives 0; any other result can also be 0, so 0 is not strictly "no
        // path".
        if (string.IsNullOrEmpty(remoteAddress) && string.IsNullOrEmpty(localAddress)) return 0;
        // 32-bit FNV-1a offset basis and prime, one step per UTF-16 code unit.
        uint hash = 2166136261;
        Hash(localAddress, ref hash);
        Hash(localPort.ToString(CultureInfo.InvariantCulture), ref hash);
        Hash(remoteAddress, ref hash);
        Hash(remotePort.ToString(CultureInfo.InvariantCulture), ref hash);
        // The sign bit is masked so the result is never negative.
        return (int)(hash & int.MaxValue);
    }
    private static void Hash(string? text, ref uint hash)
    {
        // An empty or null field hashes as 255 with no ':' delimiter, so empty and null give the
        // same fingerprint.
        if (string.IsNullOrEmpty(text)) { hash = unchecked((hash ^ 255u) * 16777619u); return; }
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619u);
        hash = unchecked((hash ^ 58u) * 16777619u);
    }
}
