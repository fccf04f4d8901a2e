/*
 * Signup screen that checks the name and, for advisors, a positive per-minute rate, then sends the
 * signup over the WebSocket service. The reply does not come back from the send call: it arrives
 * as a profile or error event. The first profile switches the window to the home page for that
 * role.
 */
using System.Globalization;
using System.Net.WebSockets;
using Indigo.Models;
using Indigo.Services;

namespace Indigo;

public partial class SignupPage : ContentPage
{
    /// <summary>
    /// Set only by the constructor that takes the service; the parameterless constructor leaves it
    /// unset.
    /// </summary>
    private readonly WebsocketService _ws = null!;

    public SignupPage() => InitializeComponent();

    public SignupPage(WebsocketService ws)
    {
        InitializeComponent();
        _ws = ws;
        // Subscribed before any signup is sent, so a reply cannot arrive unheard.
        _ws.ProfileReceived += OnProfile;
        _ws.ErrorReceived += OnError;
    }

    private async void OnSignupClicked(object sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim() ?? "";
        var isAdvisor = AdvisorSwitch.IsToggled;
        decimal rate = 0;
        // && binds tighter than ||, so the rate is parsed and checked only when the advisor switch
        // is on; "1.5" passes, while "0" or an empty entry fails.
        if (name.Length == 0 || isAdvisor
            && !(decimal.TryParse(RateEntry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out rate) && rate > 0))
        {
            // A missing name is reported before a bad rate.
            ErrorLabel.Text = name.Length == 0 ? "Enter your name." : "Enter a rate per minute above zero.";
            return;
        }
        ErrorLabel.Text = "";
        try
        {
            await _ws.SignupAsync(name, BioEntry.Text ?? "", isAdvisor, rate);
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
            // Only these two exception types are shown on the label; any other escapes this async
            // void handler.
            OnError(ex.Message);
        }
    }

    /// <summary>The first profile is the answer to signing up: the window moves on to the home page of the role.</summary>
    private void OnProfile(ServerMessage message)
    {
        // Unsubscribing first keeps later profile messages from replacing the page again.
        _ws.ProfileReceived -= OnProfile;
        _ws.ErrorReceived -= OnError;
        var services = IPlatformApplication.Current!.Services;
        Window.Page = message.Me!.IsAdvisor
            ? services.GetRequiredService<AdvisorHomePage>()
            : services.GetRequiredService<CustomerHomePage>();
    }

    private void OnError(string message) => ErrorLabel.Text = message;
}
