/*
 * Checks start and sign-up: the sign-up page and connection on launch, landing on the customer or
 * advisor home page, and the errors for a missing name, a missing rate and a lost server
 * connection, none of which creates an account.
 */
using Microsoft.Maui.Controls;
using Xunit;

namespace Indigo.Tests;

public class StartAndSignupTests
{
    [Fact]
    public async Task Start_ShowsSignupPageAndConnects()
    {
        var harness = await Harness.StartAsync();

        Assert.IsType<SignupPage>(harness.Page);
        Assert.True(harness.Ws.IsConnected);
    }

    [Fact]
    public async Task SignUp_LandsOnTheHomePageOfTheRole()
    {
        var customer = await Harness.StartAsync("Cora");
        Assert.IsType<CustomerHomePage>(customer.Page);

        var advisor = await Harness.StartAsync("Abe", "2.50");
        Assert.IsType<AdvisorHomePage>(advisor.Page);
    }

    [Fact]
    public async Task SignUp_Mistakes_ShowErrorAndCreateNoAccount()
    {
        var harness = await Harness.StartAsync();
        string Error() => harness.Page.FindByName<Label>("ErrorLabel").Text;

        // With nothing filled in, the name is checked first.
        await harness.Ui(() => Harness.Click(harness.Page, "Sign up"));
        Assert.Equal("Enter your name.", await harness.Ui(Error));
        await harness.Ui(() =>
        {
            harness.Page.FindByName<Entry>("NameEntry").Text = "Abe";
            harness.Page.FindByName<Switch>("AdvisorSwitch").IsToggled = true;
            Harness.Click(harness.Page, "Sign up");
        });
        Assert.Equal("Enter a rate per minute above zero.", await harness.Ui(Error));

        // The peer gets 1001 and sees no endpoints, so neither failed attempt created an account.
        var peer = await Peer.SignUpAsync(harness.Server, "Ann", 2);
        var profile = await peer.WaitForAsync("profile");
        Assert.Equal("1001", profile.GetProperty("me").GetProperty("extensionNumber").GetString());
        Assert.Empty((await peer.WaitForAsync("endpoints")).GetProperty("items").EnumerateArray());

        // With the server stopped, sign-up shows an error and the page stays.
        await harness.Server.StopAsync();
        await harness.Ui(() => harness.Page.FindByName<Entry>("RateEntry").Text = "2");
        // Waits for the app to notice the closed socket, so the click meets a disconnected
        // service.
        await harness.Until(() => !harness.Ws.IsConnected);
        await harness.Ui(() => Harness.Click(harness.Page, "Sign up"));
        await harness.Until(() => Error() != "");
        Assert.IsType<SignupPage>(harness.Page);
    }
}
