/*
 * Checks that marking news read only acknowledges items that need no explicit acknowledgement, and
 * that acknowledgements are kept in the store across a restart.
 */
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class NewsTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task Reading_acknowledges_only_news_that_asks_for_no_acknowledgement_and_acknowledgements_survive_a_restart()
    {
        await using var device = await server.SignedInUserAsync("Nora");
        var client = device.Client;
        var mustConfirm = client.News.First(x => x.RequiresAcknowledgement);
        var plain = client.News.First(x => !x.RequiresAcknowledgement);

        await client.MarkBuzzNewsReadAsync(mustConfirm);
        await client.MarkBuzzNewsReadAsync(plain);
        Assert.True(client.IsUnacknowledged(mustConfirm));
        // Acknowledged keys take the form of the id without dashes, a colon, and the content
        // version.
        Assert.Contains($"{plain.Id:N}:{plain.ContentVersion}", client.AcknowledgedNewsKeys);

        await client.AcknowledgeBuzzNewsAsync(mustConfirm);
        // Reusing the device's store simulates a restart of the same device.
        await using var restarted = server.NewDevice(device.Store);
        await restarted.Client.InitializeAsync();
        Assert.False(restarted.Client.IsUnacknowledged(mustConfirm));
    }
}
