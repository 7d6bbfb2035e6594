using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Network.Transport;

namespace NortaRel.Services;

/// <summary>
/// The host's answers to the viewer's file requests (drag-drop upload, see ViewerDropHandler):
/// <list type="bullet">
/// <item><c>fs_get_active_folder</c> → <c>fs_active_folder {path}</c>: the folder of the foreground
/// Explorer window, or "" when there is none.</item>
/// <item><c>fs_get_home</c> → <c>fs_home {path}</c>: the desktop.</item>
/// <item><c>fs_create_dir {path}</c>: creates the folder; no reply.</item>
/// <item><c>fs_write_start {path, size, upload_id}</c> → <c>fs_write_ready {path, upload_id}</c>,
/// the id echoed only when one was sent. The chunks then come as binary frames of type 0x11:
/// <c>[0x11][upload id][chunk index][data]</c> (RemoteUploadFrame) after an echoed id, else the
/// legacy <c>[0x11][data]</c>.</item>
/// <item><c>fs_write_done {path, upload_id, chunks, sha256}</c> (sha256 in hex, optional), sent on
/// the channel the chunks went on → <c>fs_write_result {path, upload_id, complete, bytes,
/// expected}</c>. An incomplete or mismatched upload is discarded.</item>
/// </list>
/// Files are written through <see cref="ReceiveBuffer"/> (a hidden temp file committed by
/// <see cref="AtomicUploadTarget"/>). Only paths inside a folder this service has handed out as
/// active folder or home are written; any other path is refused and gets no reply.
/// </summary>
internal sealed class RemoteFileService : IDisposable
{
    /// <summary>Type byte of an upload chunk frame.</summary>
    public const byte UploadChunkType = 0x11;
    /// <summary>The same per-file limit the file transfer service applies to received files.</summary>
    private const long MAX_FILE_BYTES = 256L * 1024 * 1024 * 1024;

    private static readonly string _logFile = LogHelper.GetPath("remotefile.log");
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private readonly PeerService _peer;
    private readonly string? _homeFolder;
    private readonly List<IDisposable> _regs = new();
    private readonly object _lock = new();
    private readonly List<string> _grantedRoots = new();
    /// <summary>Uploads by id; an upload started without an id (legacy framing) is under Guid.Empty.</summary>
    private readonly Dictionary<Guid, ReceiveBuffer> _uploads = new();
    private int _disposed;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <param name="peer">The session's peer.</param>
    /// <param name="homeFolder">The folder <c>fs_get_home</c> answers; the desktop when null.</param>
    public RemoteFileService(PeerService peer, string? homeFolder = null)
    {
        _peer = peer;
        _homeFolder = homeFolder;
        _regs.Add(_peer.RegisterMessageHandler("fs_get_active_folder", HandleGetActiveFolder));
        _regs.Add(_peer.RegisterMessageHandler("fs_get_home", HandleGetHome));
        _regs.Add(_peer.RegisterMessageHandler("fs_create_dir", HandleCreateDir));
        _regs.Add(_peer.RegisterMessageHandler("fs_write_start", HandleWriteStart));
        _regs.Add(_peer.RegisterMessageHandler("fs_write_done", HandleWriteDone));
        _peer.DataReceived += OnData;
    }

    internal void HandleGetActiveFolder(JsonElement root)
    {
        if (_disposed != 0) return;
        // The shell is asked off the receive thread; a slow Explorer does not hold other messages.
        _ = Task.Run(() =>
        {
            string path = "";
            try { path = OperatingSystem.IsWindows() ? ActiveExplorerFolder() : ""; }
            catch (Exception ex) when (ex is COMException or InvalidCastException or
                                            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                Log("Active folder ERR: " + ex.Message);
            }
            if (path.Length > 0) Grant(path);
            _ = _peer.SendJsonAsync(new { type = "fs_active_folder", path });
        });
    }

    internal void HandleGetHome(JsonElement root)
    {
        if (_disposed != 0) return;
        string path = _homeFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (string.IsNullOrEmpty(path)) path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Grant(path);
        _ = _peer.SendJsonAsync(new { type = "fs_home", path });
    }

