using System.ComponentModel;
using System.Runtime.CompilerServices;
using Indigo.Models;
using Indigo.Services;

namespace Indigo;

public partial class TopUpPage : ContentPage, INotifyPropertyChanged
{
    public TopUpPage(WebsocketService ws)
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hides the inherited BindableObject event, so raising this one does not raise the base event.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Inside the setter lambdas the caller name is still the property, so AmountText reports
    /// "AmountText".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Setters may run off the UI thread; the field write, notification and recompute happen later
    /// on the dispatcher, in that order.
    /// </summary>
    public string AmountText { set => Dispatcher.Dispatch(() => { _amountText = value; OnPropertyChanged(); UpdateComputed(); }); }
    public string AmountHint { set => Dispatcher.Dispatch(() => { _amountHint = value; OnPropertyChanged(); }); }
    public string CryptoAddress { set => Dispatcher.Dispatch(() => { _cryptoAddress = value; OnPropertyChanged(); }); }
    public string TopUpStatusText { set => Dispatcher.Dispatch(() => { _topUpStatusText = value; OnPropertyChanged(); }); }

    private void UpdateComputed()
    {
    }

    private void OnPresetClicked(object sender, EventArgs e)
    {
    }

    private void OnMethodClicked(object sender, EventArgs e)
    {
    }

    private async void OnContinueClicked(object sender, EventArgs e)
    {
    }

    private async void OnCopyAddressClicked(object sender, EventArgs e)
    {
    }

    private async void OnIvePaidClicked(object sender, EventArgs e)
    {
    }

    // ── WS events ────────────────────────────────────────────────────────────

    private void OnTopUpCreated(TopUpIntent intent)
    {
    }

    private void OnTopUpStatus(TopUpIntent intent)
    {
    }
}
