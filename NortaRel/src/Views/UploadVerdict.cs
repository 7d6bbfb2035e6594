using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using NortaRel.Services;

namespace NortaRel.Views
{
    /// <summary>
    /// The end of one drop upload: <c>fs_write_done</c> goes on the channel the chunks went on,
    /// and the host's <c>fs_write_result</c> decides whether the file arrived whole.
    /// </summary>
    internal static class UploadVerdict
    {
        /// <summary>
        /// Sends the done message and waits for the host's result. A result is matched by upload
        /// id when there is one, else by path. <c>confirmed</c> is the host's <c>complete</c>;
        /// <c>expected</c> the size it expected and <c>bytesWritten</c> what it wrote. With no
        /// result in time, or when the done message cannot be sent, both sizes are -1.
        /// </summary>
        public static async Task<(bool confirmed, long expected, long bytesWritten)> SendDoneAndAwaitAsync(
            PeerService peer,
            string remotePath,
            int timeoutMs,
            Guid? uploadId,
            uint chunkCount,
            byte[]? sha256Bytes,
            bool preferDedicatedChannel)
        {
            var idText = uploadId?.ToString("D");
            var tcs = new TaskCompletionSource<(bool, long, long)>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var reg = peer.RegisterMessageHandler("fs_write_result", el =>
            {
                try
                {
                    var resultId = el.TryGetProperty("upload_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                        ? idEl.GetString()
                        : null;
                    if (idText != null)
                    {
                        if (!string.Equals(resultId, idText, StringComparison.OrdinalIgnoreCase)) return;
                    }
                    else if (!string.Equals(el.GetProperty("path").GetString(), remotePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    tcs.TrySetResult((
                        el.GetProperty("complete").GetBoolean(),
                        el.GetProperty("expected").GetInt64(),
                        el.GetProperty("bytes").GetInt64()));
                }
                catch (KeyNotFoundException) { }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            });

            bool sent = idText != null
                ? await peer.SendFileJsonAsync(new
                {
                    type = "fs_write_done",
                    path = remotePath,
                    upload_id = idText,
                    chunks = chunkCount,
                    sha256 = sha256Bytes is null ? null : Convert.ToHexString(sha256Bytes)
                }, preferDedicatedChannel)
                : await peer.SendFileJsonAsync(new
                {
                    type = "fs_write_done",
                    path = remotePath,
                    chunks = chunkCount
                }, preferDedicatedChannel);
            if (!sent)
                return (false, -1, -1);

            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task)
                return (false, -1, -1);
            return await tcs.Task;
        }
    }
}
