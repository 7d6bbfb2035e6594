using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

/// <summary>
/// The viewer's remote file manager: shows the host's active folder (its desktop when it has
/// none) and uploads the files the user picks into it, through the same fs_* messages and chunk
/// frames as a drop on the viewer (see <see cref="ViewerDropHandler"/>).
/// </summary>
public partial class FileTransferWindow : Window
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private readonly ViewerDropHandler _upload;
    private bool _busy;

    internal FileTransferWindow(PeerService peer, string remoteTitle)
    {
        InitializeComponent();
        Title = Strings.Get("FtTitle");
        HeaderText.Text = Strings.Get("FtRemotePc") + " - " + remoteTitle;
        RemoteLabel.Text = Strings.Get("FtRemotePc") + ":";
        UploadBtn.Content = Strings.Get("FtUploadToRemote");
        StatusText.Text = Strings.Get("FtReady");
        _upload = new ViewerDropHandler(peer, SetStatus);
        Loaded += async (_, _) => await RefreshRemoteFolderAsync();
    }

    /// <summary>Shows the window, restores it if minimized and brings it to the front.</summary>
    public void ShowInForeground()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void SetStatus(string text)
    {
        if (Dispatcher.CheckAccess()) StatusText.Text = text;
        else Dispatcher.BeginInvoke(() => StatusText.Text = text);
    }

    private async Task RefreshRemoteFolderAsync()
    {
        try
        {
            RemoteFolderBox.Text = await _upload.GetRemoteActiveFolderPath();
        }
        catch (InvalidOperationException ex)
        {
            LogHelper.Write(_logFile, "FileTransferWindow: remote folder ERR: " + ex.Message);
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RefreshRemoteFolderAsync();
    }

    private async void OnUploadClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFileDialog { Multiselect = true, Title = Strings.Get("FtSelectToUpload") };
        if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0) return;
        // The folder shown is one the host handed out, so it accepts writes into it; an empty
        // box asks the host again.
        var target = string.IsNullOrWhiteSpace(RemoteFolderBox.Text) ? null : RemoteFolderBox.Text;
        _busy = true;
        UploadBtn.IsEnabled = false;
        try
        {
            await _upload.SendPathsAsync(dialog.FileNames, target);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            SetStatus(string.Format(Strings.FtErrorOpenFiles, ex.Message));
        }
        finally
        {
            _busy = false;
            UploadBtn.IsEnabled = true;
        }
    }
}
