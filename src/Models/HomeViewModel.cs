/*
 * Keeps both home pages in step with the server. The constructor subscribes to the WebSocket
 * service's profile, endpoint, request and error events and fires a first refresh. Each handler
 * copies the pushed data into fields or observable collections, then raises one notification that
 * covers every property. Outgoing actions go through TrySendAsync, which clears the last error,
 * sends, and turns a closed-link or socket failure into SessionRequestError instead of an
 * exception. Status texts and colors are computed on read, so they stay right as long as Changed
 * runs after each update. Readiness comes from the permission service, not from the server.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Indigo.Converters;
using Indigo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Indigo.Models;

/// <summary>
/// What both home pages show: the other side's endpoints, session requests, the user's own
/// status and balance, and session readiness. Every server push updates it.
/// </summary>
public class HomeViewModel : INotifyPropertyChanged
{
    private readonly WebsocketService _ws;
    private readonly IPermissionService _permissions;
    /// <summary>
    /// The user's own endpoint from the last profile push. It is null until that first push, so the
    /// status text is empty and the color gray.
    /// </summary>
    private EndpointViewModel? _me;
    /// <summary>
    /// Name of the session partner from the last profile push; null while not in a session.
    /// </summary>
    private string? _sessionWith;

    public HomeViewModel(WebsocketService ws, IPermissionService permissions)
    {
        _ws = ws;
        _permissions = permissions;
        RefreshCommand = new Command(async () => await RefreshAsync());
        ws.ProfileReceived += OnProfile;
        ws.EndpointsReceived += OnEndpoints;
        ws.RequestsReceived += OnRequests;
        ws.ErrorReceived += ShowError;
        // The first refresh is not awaited. If the link is not open yet, the send fails into
        // SessionRequestError through TrySendAsync.
        RefreshCommand.Execute(null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<EndpointViewModel> ConnectedEndpoints { get; } = new();
    public ObservableCollection<SessionRequestViewModel> IncomingSessionRequests { get; } = new();
    public ObservableCollection<SessionRequestViewModel> OutgoingSessionRequests { get; } = new();
    public bool HasIncomingRequests => IncomingSessionRequests.Count > 0;
    public bool HasOutgoingRequest => OutgoingSessionRequests.Count > 0;

    public decimal AvailableBalance { get; private set; }
    public string MyBalanceText => Money.Format(AvailableBalance);
    public string MyEndpointStatus => _me?.StatusText ?? "";
    public Color MyEndpointStatusColor => _me?.StatusColor ?? Colors.Gray;

    /// <summary>
    /// A running session wins over a pending outgoing request. Of the outgoing requests, only the
    /// first one's name is shown.
    /// </summary>
    public string MySessionStatusText =>
        _sessionWith != null ? $"In a session with {_sessionWith}"
        : HasOutgoingRequest ? $"Waiting for {OutgoingSessionRequests[0].CounterpartyName} to answer"
        : "No session";
    public Color MySessionStatusColor =>
        _sessionWith != null ? Colors.Lime : HasOutgoingRequest ? Colors.Orange : Colors.Gray;

    public bool IsBusy { get; set; }
    public ICommand RefreshCommand { get; }
    public string EmptyText => "Nobody is online right now.";

    public string SessionRequestError { get; private set; } = "";
    public bool HasSessionRequestError => SessionRequestError.Length > 0;

    public string ReadinessText { get; private set; } = "Review your microphone and notifications before a session.";
    public bool IsSessionEligible { get; private set; }

    public async Task RefreshAsync()
    {
        // On success IsBusy stays true until the next endpoints push clears it, so the busy state
        // lasts until the server answers. Only a failed send clears it here. TrySendAsync's own
        // Changed call is what shows the true value.
        IsBusy = true;
        if (!await TrySendAsync(_ws.RefreshAsync))
        {
            IsBusy = false;
            Changed();
        }
    }

    /// <summary>A customer asks an advisor; an advisor starts the session a customer asked for.</summary>
    public Task RequestSessionAsync(string extension) => TrySendAsync(() => _ws.RequestSessionAsync(extension));

    public async Task RespondAsync(SessionRequestViewModel request, bool accept)
    {
        // The card's buttons are off while the answer is sent. They come back only on a failed
        // send, because a success is followed by fresh request lists from the server.
        request.IsNotResponding = false;
        if (!await TrySendAsync(() => _ws.RespondSessionAsync(request.Id, accept)))
            request.IsNotResponding = true;
    }

    /// <summary>Sessions need the microphone; a denied microphone can only be allowed in settings.</summary>
    public async Task ReviewReadinessAsync()
    {
        var microphone = await _permissions.EnsureMicrophoneAsync();
        var notifications = await _permissions.EnsureNotificationsAsync();
        // Only the microphone decides eligibility; missing notifications change just the text. For
        // example, microphone Granted with notifications Denied gives "Allow notifications to be
        // ready for sessions."
        IsSessionEligible = microphone == PermissionStatus.Granted;
        var missing = new List<string>();
        if (!IsSessionEligible)
            missing.Add("microphone access");
        if (notifications != PermissionStatus.Granted)
            missing.Add("notifications");
        ReadinessText = missing.Count == 0 ? "Ready for sessions." : $"Allow {string.Join(" and ", missing)} to be ready for sessions.";
        Changed();
        // Only Denied opens the settings. Other non-granted statuses just leave the reminder text.
        if (microphone == PermissionStatus.Denied)
            _permissions.OpenAppSettings();
    }

    private async Task<bool> TrySendAsync(Func<Task> send)
    {
        // The old error is cleared and announced before the send, so a stale message disappears
        // even while the send is pending.
        SessionRequestError = "";
        Changed();
        try
        {
            await send();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            // Only a closed link (the service's InvalidOperationException) or a socket failure
            // becomes a shown error. Any other exception still reaches the caller.
            ShowError(ex.Message);
            return false;
        }
    }

    private void ShowError(string message)
    {
        SessionRequestError = message;
        Changed();
    }

    private void OnProfile(ServerMessage message)
    {
        // A profile push replaces the own status, the balance and the session partner together.
        _me = message.Me;
        AvailableBalance = message.Balance;
        _sessionWith = message.SessionWith;
        Changed();
    }

    private void OnEndpoints(List<EndpointViewModel> items)
    {
        Replace(ConnectedEndpoints, items);
        // Endpoint lists are what answer a refresh, so they end the busy state.
        IsBusy = false;
        Changed();
    }

    private void OnRequests(ServerMessage message)
    {
        foreach (var list in new[] { message.Incoming, message.Outgoing })
        {
            // Picks the soonest-expiring request of each list for highlighting; on ties the
            // earliest in the list wins. An empty list gives null, so nothing is highlighted.
            var first = list.MinBy(r => r.ExpiresAt);
            foreach (var request in list)
            {
                // Seconds round up and never drop below zero. For example, 12.3 s left reads
                // "Expires in 13 s" and an expired request reads "Expires in 0 s". The text is
                // fixed at this push and does not count down.
                request.RemainingText = $"Expires in {Math.Max(0, (int)Math.Ceiling((request.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds))} s";
                request.IsHighlighted = request == first;
            }
        }
        Replace(IncomingSessionRequests, message.Incoming);
        Replace(OutgoingSessionRequests, message.Outgoing);
        Changed();
    }

    private static void Replace<T>(ObservableCollection<T> target, List<T> items)
    {
        // Clearing and refilling keeps the collection instance the bindings hold. This costs one
        // reset plus one add notification per item.
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>Most values follow from one another, so every binding reads them again.</summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
