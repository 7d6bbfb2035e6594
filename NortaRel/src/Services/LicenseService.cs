using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Licence state of this device, as the licence server reports it (AppConfig.IdentifyUrl for the
/// device, AppConfig.ValidateUrl for a key). The server decides; this class only keeps its answer.
/// A refusal, an unreadable answer or an unreachable server all leave no valid licence. Identify
/// also hands out the P2P token the directory calls carry (<see cref="P2PAuthState"/>), and the
/// identity instructions MainWindow follows (canonical peer id, reset, rotation).
/// </summary>
internal sealed class LicenseService
{
    private static readonly HttpClient _http = ResilientHttp.Create(TimeSpan.FromSeconds(15));
    private static readonly string _logFile = LogHelper.GetPath("license.log");
    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <summary>Paid-activation watch: one check every 15 s for at most 30 minutes.</summary>
    private static readonly TimeSpan ActivationPollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ActivationWatchLimit = TimeSpan.FromMinutes(30);

    private readonly string _identifyUrl;
    private readonly string _validateUrl;
    private CancellationTokenSource? _activationWatchCts;
    private volatile bool _isValid;
    private volatile bool _isChecking;

    public LicenseService() : this(AppConfig.IdentifyUrl, AppConfig.ValidateUrl) { }

    internal LicenseService(string identifyUrl, string validateUrl)
    {
        _identifyUrl = identifyUrl;
        _validateUrl = validateUrl;
    }

    /// <summary>Raised when a check made in the background (the paid-activation watch) finished.</summary>
    public event Action? RevalidatedFromBackground;

    public bool IsValid => _isValid;
    public bool IsChecking => _isChecking;
    public bool IsTrial { get; private set; }
    public int DaysRemaining { get; private set; }
    /// <summary>The server lets this device be reached (host mode) without a valid licence.</summary>
    public bool CanHost { get; private set; }
    public string? CustomerName { get; private set; }
    public string? Plan { get; private set; }
    /// <summary>Why there is no valid licence, as the server or the network failure put it.</summary>
    public string? Error { get; private set; }

    /// <summary>Connecting to other PCs needs a valid licence; a check in progress keeps the last answer.</summary>
    public bool IsConnectionBlocked => !_isValid;

    public string? CanonicalPeerId { get; private set; }
    public bool IdentityResetRequired { get; private set; }
    public bool RotateInstallationRequired { get; private set; }
    public string? IdentityResetToken { get; private set; }
    public bool LastIdentityMigrationPreservedLicense { get; private set; }

    /// <summary>Identifies the device and takes the licence state and P2P token from the answer.</summary>
    public Task<bool> IdentifyAsync(
        string hardwareId,
        string machineName,
        string peerId,
        IReadOnlyList<string> machineProofs,
        string installationId,
        int identityVersion,
        IReadOnlyList<string> machineProofsV2)
        => CheckAsync(_identifyUrl, IdentityBody(hardwareId, machineName, peerId,
            machineProofs, installationId, identityVersion, machineProofsV2),
            answer => ApplyToken(answer, peerId, hardwareId));

    /// <summary>Sends a licence key for this device; the server's answer becomes the licence state.</summary>
    public Task<bool> ActivateAsync(string licenseKey, string hardwareId, string machineName, string peerId)
        => CheckAsync(_validateUrl, new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey?.Trim() ?? "",
            ["hardware_id"] = hardwareId,
            ["machine_name"] = machineName,
            ["peer_id"] = peerId,
            ["app_version"] = BuildInfo.Version,
        });

    /// <summary>
    /// Asks identify for a fresh P2P token only; the licence state is left as it is. False when no
    /// token came back.
    /// </summary>
    public async Task<bool> RefreshP2PTokenAsync(
        string hardwareId,
        string machineName,
        string peerId,
        IReadOnlyList<string> machineProofs,
        string installationId,
        int identityVersion,
        IReadOnlyList<string> machineProofsV2)
    {
        var answer = await PostAsync(_identifyUrl, IdentityBody(hardwareId, machineName, peerId,
            machineProofs, installationId, identityVersion, machineProofsV2)).ConfigureAwait(false);
        return ApplyToken(answer, peerId, hardwareId);
    }

    /// <summary>
    /// Moves the licence from the machine-derived identity to the installation's unique one. True
    /// when the server accepted; CanonicalPeerId then holds the peer id to use.
    /// </summary>
    public async Task<bool> MigrateToUniqueIdentityAsync(
        string originalDeviceId,
        string originalPeerId,
        string uniqueHardwareId,
        string installationId,
        string machineName,
        string uniqueDisplayId,
        IReadOnlyList<string> machineProofsV2)
    {
        var answer = await PostAsync(_identifyUrl, new Dictionary<string, object?>
        {
            ["action"] = "migrate_unique_identity",
            ["previous_hardware_id"] = originalDeviceId,
            ["previous_peer_id"] = originalPeerId,
            ["hardware_id"] = uniqueHardwareId,
            ["installation_id"] = installationId,
            ["machine_name"] = machineName,
            ["peer_id"] = uniqueDisplayId,
            ["machine_proofs_v2"] = machineProofsV2,
            ["identity_version"] = 2,
            ["app_version"] = BuildInfo.Version,
        }).ConfigureAwait(false);
        bool ok = answer.Accepted && answer.Body?.Ok == true;
        LastIdentityMigrationPreservedLicense = ok && answer.Body!.LicensePreserved;
        if (ok) ApplyIdentity(answer.Body!);
        return ok;
    }

    /// <summary>
    /// Moves the identity to this machine with the reset token the server issued. True when the
    /// server accepted.
    /// </summary>
    public async Task<bool> MigrateIdentityAsync(
        string originalDeviceId,
        string originalPeerId,
        string hardwareId,
        string machineName,
        string peerId,
        IReadOnlyList<string> machineProofs,
        string identityResetToken)
    {
        var answer = await PostAsync(_identifyUrl, new Dictionary<string, object?>
        {
            ["action"] = "reset_identity",
            ["previous_hardware_id"] = originalDeviceId,
            ["previous_peer_id"] = originalPeerId,
            ["hardware_id"] = hardwareId,
            ["machine_name"] = machineName,
            ["peer_id"] = peerId,
            ["machine_proofs"] = machineProofs,
            ["identity_reset_token"] = identityResetToken,
            ["app_version"] = BuildInfo.Version,
        }).ConfigureAwait(false);
        bool ok = answer.Accepted && answer.Body?.Ok == true;
        if (ok)
        {
            IdentityResetRequired = false;
            IdentityResetToken = null;
            ApplyIdentity(answer.Body!);
        }
        return ok;
    }

    /// <summary>Forgets the P2P token and the identity it was issued for.</summary>
    public void ClearP2PIdentityCache()
    {
        P2PAuthState.Set(null, null, null);
    }

    /// <summary>
    /// After the purchase page opens, checks the device again in the background until the server
    /// reports a paid licence or the watch times out; each check raises
    /// <see cref="RevalidatedFromBackground"/>. A new call replaces the running watch.
    /// </summary>
    public void WatchForPaidActivation(
        string hardwareId,
        string machineName,
        string peerId,
        IReadOnlyList<string> machineProofs,
        string installationId,
        int identityVersion,
        IReadOnlyList<string> machineProofsV2)
    {
        var cts = new CancellationTokenSource(ActivationWatchLimit);
        Interlocked.Exchange(ref _activationWatchCts, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(ActivationPollInterval, cts.Token).ConfigureAwait(false);
                    await IdentifyAsync(hardwareId, machineName, peerId, machineProofs,
                        installationId, identityVersion, machineProofsV2).ConfigureAwait(false);
                    RevalidatedFromBackground?.Invoke();
                    if (_isValid && !IsTrial)
                    {
                        Log("Paid activation observed");
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log("Activation watch failed: " + ex.GetType().Name + ": " + ex.Message); }
        });
    }

    /// <summary>
    /// One licence check, with IsChecking set while it runs: the answer becomes the licence state,
    /// then <paramref name="alsoApply"/> takes what else it carries. Returns IsValid.
    /// </summary>
    private async Task<bool> CheckAsync(string url, object body, Action<Answer>? alsoApply = null)
    {
        _isChecking = true;
        try
        {
            var answer = await PostAsync(url, body).ConfigureAwait(false);
            ApplyLicence(answer);
            alsoApply?.Invoke(answer);
            return _isValid;
        }
        finally
        {
            _isChecking = false;
        }
    }

    private static Dictionary<string, object?> IdentityBody(
        string hardwareId,
        string machineName,
        string peerId,
        IReadOnlyList<string> machineProofs,
        string installationId,
        int identityVersion,
        IReadOnlyList<string> machineProofsV2) => new()
    {
        ["hardware_id"] = hardwareId,
        ["machine_name"] = machineName,
        ["peer_id"] = peerId,
        ["machine_proofs"] = machineProofs,
        ["installation_id"] = installationId,
        ["identity_version"] = identityVersion,
        ["machine_proofs_v2"] = machineProofsV2,
        ["app_version"] = BuildInfo.Version,
    };

    /// <summary>
    /// One round trip. Accepted is true only for a 2xx answer with a readable body; otherwise Error
    /// says why.
    /// </summary>
    private static async Task<Answer> PostAsync(string url, object body)
    {
        try
        {
            using var resp = await _http.PostAsync(url, JsonContent.Create(body)).ConfigureAwait(false);
            LicenseResponse? parsed = null;
            try { parsed = await resp.Content.ReadFromJsonAsync<LicenseResponse>().ConfigureAwait(false); }
            catch (JsonException) { }
            catch (NotSupportedException) { }
            if (!resp.IsSuccessStatusCode)
            {
                Log($"License server refused: HTTP {(int)resp.StatusCode}");
                return new Answer(false, parsed,
                    string.IsNullOrWhiteSpace(parsed?.Error) ? $"HTTP {(int)resp.StatusCode}" : parsed!.Error);
            }
            if (parsed == null)
            {
                Log("License server answer unreadable");
                return new Answer(false, null, "Resposta invalida do servidor de licenca.");
            }
            return new Answer(true, parsed, parsed.Error);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or System.Net.Sockets.SocketException or TimeoutException)
        {
            Log($"License server unreachable: {ex.GetType().Name}: {ex.Message}");
            return new Answer(false, null, LicenseErrorPresenter.Describe(ex));
        }
    }

    /// <summary>Only an accepted answer that says valid grants; everything else revokes.</summary>
    private void ApplyLicence(Answer answer)
    {
        var body = answer.Accepted ? answer.Body : null;
        bool valid = body?.Valid == true;
        IsTrial = valid && body!.Trial;
        DaysRemaining = body != null ? Math.Max(0, body.DaysRemaining) : 0;
        CanHost = body?.CanHost == true;
        CustomerName = valid ? body!.CustomerName : null;
        Plan = valid ? body!.Plan : null;
        Error = valid ? null : answer.Error;
        _isValid = valid;
        if (body != null) ApplyIdentity(body);
    }

    private void ApplyIdentity(LicenseResponse body)
    {
        if (!string.IsNullOrWhiteSpace(body.CanonicalPeerId))
            CanonicalPeerId = body.CanonicalPeerId.Trim();
        IdentityResetRequired = body.IdentityResetRequired;
        RotateInstallationRequired = body.RotateInstallation;
        IdentityResetToken = body.IdentityResetToken;
    }

    private static bool ApplyToken(Answer answer, string peerId, string hardwareId)
    {
        var token = answer.Accepted ? answer.Body?.P2PToken : null;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        P2PAuthState.Set(token, peerId, hardwareId);
        return true;
    }

    private readonly record struct Answer(bool Accepted, LicenseResponse? Body, string? Error);

    private sealed class LicenseResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("valid")] public bool Valid { get; set; }
        [JsonPropertyName("trial")] public bool Trial { get; set; }
        [JsonPropertyName("days_remaining")] public int DaysRemaining { get; set; }
        [JsonPropertyName("can_host")] public bool CanHost { get; set; }
        [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("p2p_token")] public string? P2PToken { get; set; }
        [JsonPropertyName("canonical_peer_id")] public string? CanonicalPeerId { get; set; }
        [JsonPropertyName("identity_reset_required")] public bool IdentityResetRequired { get; set; }
        [JsonPropertyName("rotate_installation")] public bool RotateInstallation { get; set; }
        [JsonPropertyName("identity_reset_token")] public string? IdentityResetToken { get; set; }
        [JsonPropertyName("license_preserved")] public bool LicensePreserved { get; set; }
    }
}
