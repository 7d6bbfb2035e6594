/*
 * Turns license validation exceptions into a user-facing message, separating network failures from
 * other errors.
 */
namespace NortaRel.Core;

public static class LicenseErrorPresenter
{
    public const string NetworkFailureMessage =
        "Sem conexao com o servidor. Verifique a internet, o antivirus ou o firewall.";

    public static bool IsCommunicationFailure(Exception error)
    {
        // Searches nested inner exceptions and every AggregateException child, so a
        // SocketException wrapped in another exception still counts as a network failure.
        return error switch
        {
            null => false,
            OperationCanceledException or
            System.Net.Http.HttpRequestException or
            System.Net.Sockets.SocketException or
            TimeoutException => true,
            AggregateException aggregate => aggregate.InnerExceptions.Any(IsCommunicationFailure),
            _ => error.InnerException is not null && IsCommunicationFailure(error.InnerException),
        };
    }

    public static string Describe(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Any other error shows its own message after the fixed prefix.
        return IsCommunicationFailure(error)
            ? NetworkFailureMessage
            : $"Erro ao validar a licenca: {error.Message}";
    }
}
