/*
 * Checks server rules with its clock pinned: a request expires 60 s after it is made, and a
 * session charges each started minute at the advisor's rate without taking the customer below
 * zero.
 */
using Xunit;

namespace Indigo.Tests;

public class ServerRulesTests
{
    [Fact]
    public async Task Requests_Expire_AndSessions_ChargeEachStartedMinute_NotBelowZero()
    {
        var server = await Harness.StartServerAsync();
        var start = DateTimeOffset.UtcNow;
        server.Now = () => start;
        var advisor = await Peer.SignUpAsync(server, "Ann", 2);
        var customer = await Peer.SignUpAsync(server, "Cora");
        await customer.TopUpAsync(server, 5);

        await customer.SendAsync(new { type = "requestSession", extension = "1001" });
        await advisor.WaitForAsync("requests", m => m.GetProperty("incoming").GetArrayLength() == 1);
        // At exactly 60 s the first request counts as expired; a refresh makes the server push the
        // advisor's emptied list.
        server.Now = () => start.AddSeconds(60);
        await customer.SendAsync(new { type = "refresh" });
        await advisor.WaitForAsync("requests", m => m.GetProperty("incoming").GetArrayLength() == 0);

        await customer.SendAsync(new { type = "requestSession", extension = "1001" });
        await advisor.WaitForAsync("requests", m => m.GetProperty("incoming").GetArrayLength() == 1
            && m.GetProperty("incoming")[0].GetProperty("expiresAt").GetDateTimeOffset() > start.AddSeconds(60));
        // The advisor requesting the waiting customer's extension starts the session.
        await advisor.SendAsync(new { type = "requestSession", extension = "1002" });
        await advisor.WaitForAsync("profile", m => m.GetProperty("sessionWith").GetString() == "Cora");
        // 121 s is three started minutes, $6 at $2, but Cora holds only $5, so Ann earns $5.
        server.Now = () => start.AddSeconds(60 + 121);
        customer.Leave();
        var profile = await advisor.WaitForAsync("profile", m => m.GetProperty("balance").GetDecimal() > 0);
        Assert.Equal(5, profile.GetProperty("balance").GetDecimal());
    }
}
