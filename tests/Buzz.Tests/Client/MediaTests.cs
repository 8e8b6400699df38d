/*
 * Sends a random 40,000-byte image from one user to another. It checks that the server's stored
 * copy does not contain the plain bytes, that the receiver's download decrypts back to the
 * original, and that a payload with an altered tag is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Buzz.Tests.Support;

namespace Buzz.Tests.Client;

public class MediaTests(BuzzServerFixture server) : IClassFixture<BuzzServerFixture>
{
    [Fact]
    public async Task An_image_travels_encrypted_and_only_an_authentic_one_is_handed_out()
    {
        await using var anna = await server.SignedInUserAsync("Anna");
        await using var ben = await server.SignedInUserAsync("Ben");
        var conversationId = await anna.Client.CreateConversationAsync(ben.Client.Auth!.UserId);
        var image = RandomNumberGenerator.GetBytes(40_000);

        // The arrival is subscribed before sending, so a MessageAvailable raised during the send
        // is not missed.
        var arrival = MessageTests.Arrival(ben.Client);
        await anna.Client.SendMediaAsync(conversationId, new CapturedMedia("bild.png", "image/png", new MemoryStream(image)), MessageType.Image);
        await arrival;
        var record = Assert.Single(await ben.Client.LoadMessagesAsync(conversationId));
        Assert.Equal(MessageType.Image, record.Type);
        var payload = JsonSerializer.Deserialize<MediaMessagePayload>(record.PlainText)!;
        // IndexOf returns -1 only when the image's first 32 bytes appear nowhere in the stored
        // content. The server state is read under its Sync lock.
        lock (server.State.Sync) Assert.Equal(-1, server.State.Media[payload.MediaId].Content.AsSpan().IndexOf(image.AsSpan(0, 32)));

        await using var plain = await ben.Client.DownloadDecryptedMediaAsync(payload);
        Assert.Equal(image, ((MemoryStream)plain).ToArray());
        // Replacing MediaTag with a different 16-byte value must make authentication fail, so no
        // unchecked plaintext is returned.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => ben.Client.DownloadDecryptedMediaAsync(payload with { MediaTag = Convert.ToBase64String(new byte[16]) }));
    }
}
