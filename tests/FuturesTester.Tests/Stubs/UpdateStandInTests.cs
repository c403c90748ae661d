using System.Text.Json;
using FuturesTester.Web;

namespace FuturesTester.Tests.Stubs;

public class UpdateStandInTests
{
    [Fact]
    public async Task UpdateCheck_RefusesAManifestNotSignedByTheOwner()
    {
        // the update site's manifest is there, offering a newer version, but signed with another key
        using var stub = new StandIn("--coins BTCUSDT --days 1");
        var updates = new UpdateService(Path.Combine(stub.Dir, "home"), "1.2.3", enabled: true, handler: stub.Handler());

        await updates.Check();

        Assert.True(updates.Answered);
        Assert.False(updates.AskSoon);
        using var status = JsonDocument.Parse(JsonSerializer.Serialize(updates.Status()));
        Assert.Equal("idle", status.RootElement.GetProperty("state").GetString());
    }
}
