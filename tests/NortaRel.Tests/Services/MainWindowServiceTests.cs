using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>
/// The main window's recents, licence and update services against temporary files and an
/// HttpListener on 127.0.0.1 standing in for the licence and update servers.
/// </summary>
[Collection(ProcessWideState.Name)]
public class MainWindowServiceTests
{
    [Fact]
    public void RecentsPersistNewestFirstOncePerPeer()
    {
        using var dir = new TempFolder();
        var path = Path.Combine(dir.Path, "recents.json");
        var recents = new RecentsService(path);
        recents.Add("111-111-111", "office");
        recents.Add("222-222-222", "home");
        // Adding a peer again moves it to the front and replaces its label, leaving one entry per
        // peer.
        recents.Add("111-111-111", "office-pc");

        var reloaded = new RecentsService(path);
        // A fresh instance must read the same order back from the file.
        Assert.Equal(["111-111-111", "222-222-222"], reloaded.Items.Select(x => x.PeerId));
        Assert.Equal("office-pc (111-111-111)", reloaded.Items[0].ToString());
    }

    [Fact]
    public void UnreadableRecentsFileStartsEmpty()
    {
        using var dir = new TempFolder();
        // Truncated JSON must give an empty list, not an exception.
        File.WriteAllText(Path.Combine(dir.Path, "recents.json"), "[{");
        Assert.Empty(new RecentsService(Path.Combine(dir.Path, "recents.json")).Items);
    }

    [Fact]
    public void IdentitySurvivesRestartsUntilTheServerHasItRotatedOrRenamed()
    {
        using var dir = new TempFolder();
        var path = Path.Combine(dir.Path, "identity.json");
        var identity = new IdentityService(path);
        // A second instance over the same file must read the same identity back.
        var again = new IdentityService(path);
        Assert.Equal((identity.Id, identity.HardwareId), (again.Id, again.HardwareId));
        // HardwareId is derived from InstallationId, never chosen separately.
        Assert.Equal(InstallationIdentityPolicy.DeriveDeviceId(identity.InstallationId), identity.HardwareId);
        Assert.False(identity.NeedsUniqueIdentityMigration);

        // Rotation must change the hardware id derived from the new installation id.
        Assert.True(again.RotateInstallationIdentity());
        Assert.NotEqual(identity.HardwareId, again.HardwareId);
        // "12-34" is not in the three-group form and is refused. The accepted id is persisted for
        // the next instance.
        Assert.False(again.TryAdoptCanonicalPeerId("12-34"));
        Assert.True(again.TryAdoptCanonicalPeerId("123-456-789"));
        Assert.Equal("123-456-789", new IdentityService(path).Id);
    }

    [Fact]
    public async Task LicenceServerGrantIsTakenWithItsP2PToken()
    {
        using var server = new LocalHttpServer((_, _, _) => (200, """{"valid":true,"trial":true,"days_remaining":5,"p2p_token":"tok-1"}"""));
        var license = new LicenseService(server.Url, server.Url);
        try
        {
            Assert.True(await Identify(license));
            Assert.True(license.IsTrial);
            Assert.Equal(5, license.DaysRemaining);
            Assert.False(license.IsConnectionBlocked);
            // P2PAuthState is process-wide, so the granted token is checked there and cleared in
            // finally for other tests.
            Assert.Equal("tok-1", P2PAuthState.Token);
            Assert.Contains("\"hardware_id\":\"HW\"", server.Requests.Single().Body);
        }
        finally
        {
            P2PAuthState.Set(null, null, null);
        }
    }

    /// <summary>
    /// A 403 is refused even with a valid body. Each row is a refusal, so none may grant.
    /// </summary>
    [Theory]
    [InlineData(403, """{"valid":true,"days_remaining":30}""", "HTTP 403")]
    [InlineData(200, "not json", "Resposta invalida do servidor de licenca.")]
    [InlineData(200, """{"valid":false,"error":"expired"}""", "expired")]
    public async Task RefusedOrUnreadableLicenceAnswerNeverGrants(int status, string body, string expectedError)
    {
        using var server = new LocalHttpServer((_, _, _) => (status, body));
        var license = new LicenseService(server.Url, server.Url);
        Assert.False(await Identify(license));
        Assert.False(license.IsValid);
        Assert.True(license.IsConnectionBlocked);
        Assert.Equal(expectedError, license.Error);
        // Activation against the same refusing server must also fail.
        Assert.False(await license.ActivateAsync("ANY-KEY", "HW", "PC", "123-456-789"));
    }

