namespace NortaRel.Core;

/// <summary>
/// Política pequena e pura para decidir retry após falha na entrega do input. Mensagens de release
/// (up), pointer-up da suíte de entrada (incluindo X1/X2) e movimento têm efeitos idempotentes no helper:
/// solta o botão/tecla ou reposiciona o cursor. Já botão/tecla down pode
/// duplicar o press/key se retriado após o helper ter executado o comando, então só entra na
/// reconexão quando a falha aconteceu antes do commit (antes do SendInput).
/// </summary>
public static class InputDeliveryRetryPolicy
{
    /// <summary>
    /// Only actions whose repeat leaves the same end state; press actions are absent because
    /// replaying them after commit could press twice.
    /// </summary>
    public static bool IsSafeAfterCommit(string action) => action is
        "move"
        or "left_up"
        or "right_up"
        or "middle_up"
        or "x1_up"
        or "x2_up"
        or "key_up";

    /// <summary>
    /// Before commit any action can be retried, since the helper has not applied it yet.
    /// </summary>
    public static bool ShouldRetryAfterFailure(string action, bool frameCommitted)
        => !frameCommitted || IsSafeAfterCommit(action);

    /// <summary>
    /// Decide se o cliente deve tentar reenviar o comando após receber uma falha explícita do helper
    /// (SendInput retornou count=0). Movimento, scroll e botões/teclas (down e up) podem ser
    /// reenviados; ctrl_alt_del e demais ações não.
    ///
    /// Trade-off: o replay do evento que falhou na 1ª tentativa pode aplicar o
    /// efeito duplicado em casos raros. Aceitável: o
    /// efeito mais plausível é o operador perceber dois cliques.
    /// </summary>
    public static bool CanRetryExplicitSendInputFailure(string action)
        => action is
            "move"
            or "left_down"
            or "middle_up"
            or "left_up"
            or "x1_down"
            or "x2_down"
            or "right_down"
            or "right_up"
            or "key_down"
            or "middle_down"
            or "x1_up"
            or "x2_up"
            or "scroll"
            or "key_up";
}
