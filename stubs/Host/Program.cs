// Host stand-in: starts the app headless, as a phone would, and says what its window shows.
using Indigo.Host;
using Indigo.Services;
using Microsoft.Extensions.DependencyInjection;

var host = await AppHost.StartAsync();
var ws = host.Services.GetRequiredService<WebsocketService>();
for (var i = 0; i < 50 && !ws.IsConnected; i++)
    await Task.Delay(100);
Console.WriteLine($"Window shows {await host.Ui.InvokeAsync(() => host.Window.Page?.GetType().Name)}");
Console.WriteLine(ws.IsConnected ? $"Connected to {ws.ServerUrl}" : $"Not connected to {ws.ServerUrl}");
