namespace NortaRel.Core;

/// <summary>
/// The release identity.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// Release identity string in major.minor.patch form.
    /// </summary>
    public const string Version = "2.40.103";
}
