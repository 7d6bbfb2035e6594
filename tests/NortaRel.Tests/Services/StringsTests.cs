using NortaRel.Core;
using NortaRel.Network.Nat;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>
/// The current language is shared by the process.
/// </summary>
[Collection(ProcessWideState.Name)]
public class StringsTests
{
    [Fact]
    public void StringsFollowTheLanguageSwitchAndFallBackToEnglish()
    {
        var previous = LanguageService.Current;
        int changed = 0;
        Action onChanged = () => changed++;
        LanguageService.LanguageChanged += onChanged;
        try
        {
            LanguageService.SetLanguage(LanguageService.Lang.DE);
            // The count starts after the switch to DE, so only the IT switch is counted.
            changed = 0;
            LanguageService.SetLanguage(LanguageService.Lang.IT);
            // Choosing the language it already has must not raise LanguageChanged again; the count
            // stays at 1.
            LanguageService.SetLanguage(LanguageService.Lang.IT);
            Assert.Equal("Connetti", Strings.Connect);
            Assert.Equal("Riconnessione... (2/5)", string.Format(Strings.Reconnecting, 2, 5));
            Assert.Equal(1, changed);
            Assert.Equal(LangIT.Dict["PeerConnectFailedUdpBlocked"], Strings.PeerConnectFailedFor(NatType.SymmetricUdpFw));
            // The default NAT type gets the general failure text.
            Assert.Equal(LangIT.Dict["PeerConnectFailed"], Strings.PeerConnectFailedFor(default));

            // A key the Italian table lacks is read from the English one; one no table has comes
            // back as the key itself.
            LangEN.Dict["OnlyInEnglishForTest"] = "English text";
            Assert.Equal("English text", Strings.Get("OnlyInEnglishForTest"));
            Assert.Equal("NoTableHasThis", Strings.Get("NoTableHasThis"));

            LanguageService.SetLanguage(LanguageService.Lang.ZH);
            Assert.Equal(LangZH.Dict["Connect"], Strings.Connect);
        }
        finally
        {
            // The English table is shared, so the test key is removed and the language put back
            // even when an assertion fails.
            LangEN.Dict.Remove("OnlyInEnglishForTest");
            LanguageService.LanguageChanged -= onChanged;
            LanguageService.SetLanguage(previous);
        }
    }

    [Fact]
    public void TheSharingPrefixIsFoundInTheSharingStatusOfEveryLanguage()
    {
        var previous = LanguageService.Current;
        try
        {
            foreach (var entry in LanguageService.All)
            {
                LanguageService.SetLanguage(entry.Code);
                var status = string.Format(Strings.SharingScreenWith, "123-456-789");
                // A blank prefix would tell no status apart, so every language must define one.
                Assert.NotEqual("", Strings.SharingScreenPrefix);
                Assert.True(SessionWatchdogCore.ShouldReset(status, Strings.SharingScreenPrefix, () => true));
                // The last argument is true in both calls, so only the status text decides.
                Assert.False(SessionWatchdogCore.ShouldReset(Strings.ReadyPasteId, Strings.SharingScreenPrefix, () => true));
            }
        }
        finally
        {
            LanguageService.SetLanguage(previous);
        }
    }
}
