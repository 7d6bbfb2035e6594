using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using NortaRel.Services;

namespace NortaRel.Views;

/// <summary>
/// The chat window both sides open: it lists the session's <see cref="ChatService.Items"/> and sends
/// what is typed through <see cref="ChatService.Send"/>. Closing it only hides it, so the same window
/// and its history come back; <see cref="ForceClose"/> closes it for good.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly ChatService _chat;
    private bool _forceClose;
    private bool _sessionEnded;

    internal ChatWindow(ChatService chat, string header)
    {
        _chat = chat;
        InitializeComponent();
        Title = Strings.Get("ChatTitle");
        SendBtn.Content = Strings.Get("ChatSend");
        HeaderText.Text = header;
        MessageList.ItemsSource = _chat.Items;
        _chat.Items.CollectionChanged += OnItemsChanged;
        Loaded += (_, _) => { ScrollToEnd(); InputBox.Focus(); };
    }

    /// <summary>Replaces the line above the messages, e.g. once the other side's name is known.</summary>
    public void SetHeaderText(string text) => HeaderText.Text = text;

    /// <summary>
    /// Keeps the window open with its history but stops sending: the session it belonged to is over.
    /// </summary>
    public void MarkSessionEnded()
    {
        if (_sessionEnded) return;
        _sessionEnded = true;
        HeaderText.Text = Strings.Get("ChatSessionEnded");
        InputBox.Text = Strings.Get("ChatSessionEndedInputHint");
        InputBox.IsEnabled = false;
        SendBtn.IsEnabled = false;
    }

    /// <summary>Closes the window for good instead of hiding it.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A window whose session has ended has nothing to come back to, so it really closes.
        if (!_forceClose && !_sessionEnded)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _chat.Items.CollectionChanged -= OnItemsChanged;
        base.OnClosed(e);
    }

    private void OnSendClick(object sender, RoutedEventArgs e) => SendInput();

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends; Shift+Enter is left to the text box.
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
        e.Handled = true;
        SendInput();
    }

    private void SendInput()
    {
        if (_sessionEnded) return;
        string text = InputBox.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        _chat.Send(text.Trim());
        InputBox.Clear();
        InputBox.Focus();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScrollToEnd();

    private void ScrollToEnd()
    {
        if (MessageList.Items.Count > 0)
            MessageList.ScrollIntoView(MessageList.Items[MessageList.Items.Count - 1]);
    }
}
