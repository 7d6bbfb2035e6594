using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using NortaRel.Core;
using NortaRel.Services;
using Services = NortaRel.Services;

namespace NortaRel.Views
{
    /// <summary>
    /// Gerencia o envio de arquivos por drag & drop no viewer — incluindo a coleta de pastas
    /// e o handshake com o host.
    /// </summary>
    internal sealed class ViewerDropHandler
    {
        private readonly PeerService _peer;
        private readonly Action<string> _setStatus;

        public ViewerDropHandler(PeerService peer, Action<string> setStatus)
        {
            _peer      = peer;
            _setStatus = setStatus;
        }

        /// <summary>
        /// Only file drops show the overlay and offer Copy. Marking the event handled keeps it from
        /// bubbling up to parent elements.
        /// </summary>
        public static void OnDragEnter(object sender, DragEventArgs e, UIElement overlay)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects        = DragDropEffects.Copy;
                overlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        public static void OnDragLeave(UIElement overlay)
        {
            overlay.Visibility = Visibility.Collapsed;
        }

        public async Task OnDropAsync(DragEventArgs e, UIElement? overlay = null)
        {
            if (overlay != null)
                overlay.Visibility = Visibility.Collapsed;

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            // A payload that is not a string array, or an empty one, is ignored without any status
            // message.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            await SendPathsAsync(paths);
        }

        /// <summary>
        /// Uploads the given files and folders to <paramref name="targetPath"/> on the host, or to
        /// the host's active folder when none is given (the drop and the file manager both end
        /// here).
        /// </summary>
        public async Task SendPathsAsync(string[] paths, string? targetPath = null)
        {
            // Coleta todos os arquivos — expande pastas recursivamente preservando a estrutura
            var files = new List<(string localPath, string relativeName)>();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    // The dropped folder's own name becomes the first path segment, so dropping
                    // "C:\x\Photos" yields entries like "Photos\a\b.jpg".
                    var rootName = Path.GetFileName(path);
                    CollectFiles(path, rootName, files);
                }
                else if (File.Exists(path))
                {
                    files.Add((path, Path.GetFileName(path)));
                }
            }

            if (files.Count == 0)
                return;

            // This lease allows only one upload at a time. It is released when the method exits,
            // including on early returns and on exceptions thrown from the chunk loop.
            using var uploadLease = _peer.TryAcquireFileUploadLease();
            if (uploadLease is null)
            {
                _setStatus(Strings.FtTransferBusy);
                return;
            }

            _setStatus(string.Format(Strings.DropSendingFiles, files.Count));

            // Pede ao host a pasta ativa dele; sem resposta, usa a área de trabalho.
            targetPath ??= await GetRemoteActiveFolderPath();
            // The folder name is used only in the final status text. For a drive root, GetFileName
            // returns an empty string, so the full path is shown instead.
            var folderName = Path.GetFileName(targetPath);
            if (string.IsNullOrEmpty(folderName))
                folderName = targetPath;

            var sent      = 0;
            var confirmed = 0;

