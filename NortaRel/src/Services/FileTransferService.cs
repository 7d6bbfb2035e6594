/*
 * Sends local files to the connected peer and writes files the peer sends into the downloads
 * folder. A send runs as a background task: it announces the file with a file_start JSON message,
 * streams it as numbered binary chunk frames while hashing it with SHA-256, sends the hex digest
 * in file_end, then waits for a file_received verdict. Incoming file_start messages, chunks and
 * file_end messages all go onto one bounded queue and run in arrival order on a single background
 * thread. Each receive lives in _incoming by transfer id until file_end, a write error, idle
 * expiry or Dispose removes and closes it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Network.Transport;

namespace NortaRel.Services;

// Envio/recebimento de arquivos via canal de dados.
// Frame: prefixo 3 + transferId u32 + chunkIndex u32.
internal sealed class FileTransferService : IDisposable
{
    public const byte FileChunkPrefix = FileChunkFrame.Prefix;
    private const int CHUNK_SIZE = FileTransferTuning.ChunkPayloadBytes;
    private const long MAX_FILE_BYTES = 256L * 1024 * 1024 * 1024; // 256 GB
    /// <summary>
    /// Free space kept beyond the announced size on receive: a 1 GiB file needs at least 1 GiB plus
    /// 128 MiB available on the target drive.
    /// </summary>
    private const long MIN_FREE_RESERVE_BYTES = 128L * 1024 * 1024;
    /// <summary>
    /// A file_start that reuses an id already open does not count against this limit.
    /// </summary>
    private const int MAX_INCOMING = 4;
    /// <summary>
    /// The cleanup timer runs once a minute, so an idle receive expires after between 5 and about 6
    /// minutes of silence.
    /// </summary>
    private static readonly TimeSpan IncomingIdleTimeout = TimeSpan.FromMinutes(5);

    private readonly PeerService _peer;
    /// <summary>
    /// Open receives keyed by the sender's transfer id; paths remove an entry with TryRemove and
    /// the one whose removal succeeds closes the buffer.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ReceiveBuffer> _incoming = new();
    /// <summary>
    /// Sends waiting for the receiver's file_received verdict, keyed by send id; completed by
    /// HandleFileReceived, by SendFile's finally block or by Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<bool>> _sendAcks = new();
    /// <summary>
    /// Holds at most 256 pending actions; TryQueueIo adds without waiting, so when it is full the
    /// incoming message or chunk is dropped and a busy status is reported.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<System.Action> _ioQueue =
        new(new System.Collections.Concurrent.ConcurrentQueue<System.Action>(), 256);
    /// <summary>
    /// The only consumer of _ioQueue, so receive-side disk work runs one action at a time in queue
    /// order.
    /// </summary>
    private readonly Thread _ioWorker;
    private readonly IDisposable _startReg, _endReg, _ackReg;
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// At most two sends stream at once; further SendFile calls wait for a slot.
    /// </summary>
    private readonly SemaphoreSlim _sendSlots = new(2, 2);
    /// <summary>
    /// Incremented before use, so the first send id is 1 and 0 means no id has been assigned yet.
    /// </summary>
    private uint _nextSendId;
    /// <summary>
    /// 0 while live, 1 after Dispose; every entry point checks it to refuse new work.
    /// </summary>
    private int _disposed;

    public event Action<string>? OnStatus;

    public FileTransferService(PeerService peer)
    {
        _peer = peer;
        _startReg = _peer.RegisterMessageHandler("file_start", HandleFileStart);
        _endReg = _peer.RegisterMessageHandler("file_end", HandleFileEnd);
        _ackReg = _peer.RegisterMessageHandler("file_received", HandleFileReceived);
        _peer.DataReceived += OnData;
        _ioWorker = new Thread(IoWorkerLoop)
        {
            IsBackground = true,
            Name = "LegacyFileIoWorker"
        };
        _ioWorker.Start();
        _cleanupTimer = new Timer(_ => CleanupAbandonedIncoming(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Returns at once; every outcome, errors included, is reported only through OnStatus, and a
    /// path that does not exist ends silently.
    /// </summary>
    public void SendFile(string localPath) =>
        _ = Task.Run(async () =>
        {
            uint id = 0;
            var slot = false;
            try
            {
                await _sendSlots.WaitAsync().ConfigureAwait(false);
                // Records that the semaphore was acquired, so the finally block releases it only
                // in that case.
                slot = true;
                _peer.NotifyFileTransferBusy(true);
                if (_disposed != 0 || !_peer.IsTransportConnected)
                    throw new IOException("sessao encerrada antes do envio");
                var fi = new FileInfo(localPath);
                if (!fi.Exists) return;
                if (fi.Length < 0 || fi.Length > MAX_FILE_BYTES)
                    throw new IOException("arquivo excede o limite de transferencia");

                // The ack source is registered before file_start goes out, so even a very fast
                // file_received reply finds an entry to complete.
                id = Interlocked.Increment(ref _nextSendId);
                // Continuations run asynchronously so the rest of this send does not run inline on
                // the thread calling TrySetResult, such as the message handler or Dispose.
                var ack = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _sendAcks[id] = ack;
                // Size is shown in whole KB rounded down: a 1,500-byte file shows 1.
                OnStatus?.Invoke(string.Format(Strings.FileSendingNameSize, fi.Name, fi.Length / 1024));

                // Envia cabeçalho do arquivo
                var useDedicatedFileChannel = _peer.FileTransferUsesDedicatedChannel;
                if (!await _peer.SendFileJsonAsync(new
                {
                    t = "file_start",
                    id,
                    name = fi.Name,
                    size = fi.Length
                }, useDedicatedFileChannel).ConfigureAwait(false))
                    throw new IOException("falha ao iniciar transferencia no canal de arquivo");

                // Streaming chunk por chunk
                using var fs = FileTransferIo.OpenRead(localPath);
                var buf = new byte[CHUNK_SIZE];
                uint chunkIdx = 0;
                int read;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Each pass sends at most CHUNK_SIZE bytes, the last chunk may be shorter, and
                // chunk indexes count up from 0.
                while ((read = await fs.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    if (_disposed != 0 || !_peer.IsTransportConnected)
                        throw new IOException("transferencia interrompida");
                    // The QoS decision is fetched again for every chunk, and each chunk first
                    // waits on WaitForBufferDrainAsync with its current high watermark; a false
                    // result aborts the send.
                    var decision = _peer.GetFileTransferQoSDecision();
                    if (!await _peer.WaitForBufferDrainAsync(
                            decision.BufferedAmountHighWatermarkBytes,
                            useDedicatedFileChannel).ConfigureAwait(false))
                        throw new IOException("canal de arquivo congestionado ou encerrado");
                    // The hash covers exactly the bytes placed in each frame, in order, so it
                    // describes the data the receiver is given.
                    hash.AppendData(buf, 0, read);
                    var frame = FileChunkFrame.Build(id, chunkIdx, buf.AsSpan(0, read));
                    if (!await _peer.SendFileFrameAsync(frame, useDedicatedFileChannel).ConfigureAwait(false))
                        throw new IOException("falha ao enviar chunk de arquivo");
                    chunkIdx++;
                }
                // Convert.ToHexString yields uppercase hex, 64 characters for a SHA-256 digest.
                var digest = Convert.ToHexString(hash.GetHashAndReset());

                // Envia fim do arquivo
                if (!await _peer.SendFileJsonAsync(new
                {
                    t = "file_end",
                    id,
                    sha256 = digest
                }, useDedicatedFileChannel).ConfigureAwait(false))
                    throw new IOException("falha ao finalizar transferencia no canal de arquivo");

                bool confirmed;
                try
                {
                    // Waits at most 15 seconds; a timeout and a verdict whose complete is not true
                    // both end as the integrity error.
                    confirmed = await ack.Task
                        .WaitAsync(TimeSpan.FromSeconds(15))
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    confirmed = false;
                }
                if (confirmed)
                    OnStatus?.Invoke(string.Format(Strings.FileSent, fi.Name));
                else
                    OnStatus?.Invoke(string.Format(Strings.FileSendError, "destino nao confirmou a integridade"));
            }
            catch (Exception e)
            {
                // Any exception, including the IOExceptions thrown by the checks above, ends the
                // send with its message in the status.
                OnStatus?.Invoke(string.Format(Strings.FileSendError, e.Message));
            }
            finally
            {
                // Drops a still-pending ack so _sendAcks keeps no entry for a finished send;
                // TrySetResult does nothing if it was already completed.
                if (id != 0 && _sendAcks.TryRemove(id, out var ack))
                    ack.TrySetResult(false);
                if (slot)
                {
                    // Errors from the busy notification are swallowed so the semaphore is still
                    // released.
                    try { _peer.NotifyFileTransferBusy(false); } catch { }
                    _sendSlots.Release();
                }
            }
        });

    /// <summary>
    /// Clone gives an element independent of the original JsonDocument, which is needed because the
    /// real processing happens later on the disk worker thread.
    /// </summary>
    private void HandleFileStart(JsonElement root)
    {
        JsonElement copy;
        try { copy = root.Clone(); }
        catch (InvalidOperationException) { return; }
        if (!TryQueueIo(() => ProcessFileStart(copy)))
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, "fila de disco ocupada"));
    }

    /// <summary>
    /// Accepts ids 1 through uint.MaxValue only: 0, negatives and 4294967296 return false.
    /// TryGetInt64 throws InvalidOperationException when id is not a JSON number, which callers
    /// catch.
    /// </summary>
    private static bool TryGetTransferId(JsonElement root, out uint id)
    {
        id = 0;
        if (!root.TryGetProperty("id", out var el) || !el.TryGetInt64(out var raw) ||
            raw <= 0 || raw > uint.MaxValue)
        {
            return false;
        }
        id = (uint)raw;
        return true;
    }

    /// <summary>
    /// Runs on the disk worker and checks id, size, the concurrency limit and free space before
    /// creating a ReceiveBuffer; for the caught exception types it reports the error and, once the
    /// id has been read, sends a negative file_received to the sender.
    /// </summary>
    private void ProcessFileStart(JsonElement root)
    {
        uint id = 0;
        try
        {
            if (!TryGetTransferId(root, out id))
                throw new InvalidDataException("id de transferencia invalido");
            // A JSON null name becomes "file"; a missing name or size property throws
            // KeyNotFoundException.
            var name = root.GetProperty("name").GetString() ?? "file";
            var size = root.GetProperty("size").GetInt64();
            if (size < 0 || size > MAX_FILE_BYTES)
                throw new InvalidDataException("tamanho de arquivo invalido");
            if (_incoming.Count >= MAX_INCOMING && !_incoming.ContainsKey(id))
                throw new IOException("limite de transferencias simultaneas atingido");
            var path = SafeDownloadPath(name);
            var pathRoot = Path.GetPathRoot(path);
            // The free-space check is skipped when the path has no root or the drive reports that
            // it is not ready.
            if (!string.IsNullOrEmpty(pathRoot))
            {
                var drive = new DriveInfo(pathRoot);
                if (drive.IsReady && drive.AvailableFreeSpace < size + MIN_FREE_RESERVE_BYTES)
                    throw new IOException("espaco em disco insuficiente");
            }
            // A repeated file_start for an id that is already open closes the old buffer and
            // starts over.
            if (_incoming.TryRemove(id, out var oldBuffer))
                oldBuffer.Close();
            _incoming[id] = new ReceiveBuffer(path, size);
            OnStatus?.Invoke(string.Format(Strings.FtDownloadingFile, $"{name} ({size / 1024} KB)"));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or IOException or InvalidOperationException or
                                        FormatException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
            if (id != 0)
                _peer.TrySendFileJson(new
                {
                    t = "file_received",
                    id,
                    complete = false,
                    error = ex.Message
                }, _peer.FileTransferUsesDedicatedChannel);
        }
    }

    private void HandleFileEnd(JsonElement root)
    {
        JsonElement copy;
        try { copy = root.Clone(); }
        catch (InvalidOperationException) { return; }
        // Using the same queue as the chunks keeps file_end behind every chunk queued before it.
        if (!TryQueueIo(() => ProcessFileEnd(copy)))
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, "fila de disco ocupada"));
    }

    /// <summary>
    /// An unknown or already expired id does nothing and sends no reply, so the sender's 15-second
    /// wait ends as a failure.
    /// </summary>
    private void ProcessFileEnd(JsonElement root)
    {
        try
        {
            if (!TryGetTransferId(root, out var id))
                throw new InvalidDataException("id de transferencia invalido");
            // Removing the buffer first means chunks for this id processed afterward find no
            // buffer and are dropped.
            if (_incoming.TryRemove(id, out var buffer))
            {
                var name = Path.GetFileName(buffer.Path);
                // Captured before FinalizeTransfer so the status and the reply report the bytes
                // held when file_end arrived.
                var receivedSoFar = buffer.Written;
                string? expectedSha = null;
                // A missing or non-string sha256 passes null to FinalizeTransfer.
                if (root.TryGetProperty("sha256", out var sha) &&
                    sha.ValueKind == JsonValueKind.String)
                    expectedSha = sha.GetString();
                var complete = buffer.FinalizeTransfer(expectedSha);
                if (complete)
                    OnStatus?.Invoke(string.Format(Strings.FileReceived, name));
                else
                    OnStatus?.Invoke(string.Format(Strings.FtDownloadIncomplete, name,
                        $"{receivedSoFar / 1024} KB / {buffer.Expected / 1024} KB"));
                // Of this reply, the sending side's HandleFileReceived reads only id and complete.
                _peer.TrySendFileJson(new
                {
                    t = "file_received",
                    id,
                    complete,
                    bytes = receivedSoFar,
                    expected = buffer.Expected
                }, _peer.FileTransferUsesDedicatedChannel);
                buffer.Dispose();
            }
        }
        catch (KeyNotFoundException ex)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
        catch (InvalidDataException ex)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
        catch (IOException ex)
        {
            OnStatus?.Invoke(string.Format(Strings.FtIoErrorDownload, ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
        catch (FormatException ex)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
    }

    /// <summary>
    /// Runs directly on the handler thread rather than the disk queue, since it only completes an
    /// in-memory ack. complete counts only when it is the JSON literal true, and an unknown id is
    /// ignored.
    /// </summary>
    private void HandleFileReceived(JsonElement root)
    {
        try
        {
            if (!TryGetTransferId(root, out var id))
                throw new InvalidDataException("id de transferencia invalido");
            var complete = root.TryGetProperty("complete", out var completeEl) &&
                           completeEl.ValueKind == JsonValueKind.True;
            if (_sendAcks.TryRemove(id, out var ack))
                ack.TrySetResult(complete);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or
                                        InvalidDataException or FormatException)
        {
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
    }

    private void OnData(byte[] data)
    {
        if (_disposed != 0) return;
        // The byte array is captured by the queued closure and parsed later on the worker.
        if (!TryQueueIo(() => ProcessData(data)))
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, "fila de disco ocupada"));
    }

    private void ProcessData(byte[] data)
    {
        // Data that does not parse as a chunk frame is ignored.
        if (!FileChunkFrame.TryParse(data, out var id, out var idx, out var offset, out var length))
            return;

        // Chunks for an id with no open buffer, such as after file_end or expiry, are dropped.
        if (!_incoming.TryGetValue(id, out var buffer)) return;

        try
        {
            buffer.Write(idx, data, offset, length);
        }
        catch (ObjectDisposedException)
        {
            // O timeout/handshake fechou o buffer enquanto chunks ainda chegavam.
        }
        catch (IOException ex)
        {
            // A write failure ends the receive: the buffer is removed and closed and the sender is
            // told the transfer failed.
            if (_incoming.TryRemove(id, out var failed))
                failed.Close();
            _peer.TrySendFileJson(new
            {
                t = "file_received",
                id,
                complete = false,
                error = ex.Message
            }, _peer.FileTransferUsesDedicatedChannel);
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
        }
    }

    /// <summary>
    /// Runs on the timer thread alongside the disk worker. Enumerating a ConcurrentDictionary while
    /// entries are removed is allowed, and TryRemove ensures only the caller that wins the removal
    /// closes and reports a buffer.
    /// </summary>
    private void CleanupAbandonedIncoming()
    {
        if (_disposed != 0) return;
        var cutoff = DateTime.UtcNow - IncomingIdleTimeout;
        foreach (var pair in _incoming)
        {
            // With the 5-minute timeout, a buffer idle for 5 minutes 30 seconds is expired and one
            // idle for 4 minutes is kept.
            if (pair.Value.LastActivityUtc >= cutoff) continue;
            if (!_incoming.TryRemove(pair.Key, out var buffer)) continue;
            buffer.Close();
            _peer.TrySendFileJson(new
            {
                t = "file_received",
                id = pair.Key,
                complete = false,
                error = "timeout"
            }, _peer.FileTransferUsesDedicatedChannel);
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, "transferencia expirada por inatividade"));
        }
    }

    private bool TryQueueIo(System.Action action)
    {
        if (_disposed != 0) return false;
        // TryAdd with no timeout returns false at once when 256 actions are pending; the
        // exceptions it throws after CompleteAdding or disposal are also mapped to false.
        try { return _ioQueue.TryAdd(action); }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private void IoWorkerLoop()
    {
        try
        {
            // Blocks until an action arrives and ends once CompleteAdding is called and the queue
            // drains; after _disposed is set, any remaining actions are abandoned.
            foreach (var action in _ioQueue.GetConsumingEnumerable())
            {
                if (_disposed != 0) break;
                // An action's exception is reported and the loop goes on to the next one.
                try { action(); }
                catch (Exception ex)
                {
                    OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, ex.Message));
                }
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Uses the helper's downloads folder, or Downloads under the user profile when it returns null
    /// or empty, creates it if needed, and lets DownloadNameResolver choose the file name, testing
    /// candidates with File.Exists.
    /// </summary>
    private static string SafeDownloadPath(string name)
    {
        var dir = UserProfileHelper.GetDownloads();
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        Directory.CreateDirectory(dir);
        // Resolve o nome final (deduplicado) via DownloadNameResolver.
        return DownloadNameResolver.Resolve(dir, name, File.Exists);
    }

    public void Dispose()
    {
        // Only the first call passes this exchange, so repeated Dispose calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cleanupTimer.Dispose();
        _startReg.Dispose(); _endReg.Dispose(); _ackReg.Dispose();
        // Waiting senders receive false and report the integrity error.
        foreach (var ack in _sendAcks.Values) ack.TrySetResult(false);
        _sendAcks.Clear();
        _peer.DataReceived -= OnData;
        try { _ioQueue.CompleteAdding(); }
        catch (ObjectDisposedException) { }
        var stopped = false;
        try { stopped = _ioWorker.Join(2000); }
        catch (ThreadStateException) { }
        // The queue is disposed only when the worker has exited within the 2-second join.
        if (stopped)
            _ioQueue.Dispose();
        else
            OnStatus?.Invoke(string.Format(Strings.FtErrorGeneric, "worker de disco demorou para encerrar"));
        // Buffers are closed after the join so a write already in progress normally finishes
        // first.
        foreach (var b in _incoming.Values) b.Close();
        _incoming.Clear();
    }
}
