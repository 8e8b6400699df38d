// Stand-in of the Buzz server (not the real server): the in-memory state. Each area keeps its own
// part of this partial class; every access holds Sync.
using System.Security.Cryptography;
using Buzz.Contracts;

namespace Buzz.Server;

public sealed partial class ServerState
{
    public readonly object Sync = new();

    /// <summary>Bearer tokens by value: the user and device each belongs to.</summary>
    private readonly Dictionary<string, (Guid UserId, Guid DeviceId)> tokens = new();

    /// <summary>Every mail the server sent, oldest first; the text goes to the log as well.</summary>
    public List<(string Address, string Text)> Outbox { get; } = new();

    public string IssueToken(Guid userId, Guid deviceId)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (Sync) tokens[token] = (userId, deviceId);
        return token;
    }

    public (Guid UserId, Guid DeviceId)? FindSession(string token)
    {
        lock (Sync) return tokens.TryGetValue(token, out var session) && IsActiveDevice(session.DeviceId) ? session : null;
    }

    public void RevokeTokens(string token)
    {
        lock (Sync) tokens.Remove(token);
    }

    /// <summary>Ends every session that matches, e.g. all of a deleted account's devices.</summary>
    public void RevokeTokens(Func<(Guid UserId, Guid DeviceId), bool> match)
    {
        lock (Sync)
        {
            foreach (var token in tokens.Where(x => match(x.Value)).Select(x => x.Key).ToList()) tokens.Remove(token);
        }
    }

    public void Mail(string address, string text)
    {
        lock (Sync) Outbox.Add((address, text));
        Console.WriteLine($"MAIL {address}: {text}");
    }

    public Dictionary<Guid, User> Users { get; } = new();
    public Dictionary<Guid, Device> Devices { get; } = new();

    public Dictionary<Guid, Conversation> Conversations { get; } = new();

    /// <summary>Pending e-mail verification codes by lower-case address.</summary>
    public Dictionary<string, string> EmailCodes { get; } = new();

    public User? FindUser(string email) =>
        Users.Values.FirstOrDefault(x => string.Equals(x.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public PublicProfileDto Profile(User user) =>
        new(user.Id, user.DisplayName, user.StatusText, user.ProfileImageId, user.PhoneDiscoveryEnabled);

    /// <summary>A conversation as one member sees it; direct chats carry the other member's name.</summary>
    public ConversationDto ToDto(Conversation conversation, Guid forUserId)
    {
        var title = conversation.Kind == ConversationKind.Direct
            ? conversation.Members.Where(x => x != forUserId).Select(x => Users.TryGetValue(x, out var peer) ? peer.DisplayName : null).FirstOrDefault() ?? conversation.Title
            : conversation.Title;
        return new ConversationDto(conversation.Id, title, conversation.AvatarMediaId, UnreadCount(conversation.Id, forUserId), null, conversation.LastActivityUtc,
            conversation.IsGroup, conversation.CommunityId, conversation.Kind, conversation.Description);
    }

    public bool IsActiveDevice(Guid deviceId) => Devices.TryGetValue(deviceId, out var device) && !device.Revoked;

    /// <summary>A six-digit code for mails.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}

public sealed class User
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Email { get; set; }
    public required string DisplayName { get; set; }
    public required string PasswordHash { get; set; }
    public bool EmailVerified { get; set; }
    public bool Deactivated { get; set; }
    public string StatusText { get; set; } = "";
    public Guid? ProfileImageId { get; set; }
    public string? PhoneNumber { get; set; }
    public bool PhoneDiscoveryEnabled { get; set; }
}

/// <summary>
/// PublicKey is the device's ECDH identity key (SPKI, base64) that messages are encrypted to;
/// SigningPublicKey its ECDSA key that signs pairing grants and sync events.
/// </summary>
public sealed class Device
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string Name { get; set; }
    public required string Platform { get; set; }
    public required string PublicKey { get; set; }
    public string? SigningPublicKey { get; set; }
    public DateTimeOffset RegisteredUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool Approved { get; set; }
    public bool Revoked { get; set; }
    public DateTimeOffset? RevokedUtc { get; set; }
    public string? PushToken { get; set; }
    public byte[]? SignedGrant { get; set; }
}

public sealed class Conversation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Title { get; set; }
    public ConversationKind Kind { get; set; }
    public bool IsGroup { get; set; }
    public Guid? CommunityId { get; set; }
    public string? Description { get; set; }
    public Guid? AvatarMediaId { get; set; }
    public required Guid CreatorUserId { get; init; }
    public HashSet<Guid> Members { get; } = new();
    public DateTimeOffset? LastActivityUtc { get; set; }
}
