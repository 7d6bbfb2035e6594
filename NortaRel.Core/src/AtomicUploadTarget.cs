/*
 * Writes an upload to a hidden temporary file next to the destination and replaces the destination
 * only on Commit. Create resolves the full path, creates the directory and opens the temp file;
 * Write appends to it; CloseForValidation flushes, closes and returns the size for checking.
 * Commit and Abort compete through _finished, so only one of them ends the upload. Dispose aborts,
 * which deletes the temp file and does nothing after a successful Commit.
 */
namespace NortaRel.Core;

public sealed class AtomicUploadTarget : IDisposable
{
    private FileStream? _stream;
    /// <summary>
    /// 0 while the upload is open and 1 once it is committed or aborted; a failed Commit resets it
    /// to 0, so Commit can be retried or Abort can still clean up.
    /// </summary>
    private int _finished;

    private AtomicUploadTarget(string finalPath, string tempPath, FileStream stream)
    {
        FinalPath = finalPath;
        TempPath = tempPath;
        _stream = stream;
    }

    public string FinalPath { get; }
    public string TempPath { get; }

    public static AtomicUploadTarget Create(string finalPath)
    {
        if (string.IsNullOrWhiteSpace(finalPath)) throw new ArgumentException("Destino invalido.", nameof(finalPath));
        var destination = Path.GetFullPath(finalPath);
        var directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(directory)) throw new ArgumentException("Destino sem diretorio.", nameof(finalPath));
        Directory.CreateDirectory(directory);
        var tempPath = Path.Combine(
            directory,
            "." + Path.GetFileName(destination) + ".nortarel-upload-" + Guid.NewGuid().ToString("N") + ".tmp");
        var stream = FileTransferIo.CreateNewWrite(tempPath);
        return new AtomicUploadTarget(destination, tempPath, stream);
    }

    public void Write(byte[] data, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(data);
        (_stream ?? throw new ObjectDisposedException(nameof(AtomicUploadTarget))).Write(data, offset, count);
    }

    public long CloseForValidation()
    {
        // The exchange lets a second call skip the flush and just report the length again.
        var stream = Interlocked.Exchange(ref _stream, null);
        if (stream != null)
        {
            stream.Flush(flushToDisk: true);
            stream.Dispose();
        }
        return new FileInfo(TempPath).Length;
    }

    public void Commit()
    {
        if (Interlocked.CompareExchange(ref _finished, 1, 0) != 0)
            throw new InvalidOperationException("Upload ja finalizado.");
        try
        {
            CloseForValidation();
            // The overwrite replaces any existing destination file.
            File.Move(TempPath, FinalPath, overwrite: true);
        }
        catch
        {
            Interlocked.Exchange(ref _finished, 0);
            throw;
        }
    }

    public void Abort()
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0) return;
        var stream = Interlocked.Exchange(ref _stream, null);
        try { stream?.Dispose(); }
        finally
        {
            // Delete failures are ignored, so the temp file can be left behind.
            try { File.Delete(TempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public void Dispose() => Abort();
}
