using NortaRel.Network.Nat;

namespace NortaRel.Services;

/// <summary>
/// The texts of the current <see cref="LanguageService"/> language, one member per key the windows
/// and services read. A key missing from the current table is read from LangEN, the fallback
/// table; a key no table holds comes back as the key itself.
/// </summary>
internal static class Strings
{
    /// <summary>Text for <paramref name="key"/> in the current language, else English, else the key.</summary>
    public static string Get(string key)
    {
        // The current language's table is tried first. A key it lacks falls through to English
        // rather than straight to the key.
        if (TableFor(LanguageService.Current).TryGetValue(key, out var text))
            return text;
        // A key in neither table comes back unchanged, so a misspelt key shows up as its own name
        // instead of throwing.
        return LangEN.Dict.TryGetValue(key, out var english) ? english : key;
    }

    /// <summary>
    /// Any value without its own case, EN included, reads the English table. A newly added language
    /// therefore shows English until it gets a case here.
    /// </summary>
    private static Dictionary<string, string> TableFor(LanguageService.Lang lang) => lang switch
    {
        LanguageService.Lang.PT => LangPT.Dict,
        LanguageService.Lang.ES => LangES.Dict,
        LanguageService.Lang.FR => LangFR.Dict,
        LanguageService.Lang.DE => LangDE.Dict,
        LanguageService.Lang.IT => LangIT.Dict,
        LanguageService.Lang.ZH => LangZH.Dict,
        _ => LangEN.Dict,
    };

