namespace NortaRel.Core;

/// <summary>
/// The connection part of the viewer's status bar.
/// </summary>
public static class ViewerConnectionLabelPolicy
{
    /// <summary>
    /// The connection path, once the session is established and a frame has been shown (a frame
    /// age of zero or more); empty otherwise, and the status bar then leaves the part out.
    /// </summary>
    public static string BarLabel(string? connectionPath, bool established, long frameAgeMs)
    {
        if (!established || frameAgeMs < 0 || string.IsNullOrWhiteSpace(connectionPath))
            return string.Empty;
        return connectionPath.Trim();
    }
}
