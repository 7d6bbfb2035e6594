using System.Security.Cryptography;
using System.Text.Json;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Tests.Services;

public sealed class RemoteFileServiceTests : IDisposable
{
    private readonly TempFolder _root = new();
    private readonly string _home;
    private readonly PeerService _peer = new();
    private readonly RemoteFileService _service;

    public RemoteFileServiceTests()
    {
        _home = Path.Combine(_root.Path, "home");
        Directory.CreateDirectory(_home);
        // Uploads are only allowed under _home.
        _service = new RemoteFileService(_peer, _home);
        // The viewer asks for the folder before it writes; that grants it.
        _service.HandleGetHome(Json("{\"type\":\"fs_get_home\"}"));
    }

    public void Dispose()
    {
        _service.Dispose();
        _peer.Dispose();
        _root.Dispose();
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Content goes in 4-byte chunks numbered from 0. The 17 bytes of "hello remote file" make five
    /// chunks, and fs_write_done carries that count and the hash.
    /// </summary>
    private void Upload(string path, byte[] content, Guid id, string sha256, RemoteFileService? service = null)
    {
        service ??= _service;
        service.HandleWriteStart(Json(JsonSerializer.Serialize(new { type = "fs_write_start", path, size = content.Length, upload_id = id.ToString("D") })));
        uint chunk = 0;
        for (int offset = 0; offset < content.Length; offset += 4)
            service.OnData(RemoteUploadFrame.BuildChunk(RemoteFileService.UploadChunkType, id, chunk++,
                content.AsSpan(offset, Math.Min(4, content.Length - offset))));
        service.HandleWriteDone(Json(JsonSerializer.Serialize(new { type = "fs_write_done", path, upload_id = id.ToString("D"), chunks = chunk, sha256 })));
    }

    [Fact]
    public void UploadIntoTheSharedFolderIsCommittedWhole()
    {
        var content = "hello remote file"u8.ToArray();
        var target = Path.Combine(_home, "Photos", "a.txt");
        _service.HandleCreateDir(Json(JsonSerializer.Serialize(new { type = "fs_create_dir", path = Path.GetDirectoryName(target) })));

        // Convert.ToHexString gives upper-case hex.
        Upload(target, content, Guid.NewGuid(), Convert.ToHexString(SHA256.HashData(content)));

        Assert.Equal(content, File.ReadAllBytes(target));
        // The hidden temp file was moved, not copied.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public void UploadWithAnotherHashIsDiscarded()
    {
        var content = "tampered bytes"u8.ToArray();
        var target = Path.Combine(_home, "b.txt");

        Upload(target, content, Guid.NewGuid(), Convert.ToHexString(SHA256.HashData("other"u8.ToArray())));

        // After the hash mismatch, neither the target nor any temp file is left in the folder.
        Assert.Empty(Directory.GetFiles(_home));
    }

    [Fact]
    public void PathsOutsideTheSharedFolderAreRefused()
    {
        var content = "escape"u8.ToArray();
        var sha = Convert.ToHexString(SHA256.HashData(content));
        // Climbing out of the folder, and a sibling whose name only starts like it.
        var escaping = new[] { Path.Combine(_home, "..", "escape.txt"), _home + "2" + Path.DirectorySeparatorChar + "escape.txt" };

        foreach (var path in escaping)
        {
            // The directory is asked for too, so refusing only the write is not enough; _home +
            // "2" must not appear.
            _service.HandleCreateDir(Json(JsonSerializer.Serialize(new { type = "fs_create_dir", path = Path.GetDirectoryName(path) })));
            Upload(path, content, Guid.NewGuid(), sha);
        }

        Assert.False(File.Exists(Path.Combine(_root.Path, "escape.txt")));
        Assert.False(Directory.Exists(_home + "2"));
        // Nothing may land in the parent folder, whatever its name.
        Assert.Empty(Directory.GetFiles(_root.Path));
    }

    [Fact]
    public void UploadUnderAGrantedDriveRootIsCommitted()
    {
        var content = "into the root"u8.ToArray();
        var target = Path.Combine(_root.Path, "c.txt");
        using var peer = new PeerService();
        // The granted folder is the drive root itself, so any path on the drive is inside it.
        using var service = new RemoteFileService(peer, Path.GetPathRoot(_root.Path));
        // The grant comes from fs_get_home, as in the constructor.
        service.HandleGetHome(Json("{\"type\":\"fs_get_home\"}"));

        Upload(target, content, Guid.NewGuid(), Convert.ToHexString(SHA256.HashData(content)), service);

        Assert.Equal(content, File.ReadAllBytes(target));
    }
}