    internal void HandleCreateDir(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            if (!TryGetGrantedPath(root, out var path)) return;
            Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log("fs_create_dir ERR: " + ex.Message);
        }
    }

    internal void HandleWriteStart(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            if (!TryGetGrantedPath(root, out var path)) return;
            if (!root.TryGetProperty("size", out var sizeEl) || !sizeEl.TryGetInt64(out long size) ||
                size < 0 || size > MAX_FILE_BYTES)
            {
                Log($"fs_write_start REFUSED: invalid size for {path}");
                return;
            }
            Guid uploadId = ReadUploadId(root);

            var buffer = new ReceiveBuffer(path, size);
            ReceiveBuffer? replaced;
            lock (_lock)
            {
                _uploads.Remove(uploadId, out replaced);
                _uploads[uploadId] = buffer;
            }
            replaced?.Close();
            Log($"fs_write_start: {path} ({size} bytes) id={(uploadId == Guid.Empty ? "legacy" : uploadId.ToString("D"))}");
            _ = uploadId == Guid.Empty
                ? _peer.SendJsonAsync(new { type = "fs_write_ready", path })
                : _peer.SendJsonAsync(new { type = "fs_write_ready", path, upload_id = uploadId.ToString("D") });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Log("fs_write_start ERR: " + ex.Message);
        }
    }

    internal void HandleWriteDone(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            Guid uploadId = ReadUploadId(root);
            ReceiveBuffer? buffer;
            lock (_lock) _uploads.Remove(uploadId, out buffer);
            // An unknown id (refused, failed or already finished) gets no verdict; the viewer's
            // wait times out.
            if (buffer == null) return;
            string? sha256 = root.TryGetProperty("sha256", out var shaEl) && shaEl.ValueKind == JsonValueKind.String
                ? shaEl.GetString()
                : null;
            long written = buffer.Written;
            bool complete = buffer.FinalizeTransfer(sha256);
            buffer.Dispose();
            Log($"fs_write_done: {buffer.Path} complete={complete} bytes={written}/{buffer.Expected}");
            _ = uploadId == Guid.Empty
                ? _peer.SendJsonAsync(new { type = "fs_write_result", path = buffer.Path, complete, bytes = written, expected = buffer.Expected })
                : _peer.SendJsonAsync(new { type = "fs_write_result", path = buffer.Path, upload_id = uploadId.ToString("D"), complete, bytes = written, expected = buffer.Expected });
        }
        catch (InvalidOperationException ex)
        {
            Log("fs_write_done ERR: " + ex.Message);
        }
    }

    /// <summary>An id that is missing or not a GUID means a viewer without the upload-id framing.</summary>
    private static Guid ReadUploadId(JsonElement root) =>
        root.TryGetProperty("upload_id", out var idEl) && idEl.ValueKind == JsonValueKind.String &&
        Guid.TryParse(idEl.GetString(), out var parsed)
            ? parsed
            : Guid.Empty;

    internal void OnData(byte[] data)
    {
        if (_disposed != 0 || data.Length == 0 || data[0] != UploadChunkType) return;
        ReceiveBuffer? buffer;
        uint chunkIndex = 0;
        int offset;
        Guid uploadId = Guid.Empty;
        lock (_lock)
        {
            // A frame whose id names a live upload is the framed form; anything else belongs to
            // the legacy upload, if one is open.
            if (RemoteUploadFrame.TryReadHeader(data, out var framedId, out var framedIndex) &&
                _uploads.TryGetValue(framedId, out buffer))
            {
                uploadId = framedId;
                chunkIndex = framedIndex;
                offset = RemoteUploadFrame.HeaderSize;
            }
            else if (_uploads.TryGetValue(Guid.Empty, out buffer))
            {
                offset = 1;
            }
            else return;
        }
        try
        {
            if (uploadId == Guid.Empty) buffer.Write(data, offset, data.Length - offset);
            else buffer.Write(chunkIndex, data, offset, data.Length - offset);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ObjectDisposedException)
        {
            // The buffer has discarded its temp file; fs_write_done will report it incomplete.
            Log($"Upload chunk ERR ({buffer.Path}): {ex.Message}");
        }
    }

    private void Grant(string folder)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        lock (_lock)
        {
            if (!_grantedRoots.Exists(r => string.Equals(r, full, PathComparison)))
                _grantedRoots.Add(full);
        }
    }

    /// <summary>
    /// Reads "path" and resolves it; false (and logged) unless it lies inside a granted folder.
    /// </summary>
    private bool TryGetGrantedPath(JsonElement root, out string path)
    {
        path = "";
        if (!root.TryGetProperty("path", out var pathEl) || pathEl.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(pathEl.GetString()))
            return false;
        string requested = pathEl.GetString()!;
        string full;
        try { full = Path.GetFullPath(requested); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Log("Path REFUSED (invalid): " + requested);
            return false;
        }
        lock (_lock)
        {
            foreach (var granted in _grantedRoots)
            {
                // The separator after the folder keeps "C:\Data2" from passing as inside "C:\Data";
                // a granted drive root such as "C:\" keeps its own separator.
                if (full.Length > granted.Length &&
                    full.StartsWith(granted, PathComparison) &&
                    (Path.EndsInDirectorySeparator(granted) ||
                     full[granted.Length] == Path.DirectorySeparatorChar || full[granted.Length] == Path.AltDirectorySeparatorChar))
                {
                    path = full;
                    return true;
                }
            }
        }
        Log("Path REFUSED (outside the shared folders): " + requested);
        return false;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ActiveExplorerFolder()
    {
        IntPtr foreground = GetForegroundWindow();
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType == null || foreground == IntPtr.Zero) return "";
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            foreach (dynamic window in shell.Windows())
            {
                if (new IntPtr((long)window.HWND) != foreground) continue;
                string? path = window.Document?.Folder?.Self?.Path;
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        return "";
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _peer.DataReceived -= OnData;
        foreach (var reg in _regs) SafeRun.Safe(reg.Dispose);
        _regs.Clear();
        List<ReceiveBuffer> open;
        lock (_lock)
        {
            open = new List<ReceiveBuffer>(_uploads.Values);
            _uploads.Clear();
        }
        // Unfinished uploads are discarded with their temp files.
        foreach (var buffer in open) buffer.Close();
    }
}
