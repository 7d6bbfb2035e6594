using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Checks the update server's manifest (AppConfig.VersionUrl: version, installer URL, SHA-256),
/// downloads the installer to a unique temp file (<see cref="UpdateInstallerPath"/>), verifies its
/// hash and runs it; the process then exits so the installer can replace its files. A download
/// whose hash does not match the manifest is deleted and never run.
/// </summary>
internal sealed class UpdateService
{
    private static readonly HttpClient _http = ResilientHttp.Create(TimeSpan.FromSeconds(15));
    private static readonly HttpClient _httpDownload = ResilientHttp.Create(TimeSpan.FromMinutes(10));
    private static readonly string _logFile = LogHelper.GetPath("update.log");
    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    private readonly string _versionUrl;
    private Manifest? _manifest;

    public UpdateService() : this(AppConfig.VersionUrl) { }

    internal UpdateService(string versionUrl)
    {
        _versionUrl = versionUrl;
    }

    /// <summary>This build's version.</summary>
    public static string CurrentVersion => BuildInfo.Version;

    /// <summary>The manifest's version from the last check that read one.</summary>
    public string? LatestVersion { get; private set; }

    /// <summary>Why the last check could not read a usable manifest; null when it could.</summary>
    public string? LastCheckFailureReason { get; private set; }

    /// <summary>Why the last download/install did not happen.</summary>
    public string? LastFailureReason { get; private set; }

    /// <summary>The machine became busy while downloading, so the install was left for later.</summary>
    public bool InstallPostponed { get; private set; }

    /// <summary>
    /// An installer runs without a UAC prompt only when this process is SYSTEM or elevated.
    /// </summary>
    public static bool CanInstallSilentlyWithoutPrompt()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem
            || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Reads the manifest. True when it names a newer version, or, with <paramref name="force"/>
    /// (a rollback), any version other than this one.
    /// </summary>
    public async Task<bool> CheckAsync(bool force)
    {
        _manifest = null;
        LastCheckFailureReason = null;
        Manifest? manifest;
        try
        {
            using var resp = await _http.GetAsync(_versionUrl).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                LastCheckFailureReason = $"manifest_http_{(int)resp.StatusCode}";
                Log("Update check: " + LastCheckFailureReason);
                return false;
            }
            manifest = await resp.Content.ReadFromJsonAsync<Manifest>().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastCheckFailureReason = "manifest_unreachable";
            Log($"Update check failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            LastCheckFailureReason = "manifest_invalid";
            Log("Update check: manifest unreadable");
            return false;
        }

        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
        {
            LastCheckFailureReason = "manifest_invalid";
            return false;
        }
        LatestVersion = manifest.Version.Trim();
        if (!UpdateHashValidation.IsValidSha256(manifest.Sha256 ?? "")
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out _))
        {
            LastCheckFailureReason = "manifest_invalid";
            Log($"Update check: manifest {LatestVersion} lacks a valid installer URL or SHA-256");
            return false;
        }

        _manifest = manifest;
        int order = VersionComparer.Compare(LatestVersion, CurrentVersion);
        Log($"Update check: current={CurrentVersion} latest={LatestVersion} force={force}");
        return force ? order != 0 : order > 0;
    }

    /// <summary>The manual and startup install: asks nothing more before it runs.</summary>
    public Task<bool> DownloadAndInstallAsync(
        Action<int>? progress,
        Func<Task>? onPreStopAsync = null,
        Func<Task>? onProcessExitAsync = null,
        Func<Task>? onAbortedAfterPrestopAsync = null)
        => DownloadAndInstallAsync(
            progress,
            silent: false,
            canInstallNow: null,
            prepareForExitBeforeInstall: onPreStopAsync,
            prepareTrayForProcessExit: onProcessExitAsync,
            restoreTrayAfterAbort: onAbortedAfterPrestopAsync);

    /// <summary>
    /// Downloads the manifest's installer, checks its SHA-256 and runs it, then exits the process.
    /// Returns false (with LastFailureReason) when nothing was installed: no checked manifest, a
    /// failed download, a hash mismatch, the machine became busy (InstallPostponed), or the
    /// installer could not start, in which case <paramref name="restoreTrayAfterAbort"/> runs.
    /// </summary>
    public async Task<bool> DownloadAndInstallAsync(
        Action<int>? progress,
        bool silent,
        Func<bool>? canInstallNow,
        Func<Task>? prepareForExitBeforeInstall,
        Func<Task>? prepareTrayForProcessExit,
        Func<Task>? restoreTrayAfterAbort)
    {
        LastFailureReason = null;
        InstallPostponed = false;
        var manifest = _manifest;
        if (manifest == null)
        {
            LastFailureReason = "no_checked_manifest";
            return false;
        }

        var tempDir = Path.GetTempPath();
        UpdateInstallerPath.CleanupStale(tempDir, Log);
        var installer = UpdateInstallerPath.BuildUnique(tempDir, DateTime.UtcNow.Ticks);
        try
        {
            if (!await DownloadAsync(manifest.Url!, installer, progress).ConfigureAwait(false))
            {
                LastFailureReason = "download_failed";
                return false;
            }
            if (!HashMatches(installer, manifest.Sha256!))
            {
                LastFailureReason = "hash_mismatch";
                Log($"Update {manifest.Version}: installer hash does not match the manifest; discarded");
                TryDelete(installer);
                return false;
            }
            if (canInstallNow != null && !canInstallNow())
            {
                InstallPostponed = true;
                LastFailureReason = UpdateFailurePolicy.BecameBusyDuringDownload;
                TryDelete(installer);
                return false;
            }

            if (prepareForExitBeforeInstall != null)
                await prepareForExitBeforeInstall().ConfigureAwait(false);
            if (prepareTrayForProcessExit != null)
                await prepareTrayForProcessExit().ConfigureAwait(false);

            try
            {
                var psi = new ProcessStartInfo(installer) { UseShellExecute = true };
                if (silent)
                    psi.ArgumentList.Add("/VERYSILENT");
                using var process = Process.Start(psi)
                    ?? throw new InvalidOperationException("installer did not start");
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                LastFailureReason = "installer_start_failed";
                Log($"Update {manifest.Version}: installer did not start: {ex.Message}");
                if (restoreTrayAfterAbort != null)
                    await restoreTrayAfterAbort().ConfigureAwait(false);
                TryDelete(installer);
                return false;
            }

            Log($"Update {manifest.Version}: installer started (silent={silent}); exiting");
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastFailureReason = "installer_io_failed";
            Log($"Update {manifest.Version}: {ex.GetType().Name}: {ex.Message}");
            TryDelete(installer);
            return false;
        }
    }

    private static async Task<bool> DownloadAsync(string url, string path, Action<int>? progress)
    {
        try
        {
            using var resp = await _httpDownload.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Log($"Update download HTTP {(int)resp.StatusCode}");
                return false;
            }
            long? total = resp.Content.Headers.ContentLength;
            await using var source = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int lastPct = -1;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                done += read;
                if (total is > 0 && progress != null)
                {
                    int pct = (int)(done * 100 / total.Value);
                    if (pct != lastPct) progress(lastPct = pct);
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log($"Update download failed: {ex.GetType().Name}: {ex.Message}");
            TryDelete(path);
            return false;
        }
    }

    private static bool HashMatches(string path, string expectedSha256)
    {
        using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class Manifest
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }
}
