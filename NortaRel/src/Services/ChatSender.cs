namespace NortaRel.Services;

/// <summary>Who wrote a chat message: this side or the other one.</summary>
public enum ChatSender
{
    Me,
    Peer,
}
