using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Clipboard sharing of one session. The viewer's Ctrl+V sends the local clipboard text to the
/// host as <c>clipboard_paste {text}</c>; the host's HostSession puts it on its clipboard and
/// injects Ctrl+V. Only the viewer window that owns clipboard sharing (see
/// <see cref="SetSessionActive"/>) sends; both sides create one per session.
/// </summary>
internal sealed class ClipboardService : IDisposable
{
    /// <summary>The host drops a paste above 1 MiB of UTF-8, so a larger one is not sent.</summary>
    private const int MaxPasteUtf8Bytes = PayloadLimits.MaxClipboardUtf8Bytes;
    private const int PipeTimeoutMs = 1000;

    private static readonly string _logFile = LogHelper.GetPath("clipboard.log");

    private readonly PeerService _peer;
    private volatile bool _active;
    private int _disposed;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    public ClipboardService(PeerService peer)
    {
        _peer = peer ?? throw new ArgumentNullException(nameof(peer));
    }

    /// <summary>Whether this session currently owns clipboard sharing.</summary>
    public void SetSessionActive(bool active) => _active = active;

    /// <summary>
    /// Sends the local clipboard text to the host for pasting. Called on the UI thread, where the
    /// WPF clipboard is read; when that is empty or unreadable, the clipboard helper's pipe is
    /// asked off the UI thread. Nothing is sent while the session does not own sharing.
    /// </summary>
    public Task SendPasteCommandAsync()
    {
        if (_disposed != 0 || !_active) return Task.CompletedTask;
        string? local = null;
        try
        {
            if (System.Windows.Clipboard.ContainsText())
                local = System.Windows.Clipboard.GetText();
        }
        catch (Exception ex) when (ex is ExternalException or ThreadStateException)
        {
            Log("Local clipboard read ERR: " + ex.Message);
        }

        return Task.Run(async () =>
        {
            try
            {
                string? text = string.IsNullOrEmpty(local) ? ClipboardPipeClient.GetText(PipeTimeoutMs) : local;
                if (string.IsNullOrEmpty(text))
                {
                    Log("Paste skipped: clipboard has no text");
                    return;
                }
                if (!PayloadLimits.FitsUtf8(text, MaxPasteUtf8Bytes))
                {
                    Log($"Paste DROP: clipboard text exceeds {MaxPasteUtf8Bytes} UTF-8 bytes");
                    return;
                }
                if (_disposed != 0) return;
                bool sent = await _peer.SendJsonAsync(new { type = "clipboard_paste", text }).ConfigureAwait(false);
                Log($"Paste sent={sent} chars={text.Length}");
            }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
            {
                Log("Paste send ERR: " + ex.Message);
            }
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _active = false;
    }
}
