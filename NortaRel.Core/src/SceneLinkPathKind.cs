namespace NortaRel.Core;

/// <summary>
/// Link class the host records for the media path. The host stores it as an int and, after a
/// transport reset, writes the raw value 1 for Wifi, so the value is fixed.
/// </summary>
public enum SceneLinkPathKind
{
    Wifi = 1,
}
