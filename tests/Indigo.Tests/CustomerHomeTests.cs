/*
 * Drives the customer home page, signed up as Cora, with advisor Ann at $2.50 a minute on a Peer
 * socket. It covers advisor cards and the balance needed to request a session, outgoing requests
 * and refusals, pull-to-refresh, the permission review, the session summary as the server pushes
 * profile changes, and the three converters behind the cards' text and button state. Ann signs up
 * after the app's user, so her card shows extension 1002.
 */
using System.Globalization;
using Indigo.Converters;
using Indigo.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Xunit;

namespace Indigo.Tests;

public class CustomerHomeTests
{
    private static async Task<(Harness, Peer)> CustomerWithAdvisorAsync()
    {
        var harness = await Harness.StartAsync("Cora");
        var advisor = await Peer.SignUpAsync(harness.Server, "Ann", 2.5m);
        // The refresh command fetches the endpoint list again so Ann's card appears.
        await harness.Ui(() => harness.Model.RefreshCommand.Execute(null));
        await harness.Until(() => harness.Model.ConnectedEndpoints.Count == 1);
        return (harness, advisor);
    }

    /// <summary>Ready for sessions, with $10.00 paid in.</summary>
    private static async Task<(Harness, Peer)> FundedCustomerWithAdvisorAsync()
    {
        var (harness, advisor) = await CustomerWithAdvisorAsync();
        // Review with the host's default permissions makes Cora eligible, which the request button
        // also needs.
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));
        // Pays $10.00 through the app's own socket.
        await harness.TopUpAsync(10);
        await harness.Until(() => harness.Model.MyBalanceText == "$10.00");
        return (harness, advisor);
    }

    private static View AdvisorCard(Harness harness) =>
        Harness.Card(harness.Page.FindByName<CollectionView>("EndpointsListView"), harness.Model.ConnectedEndpoints[0]);

    [Fact]
    public async Task AdvisorsOnline_ShowAsCards_AndRequestNeedsBalance()
    {
        var (harness, _) = await CustomerWithAdvisorAsync();
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));

        var card = await harness.Ui(() => AdvisorCard(harness));
        var texts = await harness.Ui(() => Harness.Texts(card));
        // With no balance the card asks for the full $2.50 rate to be topped up and its button
        // stays disabled.
        foreach (var expected in new[] { "Ann", "About Ann", "Extension 1002", "Not in use", "Advisor", "$2.50/min", "Top up $2.50 to start a session" })
            Assert.Contains(expected, texts);
        Assert.False(await harness.Ui(() => Harness.All<Button>(card).Single().IsEnabled));

        // Calling the model directly bypasses the disabled button; the request is still refused
        // because the balance is below the rate.
        await harness.Ui(() => harness.Model.RequestSessionAsync("1002"));
        await harness.Until(() => harness.Model.SessionRequestError.Contains("balance is below"));
    }

    [Fact]
    public async Task RequestWithBalance_ShowsOutgoingCardAndWaits_RefusalShowsError()
    {
        var (harness, _) = await FundedCustomerWithAdvisorAsync();
        var card = await harness.Ui(() => AdvisorCard(harness));
        // $10.00 at $2.50 a minute covers 4 minutes.
        Assert.Contains("Your balance covers 4 min", await harness.Ui(() => Harness.Texts(card)));
        Assert.True(await harness.Ui(() => Harness.All<Button>(card).Single().IsEnabled));

        await harness.Ui(() => Harness.Click(card, "Request a session"));
        await harness.Until(() => harness.Model.HasOutgoingRequest);
        // The outgoing request list is the page's first CollectionView.
        var outgoing = await harness.Ui(() => Harness.Texts(Harness.Card(
            Harness.All<CollectionView>(harness.Page).First(), harness.Model.OutgoingSessionRequests[0])));
        Assert.Matches(@"^Ann \| Expires in (5\d|60) s$", outgoing);
        Assert.Equal("Waiting for Ann to answer", await harness.Ui(() => harness.Model.MySessionStatusText));
        // While a request waits, the advisor's card button is disabled again.
        Assert.False(await harness.Ui(() => Harness.All<Button>(AdvisorCard(harness)).Single().IsEnabled));

        // No one holds extension 1099, so the refusal shows as an error.
        await harness.Ui(() => harness.Model.RequestSessionAsync("1099"));
        await harness.Until(() => harness.Model.HasSessionRequestError);
        Assert.Equal("That advisor is not online.", await harness.Ui(() => harness.Model.SessionRequestError));
    }

    [Fact]
    public async Task PullToRefresh_RunsTheCommandAndStops()
    {
        var (harness, _) = await CustomerWithAdvisorAsync();
        var refreshView = await harness.Ui(() => Harness.All<RefreshView>(harness.Page).Single());

        // As on the advisor page, the command runs at once and the spinner stops when IsBusy
        // clears.
        Assert.True(await harness.Ui(() => (refreshView.IsRefreshing = true) && harness.Model.IsBusy));
        await harness.Until(() => !harness.Model.IsBusy && !refreshView.IsRefreshing);
    }

    [Fact]
    public async Task Review_GrantedMakesEligible_DeniedSaysWhatIsMissingAndOpensSettings()
    {
        var harness = await Harness.StartAsync("Cora");
        // A fresh sign-up is not eligible until the permissions have been reviewed.
        Assert.False(harness.Model.IsSessionEligible);

        await harness.Ui(() => Harness.Click(harness.Page, "Review"));
        await harness.Until(() => harness.Model.IsSessionEligible);
        Assert.Equal("Ready for sessions.", await harness.Ui(() => harness.Model.ReadinessText));

        // Denying both permissions names both in one sentence, and settings are opened once.
        harness.Host.Permissions.Microphone = PermissionStatus.Denied;
        harness.Host.Permissions.Notifications = PermissionStatus.Denied;
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));
        await harness.Until(() => !harness.Model.IsSessionEligible);
        Assert.Equal("Allow microphone access and notifications to be ready for sessions.", await harness.Ui(() => harness.Model.ReadinessText));
        Assert.Equal(1, harness.Host.Permissions.SettingsOpened);
    }

    [Fact]
    public async Task Summary_FollowsTheServersPushes()
    {
        var (harness, advisor) = await FundedCustomerWithAdvisorAsync();
        Assert.Equal("No session", await harness.Ui(() => harness.Model.MySessionStatusText));

        await harness.Ui(() => harness.Model.RequestSessionAsync("1002"));
        // Ann accepts as an advisor would, answering with the request's id.
        var request = await advisor.WaitForAsync("requests", m => m.GetProperty("incoming").GetArrayLength() == 1);
        await advisor.SendAsync(new { type = "respondSession", requestId = request.GetProperty("incoming")[0].GetProperty("id").GetString(), accept = true });
        await harness.Until(() => harness.Model.MySessionStatusText == "In a session with Ann");

        advisor.Leave();
        // Ann leaving ends the session and charges one started minute: $10.00 − $2.50 leaves
        // $7.50.
        await harness.Until(() => harness.Model.MyBalanceText == "$7.50" && harness.Model.MySessionStatusText == "No session");
    }

    [Fact]
    public void Converters_FollowTheRules()
    {
        // The values are balance, rate, whether the advisor can be requested and whether the user
        // is eligible; a start passes with 2.50 against 2.50 and fails with 2.49, or when either
        // flag is false.
        var minBalance = new MinBalanceForSessionConverter();
        bool CanStart(decimal balance, decimal rate, bool requestable, bool eligible) =>
            (bool)minBalance.Convert(new object[] { balance, rate, requestable, eligible }, typeof(bool), null, CultureInfo.InvariantCulture)!;
        Assert.True(CanStart(2.5m, 2.5m, true, true));
        Assert.False(CanStart(2.49m, 2.5m, true, true));
        Assert.False(CanStart(10m, 2.5m, false, true));
        Assert.False(CanStart(10m, 2.5m, true, false));

        var funding = new SessionFundingMessageConverter();
        string Funding(decimal balance, decimal rate) =>
            (string)funding.Convert(new object[] { balance, rate }, typeof(string), null, CultureInfo.InvariantCulture)!;
        // Minutes round down: 7.99 / 2.50 is 3.196, so 3 min; below the rate the message asks for
        // the difference, 2.50 − 1.25 = 1.25; a zero rate gives an empty message.
        Assert.Equal("Your balance covers 3 min", Funding(7.99m, 2.5m));
        Assert.Equal("Top up $1.25 to start a session", Funding(1.25m, 2.5m));
        Assert.Equal("", Funding(10m, 0m));

        // The rate text keeps the dollar sign and a decimal point under de-DE, so it ignores the
        // culture passed in.
        Assert.Equal("$2.50/min", new RatePerMinuteConverter().Convert(2.5m, typeof(string), null, CultureInfo.GetCultureInfo("de-DE")));
    }
}
