using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// This PC's identity: the device id (HardwareId, 32 hex) the licence server knows, the peer id
/// (Id, "000-000-000") others type to connect, the random installation id, and the machine proofs
/// sent with identify and announce. Identity version 2 derives the ids from the installation id
/// (<see cref="InstallationIdentityPolicy"/>); version 1 derived them from the machine, and such an
/// identity still needs the migration MainWindow runs with the licence server. The state is kept in
/// a JSON file under ProgramData, shared by every account on the PC.
/// </summary>
internal sealed class IdentityService
{
    private const int CurrentIdentityVersion = 2;

    private static readonly string _logFile = LogHelper.GetPath("identity.log");
    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    private readonly string _path;
    private readonly object _gate = new();
    private State _state;

    public IdentityService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NortaRel",
            "identity.json"))
    {
    }

    internal IdentityService(string path)
    {
        _path = path;
        _state = Load(path) ?? NewUniqueState(InstallationIdentityPolicy.GenerateInstallationId());
        // The installation id is the root of every v2 id; an unreadable one starts a new identity.
        if (InstallationIdentityPolicy.NormalizeInstallationId(_state.InstallationId) is not { } installation)
            _state = NewUniqueState(InstallationIdentityPolicy.GenerateInstallationId());
        else
            _state.InstallationId = installation;
        Save();
    }

    /// <summary>Peer id shown to the user and announced to the directory.</summary>
    public string Id { get { lock (_gate) return _state.PeerId; } }

    /// <summary>Device id the licence server binds the licence to.</summary>
    public string HardwareId { get { lock (_gate) return _state.DeviceId; } }

    public string InstallationId { get { lock (_gate) return _state.InstallationId; } }

    public int IdentityVersion { get { lock (_gate) return _state.IdentityVersion; } }

    /// <summary>The device id this installation has under identity version 2.</summary>
    public string UniqueHardwareId => InstallationIdentityPolicy.DeriveDeviceId(InstallationId);

    /// <summary>The peer id this installation has under identity version 2.</summary>
    public string UniqueDisplayId => InstallationIdentityPolicy.DeriveDisplayId(UniqueHardwareId);

    /// <summary>True while the identity is still the machine-derived version 1.</summary>
    public bool NeedsUniqueIdentityMigration => IdentityVersion < CurrentIdentityVersion;

    /// <summary>
    /// Hashes of this machine's facts (machine GUID, machine name), so the server can tell the same
    /// machine without receiving the facts themselves.
    /// </summary>
    public IReadOnlyList<string> MachineProofs => BuildProofs("NortaRel_PROOF_V1_");

    /// <summary>The same facts bound to the installation id, so a copied installation differs.</summary>
    public IReadOnlyList<string> MachineProofsV2 => BuildProofs("NortaRel_PROOF_V2_" + InstallationId + "_");

    /// <summary>Takes the v2 ids, with the peer id the server assigned.</summary>
    public void PromoteToUniqueIdentity(string peerId)
    {
        lock (_gate)
        {
            _state.DeviceId = InstallationIdentityPolicy.DeriveDeviceId(_state.InstallationId);
            _state.PeerId = IsDisplayId(peerId) ? peerId.Trim() : InstallationIdentityPolicy.DeriveDisplayId(_state.DeviceId);
            _state.IdentityVersion = CurrentIdentityVersion;
            Save();
        }
        Log($"Promoted to unique identity: peer={Id}");
    }

    /// <summary>
    /// A new installation id and the ids derived from it, for an installation the server found
    /// copied from another PC. False when the identity cannot be written.
    /// </summary>
    public bool RotateInstallationIdentity()
    {
        lock (_gate)
        {
            var rotated = NewUniqueState(InstallationIdentityPolicy.GenerateInstallationId());
            if (!TryWrite(rotated)) return false;
            _state = rotated;
        }
        Log($"Installation identity rotated: peer={Id}");
        return true;
    }

    /// <summary>
    /// Re-derives a version 1 identity from this machine, for a v1 identity the server found to
    /// belong to another machine. False when the identity cannot be written.
    /// </summary>
    public bool ResetToCurrentMachine()
    {
        lock (_gate)
        {
            var deviceId = MachineDeviceId();
            var reset = new State
            {
                InstallationId = _state.InstallationId,
                DeviceId = deviceId,
                PeerId = InstallationIdentityPolicy.DeriveDisplayId(deviceId),
                IdentityVersion = 1,
            };
            if (!TryWrite(reset)) return false;
            _state = reset;
        }
        Log($"Identity reset to current machine: peer={Id}");
        return true;
    }

    /// <summary>Takes the peer id the server holds as canonical, when it is a well-formed peer id.</summary>
    public bool TryAdoptCanonicalPeerId(string canonicalPeerId)
    {
        if (!IsDisplayId(canonicalPeerId)) return false;
        lock (_gate)
        {
            _state.PeerId = canonicalPeerId.Trim();
            Save();
        }
        return true;
    }

    private static State NewUniqueState(string installationId)
    {
        var deviceId = InstallationIdentityPolicy.DeriveDeviceId(installationId);
        return new State
        {
            InstallationId = installationId,
            DeviceId = deviceId,
            PeerId = InstallationIdentityPolicy.DeriveDisplayId(deviceId),
            IdentityVersion = CurrentIdentityVersion,
        };
    }

    /// <summary>Version 1 device id: 32 hex characters of a hash of the machine GUID.</summary>
    private static string MachineDeviceId()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("NortaRel_HW_" + MachineGuid()));
        return Convert.ToHexString(hash)[..32];
    }

    private static IReadOnlyList<string> BuildProofs(string prefix)
    {
        var proofs = new List<string>();
        foreach (var fact in new[] { MachineGuid(), Environment.MachineName })
        {
            if (string.IsNullOrWhiteSpace(fact)) continue;
            proofs.Add(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prefix + fact.Trim().ToUpperInvariant()))));
        }
        return proofs;
    }

    /// <summary>Windows' machine GUID; falls back to the machine name where it cannot be read.</summary>
    private static string MachineGuid()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.RegistryKey
                    .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    return guid;
            }
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return Environment.MachineName;
    }

    private static bool IsDisplayId(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.Length != 11 || text[3] != '-' || text[7] != '-') return false;
        for (int i = 0; i < text.Length; i++)
            if (i != 3 && i != 7 && !char.IsAsciiDigit(text[i])) return false;
        return true;
    }

    private static State? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
            if (state == null
                || InstallationIdentityPolicy.NormalizeInstallationId(state.InstallationId) == null
                || string.IsNullOrWhiteSpace(state.DeviceId)
                || !IsDisplayId(state.PeerId))
                return null;
            return state;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    private void Save() => TryWrite(_state);

    private bool TryWrite(State state)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(state));
            return true;
        }
        catch (IOException ex) { Log("Identity save failed: " + ex.Message); return false; }
        catch (UnauthorizedAccessException ex) { Log("Identity save failed: " + ex.Message); return false; }
    }

    private sealed class State
    {
        [JsonPropertyName("installation_id")] public string InstallationId { get; set; } = "";
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("peer_id")] public string PeerId { get; set; } = "";
        [JsonPropertyName("identity_version")] public int IdentityVersion { get; set; }
    }
}