            foreach (var (localPath, relativeName) in files)
            {
                // sent counts every attempt, including skipped files. Only confirmed counts toward
                // the success message.
                sent++;
                _setStatus(string.Format(Strings.FtSendingItem, sent, files.Count, relativeName));

                var remoteDest = Path.Combine(targetPath, relativeName);

                // Cria subdiretório no host se o arquivo está dentro de uma pasta
                if (relativeName.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    var remoteDir = Path.GetDirectoryName(remoteDest);
                    if (!string.IsNullOrEmpty(remoteDir))
                        await _peer.SendJsonAsync(new { type = "fs_create_dir", path = remoteDir });
                }

                var info = new FileInfo(localPath);

                // Handshake: fs_write_start → host confirma ready → envia dados
                var uploadId = Guid.NewGuid();
                // Each file gets a new upload id. A file the host does not confirm within 5 s is
                // skipped and counts as not confirmed.
                var (accepted, modernUpload) = await SendWriteStartAndWaitAsync(remoteDest, info.Length, uploadId, timeoutMs: 5000);
                if (!accepted)
                {
                    _setStatus(string.Format(Strings.FtTimeoutItem, relativeName));
                    continue;
                }

                // The channel choice is read once per file, so every chunk and the done message of
                // that file go over the same channel.
                var useDedicatedFileChannel = _peer.FileTransferUsesDedicatedChannel;

                using (var fs = FileTransferIo.OpenRead(localPath))
                using (var uploadHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    // Chunks are 80 KB. A 200000-byte file is sent as 81920 + 81920 + 36160 bytes,
                    // which leaves chunkIndex at 3.
                    var chunkBuf   = new byte[FileTransferTuning.ChunkPayloadBytes];
                    var chunkIndex = 0u;

                    int read;
                    while ((read = await fs.ReadAsync(chunkBuf, 0, chunkBuf.Length)) > 0)
                    {
                        // Backpressure: espera o buffer SCTP drenar abaixo do threshold
                        // antes de cada chunk (80 KB), para não inundar o canal trusted.
                        var drained = await _peer.WaitForBufferDrainAsync(
                            FileTransferTuning.BufferedAmountForRtt(_peer.RttMs),
                            useDedicatedFileChannel,
                            default);
                        if (!drained)
                            throw new IOException("canal de arquivo congestionado ou encerrado");

                        // Only the bytes actually read are hashed, so the digest covers the file
                        // exactly as it was sent.
                        uploadHash.AppendData(chunkBuf, 0, read);

                        // Type 0x11 = chunk curto: [0x11][dados...]. O upload_id vai em
                        // fs_write_start; a ordem continua confiável via DataChannel.
                        byte[] frame;
                        // The modern frame carries the upload id and chunk index. The legacy frame
                        // is just the type byte followed by the data, so it is read + 1 bytes
                        // long.
                        if (modernUpload)
                        {
                            frame = RemoteUploadFrame.BuildChunk(
                                RemoteFileService.UploadChunkType,
                                uploadId,
                                chunkIndex,
                                chunkBuf.AsSpan(0, read));
                        }
                        else
                        {
                            frame    = new byte[read + 1];
                            frame[0] = RemoteFileService.UploadChunkType;
                            Buffer.BlockCopy(chunkBuf, 0, frame, 1, read);
                        }

                        // A failed drain or send throws out of the whole drop, so the remaining
                        // files are not attempted and the exception reaches the caller.
                        if (!await _peer.SendFileFrameAsync(frame, useDedicatedFileChannel))
                            throw new IOException("falha ao enviar chunk de arquivo");

                        chunkIndex++;
                    }

                    var shaBytes = uploadHash.GetHashAndReset();
                    // The id and hash go only to hosts that echoed the id. Legacy hosts get nulls
                    // and only the chunk count.
                    var verdict = await UploadVerdict.SendDoneAndAwaitAsync(
                        _peer,
                        remoteDest,
                        timeoutMs: 10000,
                        uploadId: modernUpload ? uploadId : null,
                        chunkCount: chunkIndex,
                        sha256Bytes: modernUpload ? shaBytes : null,
                        preferDedicatedChannel: useDedicatedFileChannel);
                    if (verdict.confirmed)
                    {
                        confirmed++;
                        continue;
                    }
                    // A non-negative expected means the host reported a size, so the bytes written
                    // are shown against it. Otherwise the file is reported as timed out.
                    if (verdict.expected >= 0)
                        _setStatus(string.Format(
                            Strings.FtUploadIncomplete,
                            relativeName,
                            $"{ByteSizeFormatter.Format(Math.Max(0, verdict.bytesWritten))} / {ByteSizeFormatter.Format(verdict.expected)}"));
                    else
                        _setStatus(string.Format(Strings.FtTimeoutItem, relativeName));
                }
            }

            if (confirmed == files.Count)
                _setStatus(string.Format(Strings.DropFilesSent, confirmed, folderName));
            else
                _setStatus(string.Format(Strings.FtUploadInterrupted, confirmed, files.Count));

