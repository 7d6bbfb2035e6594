using System.Net;
using System.Reflection;
using NortaRel.Network.Nat;

namespace NortaRel.Tests.Network;

/// <summary>
/// Drives UPnPService after SSDP discovery against an HttpListener on 127.0.0.1; no multicast is
/// sent. The steps past discovery are private, so they are reached by reflection.
/// </summary>
public class UPnPServiceTests
{
    private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";

    [Theory]
    [InlineData(200, true)]
    [InlineData(500, false)]
    public async Task AddPortMappingPostsSoapAndSucceedsOnlyOn2xx(int status, bool expected)
    {
        using var server = new LocalHttpServer();
        var request = Task.Run(async () =>
        {
            var ctx = await server.Listener.GetContextAsync();
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            string? action = ctx.Request.Headers["SOAPAction"];
            ctx.Response.StatusCode = status;
            ctx.Response.Close();
            return (action, body);
        });

        // IgdEndpoint is private, so it is built by reflection from the control URL, service type
        // and address.
        var endpoint = Activator.CreateInstance(
            typeof(UPnPService).GetNestedType("IgdEndpoint", BindingFlags.NonPublic)!,
            server.Url + "ctl", ServiceType, IPAddress.Loopback)!;
        // "A&B" checks that the description is XML-escaped in the SOAP body.
        object? ok = await CallPrivate("AddPortMappingAsync", endpoint, "192.168.1.10", 5000, 443, "A&B", "TCP");
        var (action, body) = await request;

        Assert.Equal(expected, ok);
        // The SOAPAction header is the quoted service type, '#', then the action name.
        Assert.Equal($"\"{ServiceType}#AddPortMapping\"", action);
        Assert.Contains("<NewExternalPort>443</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
            "<NewInternalPort>5000</NewInternalPort><NewInternalClient>192.168.1.10</NewInternalClient>", body);
        Assert.Contains("<NewPortMappingDescription>A&amp;B</NewPortMappingDescription>", body);
    }

    [Fact]
    public async Task DeviceDescriptionLocationOffTheLanIsNeverFetched()
    {
        using var server = new LocalHttpServer();
        // The listener is only watched, never answered. A request reaching it would complete this
        // task.
        var request = server.Listener.GetContextAsync();

        object? endpoint = await CallPrivate("FetchControlEndpointAsync", server.Url + "desc.xml", IPAddress.Loopback);

        Assert.Null(endpoint);
        Assert.False(request.IsCompleted);
    }

    [Theory]
    [InlineData("<NewExternalIPAddress> 203.0.113.7 </NewExternalIPAddress>", "203.0.113.7")]
    [InlineData("<NewExternalIPAddress>192.168.0.1</NewExternalIPAddress>", null)]
    [InlineData("<NewExternalIPAddress>100.64.1.1</NewExternalIPAddress>", null)]
    [InlineData("<NewExternalIPAddress>not-an-ip</NewExternalIPAddress>", null)]
    public void ExternalIpOnlyAPublicIPv4FromTheRouterIsKept(string xml, string? expected)
        => Assert.Equal(expected, UPnPService.ParseExternalIpAddress(xml)?.ToString());

    /// <summary>
    /// Invokes a private static async method and reads Result by reflection, because its result
    /// type is not known here.
    /// </summary>
    private static async Task<object?> CallPrivate(string method, params object[] args)
    {
        var task = (Task)typeof(UPnPService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, args)!;
        await task;
        return task.GetType().GetProperty("Result")!.GetValue(task);
    }
}
