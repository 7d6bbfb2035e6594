using System.Globalization;

namespace NortaRel.Core;

public static class SessionWatchdogCore
{
    /// <summary>
    /// Só reseta uma sessão que está genuinamente compartilhando e cuja dependência
    /// de host caiu. Texto de ready ou viewer ainda negociando nunca cria reset falso.
    /// </summary>
    public static bool ShouldReset(string? statusText, string sharingPrefix, Func<bool> hostSessionDead)
    {
        ArgumentNullException.ThrowIfNull(sharingPrefix);
        ArgumentNullException.ThrowIfNull(hostSessionDead);
        // Null status counts as empty, so it never resets. The prefix match is ordinal and
        // case-sensitive, and hostSessionDead runs only when the prefix is present.
        return (statusText ?? "").Contains(sharingPrefix, StringComparison.Ordinal) && hostSessionDead();
    }

    /// <summary>
    /// Com chave e MyInfo válidos o host anuncia "Seu ID: …"; caso contrário exibe
    /// o texto de ready sem ID, mesmo quando o identificador já é conhecido.
    /// </summary>
    public static string ReadyText(
        bool licenseValid,
        bool hasMyInfo,
        string readyWithIdFormat,
        string identityId,
        string readyPasteId)
    {
        ArgumentNullException.ThrowIfNull(readyWithIdFormat);
        ArgumentNullException.ThrowIfNull(readyPasteId);
        // Both flags must hold. identityId is not checked, and String.Format renders a null
        // argument as empty text.
        return licenseValid && hasMyInfo
            ? string.Format(CultureInfo.CurrentCulture, readyWithIdFormat, identityId)
            : readyPasteId;
    }
}