    [Fact]
    public async Task UnreachableLicenceServerLeavesNoValidLicence()
    {
        // UnusedUrl has nothing listening, so every request fails at the network.
        var license = new LicenseService(LocalHttpServer.UnusedUrl(), LocalHttpServer.UnusedUrl());
        Assert.False(await Identify(license));
        Assert.False(license.IsValid);
        Assert.Equal(LicenseErrorPresenter.NetworkFailureMessage, license.Error);
        Assert.False(await license.RefreshP2PTokenAsync("HW", "PC", "123-456-789", [], "I", 2, []));
    }

    [Fact]
    public async Task DownloadWhoseHashDoesNotMatchIsDiscardedAndNeverRun()
    {
        string? url = null;
        // The manifest points at installer.exe on this server. The body is not what the manifest's
        // hash describes.
        using var server = new LocalHttpServer((_, path, _) => path.EndsWith("installer.exe")
            ? (200, "not the installer the manifest describes")
            : (200, $$"""{"version":"99.0.0","url":"{{url}}installer.exe","sha256":"{{new string('0', 64)}}"}"""));
        // The URL is only known once the server exists. The handler reads url at request time.
        url = server.Url;
        var update = new UpdateService(server.Url + "version");
        bool prepared = false;

        // 99.0.0 is newer, so the check offers it.
        Assert.True(await update.CheckAsync(force: false));
        bool installed = await update.DownloadAndInstallAsync(
            progress: null, silent: true, canInstallNow: () => true,
            prepareForExitBeforeInstall: () => { prepared = true; return Task.CompletedTask; },
            prepareTrayForProcessExit: null, restoreTrayAfterAbort: null);

        Assert.False(installed);
        Assert.Equal("hash_mismatch", update.LastFailureReason);
        // The hash is checked before the app prepares to exit, so a bad download never closes
        // anything.
        Assert.False(prepared);
        // No installer with the update prefix may remain in the temp folder.
        Assert.Empty(Directory.EnumerateFiles(Path.GetTempPath(), UpdateInstallerPath.Prefix + "*.exe"));
    }

    [Theory]
    [InlineData(200, """{"version":"1.0.0","url":"http://127.0.0.1/x.exe","sha256":"SHA"}""", false, false, null)]
    [InlineData(200, """{"version":"1.0.0","url":"http://127.0.0.1/x.exe","sha256":"SHA"}""", true, true, null)]
    [InlineData(200, """{"version":"99.0.0","url":"http://127.0.0.1/x.exe","sha256":"abc"}""", false, false, "manifest_invalid")]
    [InlineData(500, "", false, false, "manifest_http_500")]
    public async Task UpdateCheckOffersOnlyANewerVersionUnlessForced(int status, string manifest, bool force, bool expected, string? failure)
    {
        // "SHA" becomes 64 hex characters, a full-length hash. "abc" stays too short and gives
        // manifest_invalid.
        using var server = new LocalHttpServer((_, _, _) => (status, manifest.Replace("SHA", new string('a', 64))));
        var update = new UpdateService(server.Url);
        Assert.Equal(expected, await update.CheckAsync(force));
        Assert.Equal(failure, update.LastCheckFailureReason);
    }

    /// <summary>
    /// The displayed version must be the assembly version cut to three parts, the same one the
    /// check compares.
    /// </summary>
    [Fact]
    public void TheVersionShownIsTheOneTheUpdateCheckCompares()
        => Assert.Equal(typeof(UpdateService).Assembly.GetName().Version!.ToString(3), UpdateService.CurrentVersion);

    [Fact]
    public async Task UnreachableUpdateServerIsACheckFailure()
    {
        var update = new UpdateService(LocalHttpServer.UnusedUrl());
        Assert.False(await update.CheckAsync(force: false));
        Assert.Equal("manifest_unreachable", update.LastCheckFailureReason);
        // Without a successful check there is nothing to download.
        Assert.False(await update.DownloadAndInstallAsync(null));
    }

    /// <summary>
    /// "HW" is the hardware id that must appear in the request body.
    /// </summary>
    private static Task<bool> Identify(LicenseService license)
        => license.IdentifyAsync("HW", "PC", "123-456-789", ["p1"], "INSTALL", 2, ["p2"]);
}
