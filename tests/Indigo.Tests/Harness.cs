/*
 * Starts the backend server on a free loopback port and the app against it, then lets tests act on
 * the app's UI thread and poll its state, with Peer as a bare WebSocket client for other users.
 * StartAsync points the app at the server through an environment variable before the host starts,
 * waits for the app's socket to connect, and can sign up through the sign-up page. Peer keeps
 * every JSON message it receives so WaitForAsync can search them later. Test parallelization is
 * off for the whole assembly because that variable is process-wide.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Indigo.Host;
using Indigo.Models;
using Indigo.Server;
using Indigo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Indigo.Tests;

/// <summary>The server stand-in on a free port and the app started against it by the host stand-in.</summary>
public sealed class Harness
{
    public BackendServer Server { get; private set; } = null!;
    public AppHost Host { get; private set; } = null!;
    public WebsocketService Ws => Host.Services.GetRequiredService<WebsocketService>();
    public Page Page => Host.Window.Page!;
    /// <summary>
    /// Read from whatever page the window shows, so tests use it after sign-up.
    /// </summary>
    public HomeViewModel Model => (HomeViewModel)Page.BindingContext;

    public static async Task<BackendServer> StartServerAsync()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind that
        // port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new BackendServer();
        await server.StartAsync(port);
        return server;
    }

    public static async Task<Harness> StartAsync(string? signUpAs = null, string rate = "")
    {
        var harness = new Harness { Server = await StartServerAsync() };
        // Set before the host starts, so the app started next is given this server's URL.
        Environment.SetEnvironmentVariable("INDIGO_SERVER_URL", harness.Server.Url);
        harness.Host = await AppHost.StartAsync();
        // The app connects by itself; nothing is signed up until its socket is open.
        await harness.Until(() => harness.Ws.IsConnected);
        if (signUpAs != null)
            await harness.SignUpAsync(signUpAs, rate);
        return harness;
    }

    public Task<T> Ui<T>(Func<T> function) => Host.Ui.InvokeAsync(function);

    /// <summary>
    /// The 0 only lets the Func overload carry an Action.
    /// </summary>
    public Task Ui(Action action) => Host.Ui.InvokeAsync(() => { action(); return 0; });

    public async Task Until(Func<bool> condition)
    {
        // Checks the condition on the UI thread every 20 ms and throws after 250 failed checks,
        // about five seconds.
        for (var i = 0; !await Ui(condition); i++)
        {
            if (i == 250)
                throw new TimeoutException("The condition did not come true.");
            await Task.Delay(20);
        }
    }

    /// <summary>Fills the sign-up page as a person would; a rate makes an advisor.</summary>
    public async Task SignUpAsync(string name, string rate = "")
    {
        await Ui(() =>
        {
            Page.FindByName<Entry>("NameEntry").Text = name;
            // A non-empty rate turns on the advisor switch, so the empty default signs up a
            // customer.
            Page.FindByName<Switch>("AdvisorSwitch").IsToggled = rate != "";
            Page.FindByName<Entry>("RateEntry").Text = rate;
            Click(Page, "Sign up");
        });
        // Leaving the sign-up page means the sign-up succeeded.
        await Until(() => Page is not SignupPage);
    }

    /// <summary>Pays a top-up for the app's user, as only a test may.</summary>
    public async Task TopUpAsync(decimal amount)
    {
        var created = new TaskCompletionSource<TopUpIntent>();
        // Subscribed before the request is sent so the event cannot be missed; TrySetResult
        // ignores any later top-ups.
        Ws.TopUpCreated += intent => created.TrySetResult(intent);
        await Ws.CreateTopUpAsync(amount, TopUpMethod.CardStripe);
        // The server marks the intent paid by the id the app received.
        await Server.MarkTopUpPaid((await created.Task).Id);
    }

    public static IEnumerable<T> All<T>(Element root) => ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>();

    /// <summary>
    /// Single throws unless exactly one button under root has that text.
    /// </summary>
    public static void Click(Element root, string text) => All<Button>(root).Single(b => b.Text == text).SendClicked();

    /// <summary>
    /// Labels are joined with " | ", the form the tests' expected strings and regexes use.
    /// </summary>
    public static string Texts(Element root) => string.Join(" | ", All<Label>(root).Select(l => l.Text));

    /// <summary>The card a list's template builds for one item, as the list would show it.</summary>
    public static View Card(CollectionView list, object item)
    {
        // The template is instantiated directly and bound to the item, so the card exists even if
        // the list has not shown that item.
        var card = (View)list.ItemTemplate.CreateContent();
        card.BindingContext = item;
        return card;
    }
}

/// <summary>Another user, on a plain WebSocket.</summary>
public sealed class Peer
{
    private readonly ClientWebSocket _socket = new();
    private readonly List<JsonElement> _received = new();

    public static async Task<Peer> SignUpAsync(BackendServer server, string name, decimal advisorRate = 0)
    {
        var peer = new Peer();
        // The receive loop starts before the sign-up is sent, so no reply is lost.
        await peer._socket.ConnectAsync(new Uri(server.Url), default);
        _ = peer.ReceiveAsync();
        // The bio is "About" plus the name, which the card tests expect; any positive rate makes
        // an advisor.
        await peer.SendAsync(new { type = "signup", name, bio = $"About {name}", isAdvisor = advisorRate > 0, ratePerMinute = advisorRate });
        return peer;
    }

    public Task SendAsync(object message) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

    public async Task TopUpAsync(BackendServer server, decimal amount)
    {
        await SendAsync(new { type = "createTopUp", amount, method = "PayPal" });
        await server.MarkTopUpPaid((await WaitForAsync("topUpCreated")).GetProperty("intent").GetProperty("id").GetString()!);
    }

    /// <summary>The first message of that type, received so far or soon, that matches.</summary>
    public async Task<JsonElement> WaitForAsync(string type, Func<JsonElement, bool>? match = null)
    {
        // Scans every message received since connecting, under the lock the receive loop adds
        // with, every 20 ms for 250 tries; earlier messages match too, so callers pass a match to
        // skip stale ones.
        for (var i = 0; i < 250; i++, await Task.Delay(20))
            lock (_received)
                foreach (var message in _received)
                    if (message.GetProperty("type").GetString() == type && (match == null || match(message)))
                        return message;
        throw new TimeoutException($"No matching {type} message.");
    }

    /// <summary>
    /// Abort drops the connection without a close handshake, which the server treats as the user
    /// leaving.
    /// </summary>
    public void Leave() => _socket.Abort();

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            // A message can arrive in several frames; bytes accumulate until EndOfMessage, then
            // the whole text is parsed and the stream reset. The loop ends once the socket is no
            // longer open.
            var result = await _socket.ReceiveAsync(buffer, default);
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            lock (_received)
                _received.Add(JsonDocument.Parse(text.ToArray()).RootElement);
            text.SetLength(0);
        }
    }
}
