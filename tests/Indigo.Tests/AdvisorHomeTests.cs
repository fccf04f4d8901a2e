/*
 * Drives the advisor home page in the running app against the backend server, with other users as
 * Peer sockets. It checks the customer and request cards that the page's templates build,
 * accepting and declining requests, the advisor's status and earnings across a session, and the
 * permission review and pull-to-refresh. Abe signs up first and takes extension 1001, so
 * customers' requests address 1001 and Cora shows as 1002.
 */
using Indigo.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Xunit;

namespace Indigo.Tests;

public class AdvisorHomeTests
{
    /// <summary>The app's advisor (rate $2.00) and a customer who has asked for a session.</summary>
    private static async Task<(Harness, Peer)> AdvisorWithRequestAsync()
    {
        var harness = await Harness.StartAsync("Abe", "2");
        var customer = await Peer.SignUpAsync(harness.Server, "Cora");
        // The $10 top-up covers the $2.00 rate, so the request that follows is accepted rather
        // than refused for a low balance.
        await customer.TopUpAsync(harness.Server, 10);
        await customer.SendAsync(new { type = "requestSession", extension = "1001" });
        // Polls the model on the UI thread until the server's push of the new request has arrived.
        await harness.Until(() => harness.Model.IncomingSessionRequests.Count == 1);
        return (harness, customer);
    }

    /// <summary>
    /// Instantiates the list's item template for the request at that index and binds it, outside
    /// the list itself.
    /// </summary>
    private static View RequestCard(Harness harness, int index) => Harness.Card(
        harness.Page.FindByName<CollectionView>("IncomingRequestsView"), harness.Model.IncomingSessionRequests[index]);

    private static View CustomerCard(Harness harness, string name) => Harness.Card(
        harness.Page.FindByName<CollectionView>("EndpointsListView"), harness.Model.ConnectedEndpoints.Single(e => e.DisplayName == name));

    [Fact]
    public async Task CustomersShowAsCards_RequestsShowRemainingTime_FirstToExpireHighlighted()
    {
        var (harness, _) = await AdvisorWithRequestAsync();
        // Moves only the server's clock 10 s ahead, so Dan's request expires about 10 s after
        // Cora's; the app's clock is unchanged, which is why Dan's remaining time reads 60 to 70
        // s.
        harness.Server.Now = () => DateTimeOffset.UtcNow.AddSeconds(10);
        var later = await Peer.SignUpAsync(harness.Server, "Dan");
        await later.TopUpAsync(harness.Server, 10);
        await later.SendAsync(new { type = "requestSession", extension = "1001" });
        await harness.Until(() => harness.Model.IncomingSessionRequests.Count == 2);
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));

        // Texts joins every label with " | ", so each Contains checks one label's text as a
        // substring of the whole.
        var texts = await harness.Ui(() => Harness.Texts(CustomerCard(harness, "Cora")));
        foreach (var expected in new[] { "Cora", "About Cora", "Extension 1002", "Not in use", "Customer" })
            Assert.Contains(expected, texts);
        Assert.True(await harness.Ui(() => Harness.All<Button>(CustomerCard(harness, "Cora")).Single().IsEnabled));
        var requests = await harness.Ui(() => harness.Model.IncomingSessionRequests.ToList());
        // Only Cora's request, the one that expires first, is highlighted.
        Assert.Equal(new[] { true, false }, requests.Select(r => r.IsHighlighted));
        // The ranges allow for seconds passing between the request and this check.
        Assert.Matches(@"^Cora \| Expires in (5\d|60) s$", await harness.Ui(() => Harness.Texts(RequestCard(harness, 0))));
        Assert.Matches(@"^Dan \| Expires in (6\d|70) s$", await harness.Ui(() => Harness.Texts(RequestCard(harness, 1))));
    }

    [Fact]
    public async Task Accept_StartsTheSession_Decline_TellsTheCustomer()
    {
        var (harness, customer) = await AdvisorWithRequestAsync();
        // Declining reaches the customer as an error message naming the advisor, and the request
        // leaves the list.
        await harness.Ui(() => Harness.Click(RequestCard(harness, 0), "Decline"));
        await customer.WaitForAsync("error", m => m.GetProperty("message").GetString() == "Abe declined your request.");
        await harness.Until(() => !harness.Model.HasIncomingRequests);

        // After a decline the same customer can ask again.
        await customer.SendAsync(new { type = "requestSession", extension = "1001" });
        await harness.Until(() => harness.Model.HasIncomingRequests);
        var card = await harness.Ui(() => RequestCard(harness, 0));
        await harness.Ui(() => Harness.Click(card, "Accept"));
        // The card built before the click is checked right away, without waiting for the server,
        // so its buttons must go disabled as soon as Accept is pressed.
        Assert.False(await harness.Ui(() => Harness.All<Button>(card).Any(b => b.IsEnabled)));
        await harness.Until(() => harness.Model.MyEndpointStatus == "In use");
        await customer.WaitForAsync("profile", m => m.GetProperty("sessionWith").GetString() == "Abe");
    }

    [Fact]
    public async Task StartASession_OnTheCardOfACustomerWhoAsked_AcceptsTheRequest()
    {
        var (harness, customer) = await AdvisorWithRequestAsync();
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));

        // Pressing Start a session on the card of a customer who has a pending request accepts it,
        // so the customer's profile reports the session with Abe.
        await harness.Ui(() => Harness.Click(CustomerCard(harness, "Cora"), "Start a session"));
        await customer.WaitForAsync("profile", m => m.GetProperty("sessionWith").GetString() == "Abe");
    }

    [Fact]
    public async Task StatusAndEarnings_FollowTheSession()
    {
        var (harness, customer) = await AdvisorWithRequestAsync();
        Assert.Equal("Online", await harness.Ui(() => harness.Model.MyEndpointStatus));
        // Answers through the model directly rather than through a card button.
        await harness.Ui(() => harness.Model.RespondAsync(harness.Model.IncomingSessionRequests[0], true));
        await harness.Until(() => harness.Model.MyEndpointStatus == "In use");

        // Aborting the socket ends the session; Abe earns $2.00, one started minute at $2.00, and
        // goes back to Online.
        customer.Leave();
        await harness.Until(() => harness.Model.MyBalanceText == "$2.00" && harness.Model.MyEndpointStatus == "Online");
    }

    [Fact]
    public async Task ReviewAndRefresh_WorkOnTheAdvisorPage()
    {
        var harness = await Harness.StartAsync("Abe", "2");
        // With the microphone denied, Review opens the system settings once and the readiness text
        // names what is missing.
        harness.Host.Permissions.Microphone = PermissionStatus.Denied;
        await harness.Ui(() => Harness.Click(harness.Page, "Review"));
        await harness.Until(() => harness.Host.Permissions.SettingsOpened == 1);
        Assert.Equal("Allow microphone access to be ready for sessions.", await harness.Ui(() => harness.Model.ReadinessText));

        var refreshView = await harness.Ui(() => Harness.All<RefreshView>(harness.Page).Single());
        // Setting IsRefreshing inside the UI call must start the refresh at once, so IsBusy is
        // already true in the same call; the view then stops refreshing once the model is no
        // longer busy.
        Assert.True(await harness.Ui(() => (refreshView.IsRefreshing = true) && harness.Model.IsBusy));
        await harness.Until(() => !harness.Model.IsBusy && !refreshView.IsRefreshing);
    }
}
