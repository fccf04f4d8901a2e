using System.ComponentModel;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Indigo.Converters;
using Indigo.Models;
using Indigo.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Indigo;

public partial class TopUpPage : ContentPage, INotifyPropertyChanged
{
    private readonly WebsocketService _ws;
    private readonly IClipboard _clipboard;
    private string _amountText = "";
    private string _amountHint = "";
    private string _cryptoAddress = "";
    private string _topUpStatusText = "";
    /// <summary>
    /// Holds the enum's default value until a method button is pressed.
    /// </summary>
    private TopUpMethod _method;
    /// <summary>
    /// Stays null until the server reports a created top-up.
    /// </summary>
    private TopUpIntent? _intent;

    public TopUpPage(WebsocketService ws, IClipboard clipboard)
    {
        InitializeComponent();
        _ws = ws;
        _clipboard = clipboard;
        BindingContext = this;
        ws.TopUpCreated += OnTopUpCreated;
        ws.TopUpStatusReceived += OnTopUpStatus;
        UpdateComputed();
    }

    /// <summary>
    /// Declared with new and the interface listed again, so bindings that subscribe through
    /// INotifyPropertyChanged receive this event.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Changing the amount also refreshes the hint, inside the same dispatched action.
    /// </summary>
    public string AmountText { get => _amountText; set => Dispatcher.Dispatch(() => { _amountText = value; OnPropertyChanged(); UpdateComputed(); }); }
    public string AmountHint { get => _amountHint; set => Dispatcher.Dispatch(() => { _amountHint = value; OnPropertyChanged(); }); }
    public string CryptoAddress { get => _cryptoAddress; set => Dispatcher.Dispatch(() => { _cryptoAddress = value; OnPropertyChanged(); }); }
    public string TopUpStatusText { get => _topUpStatusText; set => Dispatcher.Dispatch(() => { _topUpStatusText = value; OnPropertyChanged(); }); }

    /// <summary>Amounts from $5 to $500 are accepted.</summary>
    private decimal? Amount =>
        decimal.TryParse(_amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
        && amount >= 5 && amount <= 500 ? amount : null;

    private void UpdateComputed()
    {
        // A valid amount shows the formatted amount and the method; anything outside 5 to 500 or
        // unparsable shows the range prompt.
        AmountHint = Amount is decimal amount
            ? $"{Money.Format(amount)} by {_method}"
            : "Enter an amount from $5 to $500";
    }

    private void OnPresetClicked(object sender, EventArgs e)
    {
        // The preset button's CommandParameter must be a string.
        AmountText = (string)((Button)sender).CommandParameter;
    }

    private void OnMethodClicked(object sender, EventArgs e)
    {
        // The amount is unchanged, so the hint is recomputed here directly.
        _method = (TopUpMethod)((Button)sender).CommandParameter;
        UpdateComputed();
    }

    private async void OnContinueClicked(object sender, EventArgs e)
    {
        // An invalid amount sends nothing and only refreshes the hint.
        if (Amount is not decimal amount)
        {
            UpdateComputed();
            return;
        }
        // The result arrives later through TopUpCreated, not from this call.
        await SendAsync(() => _ws.CreateTopUpAsync(amount, _method));
    }

    private async void OnCopyAddressClicked(object sender, EventArgs e)
    {
        // Copies an empty string until an intent with an address has arrived.
        await _clipboard.SetTextAsync(_cryptoAddress);
    }

    private async void OnIvePaidClicked(object sender, EventArgs e)
    {
        // Ignored until a top-up has been created.
        if (_intent != null)
            await SendAsync(() => _ws.TopUpStatusAsync(_intent.Id));
    }

    private async Task SendAsync(Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (Exception ex) when (ex is InvalidOperationException or WebSocketException)
        {
            // Send failures are shown in the status line instead of being thrown.
            TopUpStatusText = ex.Message;
        }
    }

    // ── WS events ────────────────────────────────────────────────────────────

    private void OnTopUpCreated(TopUpIntent intent)
    {
        // Kept so the status request can use its Id.
        _intent = intent;
        CryptoAddress = intent.CryptoAddress ?? "";
        TopUpStatusText = $"Waiting for your payment of {Money.Format(intent.Amount)} by {intent.Method}";
    }

    private void OnTopUpStatus(TopUpIntent intent)
    {
        // Only the exact status "paid" counts as paid; any other value reads as not received yet.
        TopUpStatusText = intent.Status == "paid"
            ? $"{Money.Format(intent.Amount)} added to your balance"
            : "Payment not received yet";
    }
}
