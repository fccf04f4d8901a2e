// Backend stand-in: serves the app's WebSocket on 127.0.0.1, port from the first argument (default 5080).
using Indigo.Server;

var server = new BackendServer();
await server.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Backend stand-in listening on {server.Url}");
await server.WaitForShutdownAsync();