    /// <summary>
    /// Every property calls Get on each read, so a language switch takes effect on the next read
    /// with nothing cached. Each string must match its table key exactly, or the text silently
    /// falls back to the key itself.
    /// </summary>
    public static string AlreadyLatestVersion => Get("AlreadyLatestVersion");
    public static string BrowserErrorOpen => Get("BrowserErrorOpen");
    public static string BuyLicense => Get("BuyLicense");
    public static string ChangeKey => Get("ChangeKey");
    public static string ChatLive => Get("ChatLive");
    public static string ChatSenderMe => Get("ChatSenderMe");
    public static string ChatSenderPeer => Get("ChatSenderPeer");
    public static string CheckUpdateLink => Get("CheckUpdateLink");
    public static string CheckingNetwork => Get("CheckingNetwork");
    public static string CheckingUpdate => Get("CheckingUpdate");
    public static string Connect => Get("Connect");
    public static string ConnectedOpeningViewer => Get("ConnectedOpeningViewer");
    public static string ConnectingViaWebrtc => Get("ConnectingViaWebrtc");
    public static string Copy => Get("Copy");
    public static string CrCaptureLost => Get("CrCaptureLost");
    public static string CrCaptureRestarting => Get("CrCaptureRestarting");
    public static string CrCaptureRestartingAttempt => Get("CrCaptureRestartingAttempt");
    public static string CrCaptureRestored => Get("CrCaptureRestored");
    public static string CrTcpFallback => Get("CrTcpFallback");
    public static string DownloadingPct => Get("DownloadingPct");
    public static string DownloadingUpdate => Get("DownloadingUpdate");
    public static string DropFilesSent => Get("DropFilesSent");
    public static string DropSendingFiles => Get("DropSendingFiles");
    public static string ErrorCopyEmail => Get("ErrorCopyEmail");
    public static string ErrorGeneric => Get("ErrorGeneric");
    public static string FileReceived => Get("FileReceived");
    public static string FileSendError => Get("FileSendError");
    public static string FileSendingNameSize => Get("FileSendingNameSize");
    public static string FileSent => Get("FileSent");
    public static string FtDownloadIncomplete => Get("FtDownloadIncomplete");
    public static string FtDownloadingFile => Get("FtDownloadingFile");
    public static string FtErrorGeneric => Get("FtErrorGeneric");
    public static string FtErrorOpenFiles => Get("FtErrorOpenFiles");
    public static string FtIoErrorDownload => Get("FtIoErrorDownload");
    public static string FtSendingItem => Get("FtSendingItem");
    public static string FtTimeoutItem => Get("FtTimeoutItem");
    public static string FtTransferBusy => Get("FtTransferBusy");
    public static string FtUploadIncomplete => Get("FtUploadIncomplete");
    public static string FtUploadInterrupted => Get("FtUploadInterrupted");
    public static string HostModeBadge => Get("HostModeBadge");
    public static string HostModeExpired => Get("HostModeExpired");
    public static string HostNotResponding => Get("HostNotResponding");
    public static string HostUpdating => Get("HostUpdating");
    public static string InsertKey => Get("InsertKey");
    public static string LicenseInvalidConnect => Get("LicenseInvalidConnect");
    public static string LicenseLicensed => Get("LicenseLicensed");
    public static string LicenseNone => Get("LicenseNone");
    public static string LicenseTrial => Get("LicenseTrial");
    public static string MicShareOff => Get("MicShareOff");
    public static string MicShareOn => Get("MicShareOn");
    public static string MicShareTooltip => Get("MicShareTooltip");
    public static string NatCompatible => Get("NatCompatible");
    public static string NatInterpOk => Get("NatInterpOk");
    public static string NatInterpSymmetric => Get("NatInterpSymmetric");
    public static string NatInterpUdpBlocked => Get("NatInterpUdpBlocked");
    public static string NatInterpUnknown => Get("NatInterpUnknown");
    public static string NatSymmetric => Get("NatSymmetric");
    public static string NatTooltip => Get("NatTooltip");
    public static string NatUdpBlocked => Get("NatUdpBlocked");
    public static string NatUnknown => Get("NatUnknown");
    public static string NetDiagCopiedMsg => Get("NetDiagCopiedMsg");
    public static string OpeningBrowser => Get("OpeningBrowser");
    public static string OtherPcIdLabel => Get("OtherPcIdLabel");
    public static string ReadyNoStun => Get("ReadyNoStun");
    public static string ReadyPasteId => Get("ReadyPasteId");
    public static string ReadyWithId => Get("ReadyWithId");
    public static string Recents => Get("Recents");
    public static string Reconnecting => Get("Reconnecting");
    public static string SharingScreenWith => Get("SharingScreenWith");
    public static string Support => Get("Support");
    public static string UpdateCheckFailed => Get("UpdateCheckFailed");
    public static string UpdateFailed => Get("UpdateFailed");
    public static string VerifyingLicense => Get("VerifyingLicense");
    public static string ViewerAudioOff => Get("ViewerAudioOff");
    public static string ViewerAudioOn => Get("ViewerAudioOn");
    public static string ViewerChat => Get("ViewerChat");
    public static string ViewerConnectedTo => Get("ViewerConnectedTo");
    public static string ViewerExitFullscreen => Get("ViewerExitFullscreen");
    public static string ViewerFiles => Get("ViewerFiles");
    public static string ViewerFullscreen => Get("ViewerFullscreen");
    public static string ViewerLoadingMonitors => Get("ViewerLoadingMonitors");
    public static string ViewerMicOff => Get("ViewerMicOff");
    public static string ViewerMicOn => Get("ViewerMicOn");
    public static string ViewerMonitor => Get("ViewerMonitor");
    public static string ViewerMonitorPrimary => Get("ViewerMonitorPrimary");
    public static string ViewerOnlyOneMonitor => Get("ViewerOnlyOneMonitor");
    public static string ViewerReconnected => Get("ViewerReconnected");
    public static string ViewerReconnecting => Get("ViewerReconnecting");
    public static string ViewerTitle => Get("ViewerTitle");
    public static string YourIdLabel => Get("YourIdLabel");

    /// <summary>
    /// The connect-failure text for the local NAT type: a blocked UDP path and a symmetric NAT
    /// have their own advice, every other type the generic text.
    /// </summary>
    public static string PeerConnectFailedFor(NatType natType) => natType switch
    {
        NatType.UdpBlocked or NatType.SymmetricUdpFw => Get("PeerConnectFailedUdpBlocked"),
        NatType.Symmetric => Get("PeerConnectFailedSymmetric"),
        _ => Get("PeerConnectFailed"),
    };

    /// <summary>
    /// The part of <see cref="SharingScreenWith"/> before the peer's ID, which the status watchdog
    /// looks for to tell that the status still shows a host session.
    /// </summary>
    public static string SharingScreenPrefix
    {
        // This is recomputed on every read so that it follows the current language. For a text "X
        // {0}" the prefix is "X ".
        get
        {
            string format = SharingScreenWith;
            // An ordinal search matches the placeholder as exact characters, whatever the current
            // culture.
            int at = format.IndexOf("{0}", StringComparison.Ordinal);
            // A translation that leaves out the placeholder yields its whole text as the prefix.
            return at < 0 ? format : format[..at];
        }
    }
}
