using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class InputAndFileTransferTests
{
    [Fact]
    public void InputCommandRoundTripsThroughTheBinaryFrame()
    {
        var frame = new byte[InputBinaryProtocol.FrameLength];
        // A text command always fills the whole fixed-length frame.
        Assert.True(InputBinaryProtocol.TryEncode("scroll,100,-200,120", frame, out int written));
        Assert.Equal(InputBinaryProtocol.FrameLength, written);
        Assert.True(InputBinaryProtocol.TryDecode(frame, out var command));
        Assert.Equal(new InputBinaryCommand(InputBinaryOpcode.Scroll, 100, -200, 120), command);
    }

    [Theory]
    [InlineData("wiggle,1,2")]
    [InlineData("move,1,2,3,4")]
    [InlineData("move,,5")]
    public void MalformedInputCommandsAreRefusedWithoutWriting(string text)
    {
        var frame = new byte[InputBinaryProtocol.FrameLength];
        Assert.False(InputBinaryProtocol.TryEncode(text, frame, out _));
        Assert.All(frame, b => Assert.Equal(0, b));
    }

    [Fact]
    public void DecodeRejectsWrongLengthMagicAndOpcode()
    {
        var frame = new byte[InputBinaryProtocol.FrameLength];
        Assert.True(InputBinaryProtocol.TryEncode("ctrl_alt_del", frame, out _));
        // A 16-byte slice is too short. Byte 4 holds the opcode and byte 0 belongs to the magic.
        Assert.False(InputBinaryProtocol.TryDecode(frame.AsSpan(0, 16), out _));
        var badOpcode = (byte[])frame.Clone();
        badOpcode[4] = 99;
        Assert.False(InputBinaryProtocol.TryDecode(badOpcode, out _));
        frame[0] = (byte)'X';
        Assert.False(InputBinaryProtocol.TryDecode(frame, out _));
    }

    [Fact]
    public void FileChunkFrameRoundTripsAndRejectsShortOrForeignFrames()
    {
        var frame = FileChunkFrame.Build(7, 42, new byte[] { 1, 2, 3 });
        // The payload comes back as an offset and length inside the frame.
        Assert.True(FileChunkFrame.TryParse(frame, out uint id, out uint index, out int offset, out int length));
        Assert.Equal((7u, 42u), (id, index));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.AsSpan(offset, length).ToArray());
        // Frames shorter than the header, or with a different first byte, are refused.
        Assert.False(FileChunkFrame.TryParse(frame.AsSpan(0, FileChunkFrame.HeaderSize - 1), out _, out _, out _, out _));
        frame[0] = 2;
        Assert.False(FileChunkFrame.TryParse(frame, out _, out _, out _, out _));
    }

    [Fact]
    public void DownloadNamesStayInTheFolderAndDoNotOverwrite()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dl");
        var taken = new HashSet<string> { Path.Combine(dir, "a.txt"), Path.Combine(dir, "a (1).txt") };
        // Path parts are dropped so the name stays in the folder. Taken names move on to " (2)",
        // and an empty name becomes "file".
        Assert.Equal(Path.Combine(dir, "a (2).txt"), DownloadNameResolver.Resolve(dir, "../../a.txt", taken.Contains));
        Assert.Equal(Path.Combine(dir, "file"), DownloadNameResolver.Resolve(dir, "", _ => false));
    }

    [Fact]
    public void UploadOnlyReachesTheFinalPathOnCommit()
    {
        using var temp = new TempFolder();
        var dir = temp.Path;
        var final = Path.Combine(dir, "doc.bin");
        // Writes stay off the final path until Commit. CloseForValidation reports the 3 bytes
        // written, and a second Commit throws.
        using (var upload = AtomicUploadTarget.Create(final))
        {
            upload.Write(new byte[] { 9, 8, 7 }, 0, 3);
            Assert.False(File.Exists(final));
            Assert.Equal(3, upload.CloseForValidation());
            upload.Commit();
            Assert.Throws<InvalidOperationException>(upload.Commit);
        }
        Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(final));

        // Disposing without a commit leaves only the earlier committed file in the folder.
        var aborted = AtomicUploadTarget.Create(Path.Combine(dir, "gone.bin"));
        aborted.Write(new byte[] { 1 }, 0, 1);
        aborted.Dispose();
        Assert.Equal(new[] { final }, Directory.GetFiles(dir));
    }

    [Fact]
    public void FileTreeCollectionSkipsLinksAndHonoursDepth()
    {
        // Disposed in reverse order: the folder holding the link goes first.
        using var outsideFolder = new TempFolder();
        using var rootFolder = new TempFolder();
        var root = rootFolder.Path;
        var outside = outsideFolder.Path;
        File.WriteAllText(Path.Combine(root, "top.txt"), "t");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "sub", "deep.txt"), "d");
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "s");
        // The link points outside the root and must not be followed. A maxDepth of 0 keeps only
        // the top-level file.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);

        var all = SafeFileTreeCollector.Collect(root, "pkg");
        Assert.Equal(new[] { Path.Combine("pkg", "sub", "deep.txt"), Path.Combine("pkg", "top.txt") },
            all.Select(i => i.RelativePath).OrderBy(p => p, StringComparer.Ordinal));
        Assert.Single(SafeFileTreeCollector.Collect(root, "pkg", maxDepth: 0));
    }

    [Fact]
    public void BatchProgressCountsVerifiedFilesAndSmoothsSpeed()
    {
        var tracker = new BatchTransferProgressTracker();
        tracker.Start(totalBytes: 4_000, totalFiles: 2, nowMs: 0);
        tracker.StartFile(1, "a", 0, 0);
        // 1,000 bytes in 1,000 ms give 1,000 B/s, which is 25 % of 4,000.
        var first = tracker.UpdateCurrent(1_000, 1_000);
        Assert.Equal(1_000, first.SpeedBytesPerSecond);
        Assert.Equal(25, first.Percent);
        // Completing counts the whole file, 2,000 bytes, and one finished file.
        var done = tracker.CompleteCurrent(2_000, 1_500);
        Assert.Equal((2_000L, 1), (done.TransferredBytes, done.CompletedFiles));
        tracker.StartFile(2, "b", alreadyTransferred: 500, nowMs: 1_500);
        // The speed is 72 % old and 28 % new. 500 bytes remain of 4,000 at 1,000 B/s, so the ETA
        // is 0.5 s.
        var second = tracker.UpdateCurrent(1_500, 2_500);
        Assert.Equal(1_000 * 0.72 + 1_000 * 0.28, second.SpeedBytesPerSecond, 3);
        Assert.Equal(TimeSpan.FromSeconds(0.5), second.Eta);
        // Abandoning drops the unfinished file's bytes, back to 2,000.
        var abandoned = tracker.AbandonCurrent(2_600);
        Assert.Equal(2_000, abandoned.TransferredBytes);
        // A zero total reports 100 %.
        Assert.Equal(100, new BatchTransferSnapshot(0, 0, 0, 0, null, 0, 0, 0, "").Percent);
    }
}
