using System.Net.Http;

namespace NortaRel.Services;

/// <summary>
/// HttpClient factory for the long-lived static clients: pooled connections are recycled so a
/// network change or a new DNS answer is picked up without restarting the app.
/// </summary>
internal static class ResilientHttp
{
    public static HttpClient Create(TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = timeout < TimeSpan.FromSeconds(5) ? timeout : TimeSpan.FromSeconds(5),
        };
        return new HttpClient(handler) { Timeout = timeout };
    }
}
