// Backend stand-in: the app's server, in memory. Accounts, presence, session requests and sessions with
// per-minute charging follow the server rules in shared/DESIGN.md; top-ups are a billing stand-in that stays
// unpaid until a test's own call to MarkTopUpPaid.
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Indigo.Server;

public sealed class BackendServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(60);

    private sealed class User
    {
        public required WebSocket Socket;
        public required string Extension, Name, Bio;
        public bool IsAdvisor;
        public decimal Rate, Balance;
        public User? SessionWith;
        public DateTimeOffset SessionStart;
    }

    private sealed record Request(string Id, User Customer, User Advisor, DateTimeOffset ExpiresAt);

    private sealed record TopUp(string Id, User Owner, decimal Amount, string Method, string? CryptoAddress)
    {
        public string Status = "pending";
    }

    private sealed class ClientMessage
    {
        public string Type { get; set; } = "";
        public string? Name { get; set; }
        public string? Bio { get; set; }
        public bool IsAdvisor { get; set; }
        public decimal RatePerMinute { get; set; }
        public string? Extension { get; set; }
        public string? RequestId { get; set; }
        public bool Accept { get; set; }
        public decimal Amount { get; set; }
        public string? Method { get; set; }
        public string? Id { get; set; }
    }

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<User> _users = new();
    private readonly List<Request> _requests = new();
    private readonly Dictionary<string, TopUp> _topUps = new();
    private int _lastExtension = 1000;
    private WebApplication? _app;

    /// <summary>The clock the rules read; tests may move it.</summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public string Url { get; private set; } = "";

    public async Task StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            await ServeAsync(await context.WebSockets.AcceptWebSocketAsync());
        });
        await _app.StartAsync();
        Url = $"ws://127.0.0.1:{port}/ws";
    }

    /// <summary>Ends when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async Task StopAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }

    /// <summary>The billing stand-in's only way to be paid: the intent is marked paid and its amount credited.</summary>
    public async Task MarkTopUpPaid(string id)
    {
        await _lock.WaitAsync();
        try
        {
            var topUp = _topUps[id];
            topUp.Status = "paid";
            topUp.Owner.Balance += topUp.Amount;
            await PushAllAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task ServeAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        var text = new MemoryStream();
        User? me = null;
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var message = JsonSerializer.Deserialize<ClientMessage>(text.ToArray(), Json)!;
                text.SetLength(0);
                await _lock.WaitAsync();
                try
                {
                    me = await HandleAsync(socket, me, message);
                }
                finally
                {
                    _lock.Release();
                }
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            if (me != null)
                await LeaveAsync(me);
        }
    }

    private async Task<User?> HandleAsync(WebSocket socket, User? me, ClientMessage message)
    {
        var expired = _requests.RemoveAll(r => r.ExpiresAt <= Now());
        string? error = null;
        if (message.Type == "signup")
        {
            if (string.IsNullOrWhiteSpace(message.Name))
                error = "A name is required.";
            else if (me != null)
                error = "You are signed up already.";
            else
            {
                me = new User
                {
                    Socket = socket, Extension = (++_lastExtension).ToString(), Name = message.Name.Trim(),
                    Bio = message.Bio ?? "", IsAdvisor = message.IsAdvisor, Rate = message.IsAdvisor ? message.RatePerMinute : 0
                };
                _users.Add(me);
            }
        }
        else if (me == null)
            error = "Sign up first.";
        else
            error = message.Type switch
            {
                "refresh" => null,
                "requestSession" => RequestSession(me, message.Extension),
                "respondSession" => await RespondSessionAsync(me, message.RequestId, message.Accept),
                "createTopUp" => await CreateTopUpAsync(me, message.Amount, message.Method ?? ""),
                "topUpStatus" => _topUps.TryGetValue(message.Id ?? "", out var topUp) && topUp.Owner == me
                    ? await SendTopUpAsync(me, "topUpStatus", topUp) : "Unknown top-up.",
                _ => $"Unknown message type '{message.Type}'."
            };
        if (error != null)
            await SendAsync(socket, new { type = "error", message = error });
        if (expired > 0 || error == null && message.Type is not ("createTopUp" or "topUpStatus"))
            await PushAllAsync();
        return me;
    }

    private string? RequestSession(User me, string? extension)
    {
        var other = _users.FirstOrDefault(u => u.Extension == extension && u.IsAdvisor != me.IsAdvisor);
        if (me.IsAdvisor)
        {
            var pending = _requests.FirstOrDefault(r => r.Advisor == me && r.Customer == other);
            if (pending == null)
                return "This customer has not asked you for a session.";
            StartSession(pending);
            return null;
        }
        if (other == null)
            return "That advisor is not online.";
        if (other.SessionWith != null)
            return $"{other.Name} is in a session right now.";
        if (me.Balance < other.Rate)
            return $"Your balance is below one minute at {other.Name}'s rate. Top up first.";
        _requests.Add(new Request(Guid.NewGuid().ToString("N"), me, other, Now() + RequestLifetime));
        return null;
    }

    private async Task<string?> RespondSessionAsync(User me, string? requestId, bool accept)
    {
        var request = _requests.FirstOrDefault(r => r.Id == requestId && r.Advisor == me);
        if (request == null)
            return "That request is no longer open.";
        if (accept)
            StartSession(request);
        else
        {
            _requests.Remove(request);
            await SendAsync(request.Customer.Socket, new { type = "error", message = $"{me.Name} declined your request." });
        }
        return null;
    }

    private void StartSession(Request request)
    {
        var (customer, advisor) = (request.Customer, request.Advisor);
        _requests.RemoveAll(r => r.Customer == customer || r.Advisor == advisor);
        customer.SessionWith = advisor;
        advisor.SessionWith = customer;
        customer.SessionStart = advisor.SessionStart = Now();
    }

    private async Task<string?> CreateTopUpAsync(User me, decimal amount, string method)
    {
        if (amount <= 0)
            return "The amount must be above zero.";
        var id = Guid.NewGuid().ToString("N");
        var address = method switch
        {
            "Bitcoin" => "bc1q" + id,
            "Ethereum" => "0x" + id + id[..8],
            _ => null
        };
        var topUp = new TopUp(id, me, amount, method, address);
        _topUps[id] = topUp;
        return await SendTopUpAsync(me, "topUpCreated", topUp);
    }

    private async Task<string?> SendTopUpAsync(User me, string type, TopUp topUp)
    {
        await SendAsync(me.Socket, new
        {
            type,
            intent = new { topUp.Id, topUp.Amount, topUp.Method, topUp.Status, topUp.CryptoAddress }
        });
        return null;
    }

    /// <summary>A closed socket removes the user; a session ends, and the customer pays each started minute.</summary>
    private async Task LeaveAsync(User me)
    {
        await _lock.WaitAsync();
        try
        {
            _users.Remove(me);
            _requests.RemoveAll(r => r.Customer == me || r.Advisor == me);
            if (me.SessionWith is { } other)
            {
                var (customer, advisor) = me.IsAdvisor ? (other, me) : (me, other);
                var minutes = (int)((Now() - me.SessionStart).TotalMinutes) + 1;
                var charge = Math.Min(customer.Balance, minutes * advisor.Rate);
                customer.Balance -= charge;
                advisor.Balance += charge;
                other.SessionWith = null;
            }
            await PushAllAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task PushAllAsync()
    {
        foreach (var user in _users)
        {
            await SendAsync(user.Socket, new
            {
                type = "profile", me = Endpoint(user, user), balance = user.Balance, sessionWith = user.SessionWith?.Name
            });
            await SendAsync(user.Socket, new
            {
                type = "endpoints", items = _users.Where(u => u.IsAdvisor != user.IsAdvisor).Select(u => Endpoint(u, user))
            });
            await SendAsync(user.Socket, new
            {
                type = "requests",
                incoming = _requests.Where(r => r.Advisor == user).Select(r => RequestJson(r, r.Customer)),
                outgoing = _requests.Where(r => r.Customer == user).Select(r => RequestJson(r, r.Advisor))
            });
        }
    }

    private static object RequestJson(Request request, User counterparty) =>
        new { request.Id, counterpartyName = counterparty.Name, request.ExpiresAt };

    /// <summary>The user as the viewer sees them.</summary>
    private object Endpoint(User user, User viewer)
    {
        var inUse = user.SessionWith != null;
        var requestable = viewer.IsAdvisor
            ? _requests.Any(r => r.Customer == user && r.Advisor == viewer)
            : user.IsAdvisor && !inUse && !_requests.Any(r => r.Customer == viewer && r.Advisor == user);
        var restricted = !viewer.IsAdvisor && user.IsAdvisor && inUse;
        return new
        {
            extensionNumber = user.Extension,
            deviceState = inUse ? "In use" : "Not in use",
            displayName = user.Name,
            bio = user.Bio,
            roles = user.IsAdvisor ? "Advisor" : "Customer",
            isAdvisor = user.IsAdvisor,
            advisorRatePerMinute = user.Rate,
            isRequestable = requestable,
            isSessionRestricted = restricted,
            sessionEligibilityMessage = restricted ? "In a session right now" : ""
        };
    }

    private static async Task SendAsync(WebSocket socket, object message)
    {
        if (socket.State != WebSocketState.Open)
            return;
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }
}
