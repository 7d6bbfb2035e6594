namespace NortaRel.Services;

/// <summary>
/// The peer connection older versions kept in the settings (last target peer and its app
/// version), read when the directory does not report the peer's version.
/// </summary>
internal static class ServerProfileService
{
    internal sealed record LegacyPeerConnection(string? PeerId, string? RemoteAppVersion);

    public static LegacyPeerConnection LoadLegacyPeerConnection()
        => new(SettingsService.LoadString("P2PTargetPeerId"),
               SettingsService.LoadString("P2PRemoteAppVersion"));
}
