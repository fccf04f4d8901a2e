using Indigo.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Indigo.Tests;

public class TopUpTests
{
    /// <summary>A signed-up customer whose window shows the top-up page.</summary>
    private static async Task<(Harness, TopUpPage)> TopUpPageAsync()
    {
        var harness = await Harness.StartAsync("Cora");
        // The page is resolved from the app's services and shown by assigning the window's page.
        var page = await harness.Ui(() => (TopUpPage)(harness.Host.Window.Page = harness.Host.Services.GetRequiredService<TopUpPage>()));
        return (harness, page);
    }

    private static async Task PayWithBitcoinAsync(Harness harness, TopUpPage page)
    {
        await harness.Ui(() => Harness.Click(page, "$25"));
        await harness.Ui(() => Harness.Click(page, "Bitcoin"));
        await harness.Ui(() => Harness.Click(page, "Continue"));
        // The address fills in once the server's top-up intent comes back.
        await harness.Until(() => page.CryptoAddress != "");
    }

    [Fact]
    public async Task PresetAndBitcoin_ShowStatusAndAddress_CopyPutsItOnTheClipboard()
    {
        var (harness, page) = await TopUpPageAsync();
        await PayWithBitcoinAsync(harness, page);

        Assert.Equal("Waiting for your payment of $25.00 by Bitcoin", await harness.Ui(() => page.TopUpStatusText));
        Assert.StartsWith("bc1q", await harness.Ui(() => page.CryptoAddress));
        await harness.Ui(() => Harness.Click(page, "Copy"));
        // The host's clipboard receives the address shown.
        Assert.Equal(page.CryptoAddress, await harness.Host.Clipboard.GetTextAsync());
    }

    [Fact]
    public async Task IvePaid_ReportsPendingUntilTheIntentIsPaid()
    {
        var (harness, page) = await TopUpPageAsync();
        TopUpIntent? created = null;
        decimal balance = 0;
        // These handlers record the intent and the pushed balance for the checks below.
        harness.Ws.TopUpCreated += intent => created = intent;
        harness.Ws.ProfileReceived += profile => balance = profile.Balance;
        await PayWithBitcoinAsync(harness, page);

        await harness.Ui(() => Harness.Click(page, "I've paid"));
        // Before the server marks the intent paid, the check reports it as not received.
        await harness.Until(() => page.TopUpStatusText == "Payment not received yet");
        await harness.Server.MarkTopUpPaid(created!.Id);
        await harness.Ui(() => Harness.Click(page, "I've paid"));
        // Once paid, the same button reports the amount added and a profile push brings the
        // balance to 25.
        await harness.Until(() => page.TopUpStatusText == "$25.00 added to your balance" && balance == 25);
    }

    [Fact]
    public async Task AmountOutOfRange_LeavesTheHintAndSendsNothing()
    {
        var (harness, page) = await TopUpPageAsync();
        var amounts = new List<decimal>();
        harness.Ws.TopUpCreated += intent => amounts.Add(intent.Amount);

        // Empty, just under $5 and over $500 each leave the hint and create no intent.
        foreach (var amount in new[] { "", "4.99", "501" })
        {
            await harness.Ui(() => page.AmountText = amount);
            await harness.Ui(() => Harness.Click(page, "Continue"));
            await harness.Until(() => page.AmountHint == "Enter an amount from $5 to $500");
        }
        await harness.Ui(() => page.AmountText = "5");
        await harness.Ui(() => Harness.Click(page, "Continue"));
        await harness.Until(() => amounts.Count > 0);
        // Only the $5 attempt produced an intent, so none of the rejected amounts created one.
        Assert.Equal(new[] { 5m }, amounts);
    }
}