            // Auto-limpa a mensagem após 5 segundos
            _ = Task.Delay(5000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() => _setStatus("")));
        }

        /// <summary>Coleta recursivamente todos os arquivos de um diretório, preservando a estrutura relativa.</summary>
        private static void CollectFiles(string dir, string relative,
            List<(string localPath, string relativeName)> files)
        {
            foreach (var item in SafeFileTreeCollector.Collect(dir, relative, SafeFileTreeCollector.DefaultMaxDepth))
                files.Add((item.FullPath, item.RelativePath));
        }

        internal async Task<string> GetRemoteActiveFolderPath()
        {
            // Asynchronous continuations keep the awaiting code from running inline inside the
            // peer's message handler. The registration is disposed on return, so late replies are
            // dropped.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var reg = _peer.RegisterMessageHandler("fs_active_folder", el =>
            {
                // A reply without "path" leaves the task unset, so the 3 s timeout decides. A null
                // path becomes empty, which also leads to the fallback.
                try { tcs.TrySetResult(el.GetProperty("path").GetString() ?? ""); }
                catch (KeyNotFoundException) { }
            });
            await _peer.SendJsonAsync(new { type = "fs_get_active_folder" });
            if (await Task.WhenAny(tcs.Task, Task.Delay(3000)) == tcs.Task)
            {
                var ap = await tcs.Task.ConfigureAwait(true);
                if (!string.IsNullOrEmpty(ap)) return ap;
            }
            // Host sem pasta ativa: cai na área de trabalho.
            return await GetRemoteDesktopPath();
        }

        private async Task<string> GetRemoteDesktopPath()
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var reg = _peer.RegisterMessageHandler("fs_home", el =>
            {
                try { tcs.TrySetResult(el.GetProperty("path").GetString() ?? @"C:\Users\Public\Desktop"); }
                catch (KeyNotFoundException) { }
            });
            await _peer.SendJsonAsync(new { type = "fs_get_home" });
            // The home lookup waits up to 5 s. If it gets no answer, it uses the fixed public
            // desktop path.
            return await Task.WhenAny(tcs.Task, Task.Delay(5000)) == tcs.Task
                ? await tcs.Task.ConfigureAwait(true) : @"C:\Users\Public\Desktop";
        }

        /// <summary>Envia fs_write_start e aguarda confirmação "fs_write_ready" do host com timeout.</summary>
        private async Task<(bool accepted, bool modernUpload)> SendWriteStartAndWaitAsync(
            string remotePath, long size, Guid uploadId, int timeoutMs)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var reg = _peer.RegisterMessageHandler("fs_write_ready", el =>
            {
                // A missing or non-string upload_id yields null, which marks the host as legacy
                // without rejecting the upload.
                var readyUploadId = el.TryGetProperty("upload_id", out var uploadIdEl) &&
                                    uploadIdEl.ValueKind == JsonValueKind.String
                    ? uploadIdEl.GetString()
                    : null;
                // A reply carrying a different id belongs to an earlier file and is ignored. A
                // reply without an id comes from a legacy host and is accepted.
                if (readyUploadId != null &&
                    !string.Equals(readyUploadId, uploadId.ToString("D"), StringComparison.OrdinalIgnoreCase))
                    return;
                tcs.TrySetResult(readyUploadId);
            });
            // source: "drop" = arquivo escolhido no viewer.
            await _peer.SendJsonAsync(new
            {
                type = "fs_write_start",
                path = remotePath,
                size,
                source = "drop",
                upload_id = uploadId.ToString("D")
            });
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task)
                return (false, false);

            var actualId = await tcs.Task.ConfigureAwait(true);
            // Modern framing is used only when the host echoes this exact id. The comparison
            // ignores case because both sides use the hyphenated "D" form.
            return (true, string.Equals(actualId, uploadId.ToString("D"), StringComparison.OrdinalIgnoreCase));
        }
    }
}
