/*
 * Wraps one client WebSocket to the backend. ConnectAsync opens it under a lock and starts a
 * background receive loop. The send methods serialize anonymous objects with a type field into
 * single text frames. The loop joins frames into ServerMessage objects and routes each one by its
 * type to one of six events, through the dispatcher captured at construction or inline when there
 * is none. Of the send methods only SignupAsync connects first; the others expect an open link and
 * throw InvalidOperationException otherwise.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Indigo.Models;
using Microsoft.Maui.Dispatching;

namespace Indigo.Services;

/// <summary>One message from the backend; which fields are set depends on its type.</summary>
public class ServerMessage
{
    public string Type { get; set; } = "";
    public EndpointViewModel? Me { get; set; }
    public decimal Balance { get; set; }
    public string? SessionWith { get; set; }
    public List<EndpointViewModel> Items { get; set; } = new();
    public List<SessionRequestViewModel> Incoming { get; set; } = new();
    public List<SessionRequestViewModel> Outgoing { get; set; } = new();
    public string Message { get; set; } = "";
    public TopUpIntent? Intent { get; set; }
}

/// <summary>
/// The link to the backend: JSON text frames over one WebSocket. Server messages are raised on the
/// dispatcher of the thread that created the service, so page updates run on the UI thread.
/// </summary>
public class WebsocketService
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so "counterpartyName" fills
    /// CounterpartyName. The enum converter writes TopUpMethod values as their names rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Captured once when the service is built. If it is built off any dispatcher thread, this is
    /// null and events fire on the receive loop's thread.
    /// </summary>
    private readonly IDispatcher? _dispatcher = Dispatcher.GetForCurrentThread();
    /// <summary>
    /// Serializes ConnectAsync, so two concurrent callers cannot both open a socket.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private ClientWebSocket? _socket;

    /// <summary>The setting INDIGO_SERVER_URL, else the backend on this machine.</summary>
    public string ServerUrl { get; } =
        Environment.GetEnvironmentVariable("INDIGO_SERVER_URL") ?? "ws://localhost:5080/ws";

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public event Action<ServerMessage>? ProfileReceived;
    public event Action<List<EndpointViewModel>>? EndpointsReceived;
    public event Action<ServerMessage>? RequestsReceived;
    public event Action<string>? ErrorReceived;
    public event Action<TopUpIntent>? TopUpCreated;
    public event Action<TopUpIntent>? TopUpStatusReceived;

    /// <summary>Opens the link unless it is already open; a refused connection throws.</summary>
    public async Task ConnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            if (IsConnected)
                return;
            // The socket is published only after the handshake succeeds. A refused connect throws
            // and leaves _socket as it was.
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(ServerUrl), CancellationToken.None);
            _socket = socket;
            // Started without awaiting; the loop runs until the server closes or the socket fails.
            _ = ReceiveLoopAsync(socket);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task SignupAsync(string name, string bio, bool isAdvisor, decimal ratePerMinute)
    {
        await ConnectAsync();
        await SendAsync(new { type = "signup", name, bio, isAdvisor, ratePerMinute });
    }

    public Task RefreshAsync() => SendAsync(new { type = "refresh" });

    public Task RequestSessionAsync(string extension) => SendAsync(new { type = "requestSession", extension });

    public Task RespondSessionAsync(string requestId, bool accept) =>
        SendAsync(new { type = "respondSession", requestId, accept });

    public Task CreateTopUpAsync(decimal amount, TopUpMethod method) =>
        SendAsync(new { type = "createTopUp", amount, method });

    public Task TopUpStatusAsync(string id) => SendAsync(new { type = "topUpStatus", id });

    private async Task SendAsync(object message)
    {
        // The field is read once, so a reconnect cannot swap the socket between the state check
        // and the send.
        var socket = _socket;
        if (socket?.State != WebSocketState.Open)
            throw new InvalidOperationException("Not connected to the server.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // Each message goes out as one complete text frame, with endOfMessage set to true.
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        // Frames arrive in reads of up to 8192 bytes and are appended until EndOfMessage. For
        // example, a 20000-byte message takes three reads.
        var buffer = new byte[8192];
        var text = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var message = JsonSerializer.Deserialize<ServerMessage>(text.ToArray(), Json)!;
                // Resetting the buffer after each whole message makes the next message start
                // empty.
                text.SetLength(0);
                Raise(message);
            }
        }
        catch (WebSocketException)
        {
        }
        // A dropped link is seen by the next send, which throws to the page that sent.
        socket.Dispose();
    }

    private void Raise(ServerMessage message)
    {
        // Unknown types map to a no-op, so unrecognized server messages are dropped. The handler
        // is built as one Action so it can be dispatched as a unit.
        Action raise = message.Type switch
        {
            "profile" => () => ProfileReceived?.Invoke(message),
            "endpoints" => () => EndpointsReceived?.Invoke(message.Items),
            "requests" => () => RequestsReceived?.Invoke(message),
            "error" => () => ErrorReceived?.Invoke(message.Message),
            "topUpCreated" => () => TopUpCreated?.Invoke(message.Intent!),
            "topUpStatus" => () => TopUpStatusReceived?.Invoke(message.Intent!),
            _ => () => { }
        };
        // With no dispatcher, handlers run synchronously on the receive loop's thread.
        if (_dispatcher is null)
            raise();
        else
            _dispatcher.Dispatch(raise);
    }
}
