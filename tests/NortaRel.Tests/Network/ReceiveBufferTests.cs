using System.Security.Cryptography;
using NortaRel.Network.Transport;

namespace NortaRel.Tests.Network;

public sealed class ReceiveBufferTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets a fresh folder and disposes it.
    /// </summary>
    private readonly TempFolder _dir = new();
    private readonly byte[] _data = "hello world"u8.ToArray();

    public void Dispose() => _dir.Dispose();

    private string Target => Path.Combine(_dir.Path, "file.bin");

    [Fact]
    public void ChunksInOrderWithMatchingHashCommitToTheFinalPath()
    {
        using var rx = new ReceiveBuffer(Target, _data.Length);
        rx.Write(0, _data, 0, 5);
        rx.Write(1, _data, 5, 6);

        // The expected hash is lower-case hex SHA-256 of the whole payload.
        Assert.True(rx.FinalizeTransfer(Convert.ToHexString(SHA256.HashData(_data)).ToLowerInvariant()));
        Assert.Equal(_data, File.ReadAllBytes(Target));
        // Only the final file remains; no temporary file is left next to it.
        Assert.Single(Directory.GetFiles(_dir.Path));
    }

    [Theory]
    [InlineData(11, "0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData(5, null)]
    public void FinalizeWithWrongHashOrMissingBytesLeavesNoFile(int written, string? sha)
    {
        using var rx = new ReceiveBuffer(Target, _data.Length);
        rx.Write(0, _data, 0, written);

        Assert.False(rx.FinalizeTransfer(sha));
        Assert.Empty(Directory.GetFiles(_dir.Path));
    }

    [Theory]
    [InlineData(1u, 4)]   // chunk out of order
    [InlineData(0u, 12)]  // more than the announced size
    public void BadChunkAbortsTheTransfer(uint index, int count)
    {
        using var rx = new ReceiveBuffer(Target, _data.Length);

        // The bad chunk throws and aborts the transfer. Even a valid chunk 0 afterwards is not
        // written, and nothing is committed.
        Assert.Throws<InvalidDataException>(() => rx.Write(index, new byte[16], 0, count));
        rx.Write(0, _data, 0, 4);
        Assert.Equal(0, rx.Written);
        Assert.False(rx.FinalizeTransfer());
        Assert.Empty(Directory.GetFiles(_dir.Path));
    }
}
