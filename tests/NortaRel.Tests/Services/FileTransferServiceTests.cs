using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NortaRel.Core;
using NortaRel.Services;
using SIPSorcery.Net;

namespace NortaRel.Tests.Services;

/// <summary>
/// Files arrive through PeerService's own message dispatch; the profile's Downloads folder is
/// pointed into a temporary HOME, where the service saves on this platform. HOME is process-wide,
/// so these tests run alone, after the parallel ones.
/// </summary>
[Collection(ProcessWideState.Name)]
public sealed class FileTransferServiceTests : IDisposable
{
    private readonly TempFolder _home = new();
    /// <summary>
    /// The previous HOME is kept so Dispose can restore it for later tests.
    /// </summary>
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly PeerService _peer = new();
    private readonly FileTransferService _service;
    private readonly List<string> _status = new();
    private readonly SemaphoreSlim _statusArrived = new(0);

    public FileTransferServiceTests()
    {
        // HOME is set before the service exists, so every save lands in the temporary folder.
        Environment.SetEnvironmentVariable("HOME", _home.Path);
        _service = new FileTransferService(_peer);
        // Every status releases the semaphore once, so a test can wait for an exact number of
        // statuses.
        _service.OnStatus += s => { lock (_status) _status.Add(s); _statusArrived.Release(); };
    }

    public void Dispose()
    {
        _service.Dispose();
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        _home.Dispose();
    }

    private string Downloads => Path.Combine(_home.Path, "Downloads");

    /// <summary>
    /// Calls the private dispatch with a control channel, the path real JSON messages take.
    /// </summary>
    private void Deliver(string json) =>
        typeof(PeerService).GetMethod("DispatchJson", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(_peer, new object[] { new RTCDataChannel("control"), System.Text.Encoding.UTF8.GetBytes(json) });

    /// <summary>
    /// Invokes the DataReceived delegate directly with a built chunk frame, as a data channel
    /// would.
    /// </summary>
    private void DeliverChunk(uint id, uint index, byte[] payload) =>
        ((Action<byte[]>)typeof(PeerService).GetField("DataReceived", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_peer)!)(FileChunkFrame.Build(id, index, payload));

    private async Task<string> LastStatusAfterAsync(int count)
    {
        for (var i = 0; i < count; i++)
            Assert.True(await _statusArrived.WaitAsync(TimeSpan.FromSeconds(10)));
        // OnStatus may fire on another thread, so the list is read under the same lock it is
        // written under.
        lock (_status) return _status[^1];
    }

    private void Receive(uint id, string name, byte[] content, string sha256)
    {
        // size is the whole length. Two chunks, indexes 0 and 1, carry the two halves.
        Deliver($$"""{"t":"file_start","id":{{id}},"name":"{{name}}","size":{{content.Length}}}""");
        DeliverChunk(id, 0, content[..(content.Length / 2)]);
        DeliverChunk(id, 1, content[(content.Length / 2)..]);
        Deliver($$"""{"t":"file_end","id":{{id}},"sha256":"{{sha256}}"}""");
    }

    [Fact]
    public async Task AFileArrivesInChunksIsCheckedAndSavedUnderAFreeName()
    {
        Directory.CreateDirectory(Downloads);
        File.WriteAllText(Path.Combine(Downloads, "report.txt"), "older file");
        var content = Encoding.UTF8.GetBytes("first half|second half");

        // "../" must not leave Downloads. An existing report.txt is kept, and the new file takes
        // "report (1).txt".
        Receive(7, "../report.txt", content, Convert.ToHexString(SHA256.HashData(content)));

        Assert.EndsWith(": report (1).txt", await LastStatusAfterAsync(2));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(Downloads, "report (1).txt")));
        Assert.Equal("older file", File.ReadAllText(Path.Combine(Downloads, "report.txt")));
    }

    [Fact]
    public async Task AHashMismatchDiscardsTheFileAndAChunkForAnUnknownTransferIsIgnored()
    {
        var content = Encoding.UTF8.GetBytes("payload that gets corrupted");
        // A chunk for transfer 99, which never started, must be ignored without a status.
        DeliverChunk(99, 0, content);

        // This hash is not the content's hash, so the received file must be discarded.
        Receive(8, "data.bin", content, new string('0', 64));

        Assert.Contains("data.bin", await LastStatusAfterAsync(2));
        Assert.Empty(Directory.GetFiles(Downloads));
    }
}
