/*
 * Exposes the build's version string as a compile-time constant.
 */
namespace NortaRel.Core;

public static class BuildInfo
{
    public const string Version = "2.40.159";
}
