/*
 * Connects the singleton WebsocketService when App.OnStart runs; a WebSocketException is swallowed
 * so startup goes on, while any other exception reaches OnStart.
 */
using System.Net.WebSockets;

namespace Indigo.Services;

public class AppStartupService : IAppStartupService
{
    private readonly WebsocketService _ws;

    public AppStartupService(WebsocketService ws) => _ws = ws;

    public async Task RunAsync()
    {
        try
        {
            await _ws.ConnectAsync();
        }
        catch (WebSocketException)
        {
            // The link stays down; signing up connects again.
        }
    }
}
