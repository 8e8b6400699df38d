using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Buzz.Contracts;
using Buzz.Crypto;
using Microsoft.AspNetCore.SignalR.Client;

namespace Buzz.SharedUI.Services;

// Conversations, blocks, end-to-end encrypted messages and media, export, calls and meet guests.
//
// Sessions: one outbound session per remote device (this side initiates) and one inbound session
// per sender device (this side responds), so both sides may start at once. Their store keys are
// derived from the device id ("out:"/"in:"), apart from those of EncryptedWorkspaceService (the raw
// device id, and one derived from the sender's ratchet key). The initiator does not mix in its own
// identity key: the recipient cannot tell the sender cryptographically and relies on the server's
// SenderDeviceId; the safety number is the check out of band. Plaintext is kept only on the devices.
public sealed partial class BuzzClient
{
    /// <summary>How often a queued envelope is tried before a note takes its place and the queue moves on.</summary>
    private const int MaxDecryptAttempts = 3;

    private IReadOnlySet<Guid> archivedConversationIds = new HashSet<Guid>();
    private IReadOnlySet<Guid> blockedUserIds = new HashSet<Guid>();
    private IReadOnlySet<Guid> blockedConversationIds = new HashSet<Guid>();
    private Guid? activeConversationId;

    private readonly SemaphoreSlim drainLock = new(1, 1);

    /// <summary>Serialises the use of ratchet sessions and writes to the local history.</summary>
    private readonly SemaphoreSlim localLock = new(1, 1);

    private readonly Dictionary<Guid, int> failedDecryptions = new();

    public IEnumerable<ConversationDto> VisibleConversations(bool archived = false, bool includeInternal = true) =>
        Conversations.Where(x => archivedConversationIds.Contains(x.Id) == archived
            && (includeInternal || x.CommunityId is null && x.Kind is not (ConversationKind.CommunityGroup or ConversationKind.CommunityChannel)));

    /// <summary>The conversation on screen: it gets no unread mark and no notification. Raises nothing.</summary>
    public void SetActiveConversation(Guid? conversationId) => activeConversationId = conversationId;

    /// <summary>Opens the direct chat with the user, or returns the one there is.</summary>
    public async Task<Guid> CreateConversationAsync(Guid peerUserId) =>
        UpsertConversation(await PostAsync<ConversationDto>("api/conversations", new CreateConversationRequest(peerUserId)));

    public async Task<Guid> CreateGroupConversationAsync(string title, IReadOnlyList<Guid> memberUserIds, string? description = null, Guid? avatarMediaId = null, ConversationKind kind = ConversationKind.Group) =>
        UpsertConversation(await PostAsync<ConversationDto>("api/conversations/groups", new CreateGroupConversationRequest(title, memberUserIds, description, avatarMediaId, kind)));

    public Task<List<ConversationMemberDto>> GetGroupMembersAsync(Guid conversationId) =>
        GetAsync<List<ConversationMemberDto>>($"api/conversations/{conversationId}/members");

    /// <summary>New members get the messages sent from now on: every send asks for the current devices.</summary>
    public Task AddGroupMembersAsync(Guid conversationId, IReadOnlyList<Guid> userIds) =>
        PostAsync($"api/conversations/{conversationId}/members", new AddGroupMembersRequest(userIds));

    public async Task JoinGroupConversationAsync(Guid conversationId) =>
        UpsertConversation(await PostAsync<ConversationDto>($"api/conversations/{conversationId}/join"));

    /// <summary>Best effort: the mark goes at once; the server's read marker may fail quietly.</summary>
    public async Task MarkConversationReadAsync(Guid conversationId)
    {
        var unread = UnreadConversationIds.Contains(conversationId) || Conversations.Any(x => x.Id == conversationId && x.UnreadCount > 0);
        UnreadConversationIds = UnreadConversationIds.Where(x => x != conversationId).ToHashSet();
        Conversations = Conversations.Select(x => x.Id == conversationId ? x with { UnreadCount = 0 } : x).ToList();
        await platform.SetUnreadAsync(Conversations.Sum(x => x.UnreadCount));
        RaiseChanged();
        try { using var _ = await SendAsync(HttpMethod.Post, $"api/conversations/{conversationId}/read"); }
        catch (HttpRequestException) { }
        if (unread) await RecordAsync(SyncEventType.MessageRead, conversationId, null);
    }

    /// <summary>Archiving is kept on this device only.</summary>
    public async Task ArchiveConversationAsync(Guid conversationId, bool archived)
    {
        var set = archivedConversationIds.ToHashSet();
        if (archived) set.Add(conversationId);
        else set.Remove(conversationId);
        archivedConversationIds = set;
        await SaveSetAsync("buzz.conversations.archived", set);
        RaiseChanged();
        await RecordAsync(SyncEventType.ConversationArchived, conversationId, null, payload: JsonSerializer.SerializeToUtf8Bytes(archived));
    }

    /// <summary>Leaves the conversation; its history on this device stays (the local store cannot delete).</summary>
    public async Task DeleteConversationAsync(Guid conversationId)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"api/conversations/{conversationId}");
        Conversations = Conversations.Where(x => x.Id != conversationId).ToList();
        UnreadConversationIds = UnreadConversationIds.Where(x => x != conversationId).ToHashSet();
        RaiseChanged();
    }

    /// <summary>A blocked direct chat is one whose peer is blocked; a group can be blocked by itself.</summary>
    public bool IsConversationBlocked(Guid conversationId) => blockedConversationIds.Contains(conversationId);

    public bool IsUserBlocked(Guid userId) => blockedUserIds.Contains(userId);

    public async Task BlockUserAsync(Guid userId, bool blocked)
    {
        using var _ = await SendAsync(blocked ? HttpMethod.Put : HttpMethod.Delete, $"api/users/{userId}/block");
        await RefreshBlocksAsync();
        RaiseChanged();
    }

    private async Task RefreshBlocksAsync()
    {
        blockedUserIds = (await GetAsync<List<Guid>>("api/blocks/users")).ToHashSet();
        blockedConversationIds = (await GetAsync<List<Guid>>("api/blocks/conversations")).ToHashSet();
    }

    public async Task BlockConversationAsync(Guid conversationId, bool blocked)
    {
        using var _ = await SendAsync(blocked ? HttpMethod.Put : HttpMethod.Delete, $"api/conversations/{conversationId}/block");
        await RefreshBlocksAsync();
        RaiseChanged();
    }

    /// <summary>
    /// The conversation's devices with a safety number computed here from their ids and public
    /// keys: both sides see the same number as long as no device or key changed.
    /// </summary>
    public async Task<ConversationSecurityDto> GetConversationSecurityAsync(Guid conversationId)
    {
        var security = await GetAsync<ConversationSecurityDto>($"api/conversations/{conversationId}/security");
        var keys = security.Devices.Select(x => $"{x.DeviceId:D}:{x.PublicKey}").Order(StringComparer.Ordinal);
        var hash = SHA512.HashData(Encoding.UTF8.GetBytes(string.Join('\n', keys)));
        var groups = Enumerable.Range(0, 12).Select(i => (hash.Skip(i * 5).Take(5).Aggregate(0L, (value, b) => value << 8 | b) % 100_000).ToString("D5"));
        return security with { SafetyNumber = string.Join(' ', groups) };
    }

    /// <summary>Reads the local history only: the newest messages, oldest first.</summary>
    public async Task<List<LocalMessageRecord>> LoadMessagesAsync(Guid conversationId, int? takeOverride = null) =>
        (await localMessages.LoadConversationAsync(conversationId, takeOverride ?? 100)).ToList();

    /// <summary>
    /// Encrypts the text for every device of the conversation but this one (the user's other
    /// devices get a copy), sends it and keeps it in the local history; a failed send is kept as
    /// Failed under its client id, so it can be sent again, and the error is rethrown.
    /// </summary>
    public async Task<Guid> SendTextAsync(Guid conversationId, string text, Guid? replyToMessageId = null, MessageType type = MessageType.Text, IReadOnlyList<Guid>? mediaObjectIds = null)
    {
        if (Auth is not { } auth || Identity is null) throw new InvalidOperationException("Nicht angemeldet.");
        if (IsConversationBlocked(conversationId)) throw new InvalidOperationException("Diese Unterhaltung ist blockiert.");
        var clientMessageId = Guid.NewGuid();
        var plain = Encoding.UTF8.GetBytes(text);
        await localLock.WaitAsync();
        try
        {
            PendingMessageDto sent;
            try
            {
                var devices = await GetAsync<List<DeviceDto>>($"api/conversations/{conversationId}/devices");
                var recipients = new List<RecipientEnvelopeDto>();
                foreach (var device in devices.Where(x => x.DeviceId != auth.DeviceId)) recipients.Add(await EncryptForAsync(device, plain));
                sent = await PostAsync<PendingMessageDto>($"api/conversations/{conversationId}/messages",
                    new SendMessageRequest(conversationId, clientMessageId, type, replyToMessageId, recipients, mediaObjectIds));
            }
            catch
            {
                await localMessages.SaveAsync(new LocalMessageRecord(clientMessageId, conversationId, auth.UserId, type, replyToMessageId,
                    DateTimeOffset.UtcNow, text, LocalMessageDirection.Outgoing, LocalDeliveryState.Failed));
                RaiseChanged();
                throw;
            }

            await localMessages.SaveAsync(new LocalMessageRecord(sent.MessageId, conversationId, auth.UserId, type, replyToMessageId,
                sent.CreatedUtc, text, LocalMessageDirection.Outgoing, LocalDeliveryState.Sent));
            RaiseChanged();
            await RecordAsync(SyncEventType.MessageCreated, conversationId, sent.MessageId);
            return sent.MessageId;
        }
        finally
        {
            localLock.Release();
        }
    }

    /// <summary>A reaction or poll vote ("poll:{optionId:N}") is an encrypted message of its own.</summary>
    public async Task SendReactionAsync(Guid conversationId, Guid messageId, string emoji)
    {
        var reactionId = await SendTextAsync(conversationId, JsonSerializer.Serialize(new ReactionPayload(messageId, emoji, false)), type: MessageType.Reaction);
        await RecordAsync(SyncEventType.ReactionAdded, conversationId, messageId, correlationId: reactionId);
    }

    /// <summary>Every conversation with its decrypted messages from this device, as unencrypted JSON.</summary>
    public async Task<byte[]> ExportConversationsAsync()
    {
        var conversations = new List<object>();
        foreach (var conversation in Conversations)
        {
            var messages = new List<LocalMessageRecord>();
            for (var skip = 0; ; skip += 500)
            {
                var page = await localMessages.LoadConversationAsync(conversation.Id, 500, skip);
                messages.InsertRange(0, page);
                if (page.Count < 500) break;
            }

            conversations.Add(new { Conversation = conversation, Messages = messages });
        }

        return JsonSerializer.SerializeToUtf8Bytes(new { ExportedUtc = DateTimeOffset.UtcNow, Conversations = conversations },
            new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
    }

    /// <summary>Fetches, decrypts, stores and acknowledges the envelopes queued for this device.</summary>
    private async Task DrainPendingAsync()
    {
        if (Auth is not { } auth || Identity is null) return;
        var affected = new List<Guid>();
        await drainLock.WaitAsync();
        try
        {
            foreach (var pending in await GetAsync<List<PendingMessageDto>>("api/messages/pending"))
            {
                if (!await localMessages.ContainsAsync(pending.MessageId))
                {
                    var message = await GetAsync<MessageEnvelopeDto>($"api/conversations/{pending.ConversationId}/messages/{pending.MessageId}/envelope");
                    if (await ReceiveAsync(message) is not { } record) continue;
                    if (record.Direction == LocalMessageDirection.Incoming && record.ConversationId != activeConversationId) await MarkUnreadAsync(record);
                    else if (Conversations.All(x => x.Id != record.ConversationId)) await RefreshAsync();
                    affected.Add(record.ConversationId);
                }

                await PostAsync($"api/conversations/{pending.ConversationId}/messages/{pending.MessageId}/ack",
                    new DeliveryAckRequest(pending.MessageId, auth.DeviceId, DateTimeOffset.UtcNow));
            }
        }
        finally
        {
            drainLock.Release();
        }

        foreach (var conversationId in affected.Distinct()) await RaiseAsync(MessageAvailable, conversationId);
        if (affected.Count > 0) RaiseChanged();
    }

    /// <summary>
    /// Decrypts and stores one envelope. One that fails (tampered, or its session lost) stores
    /// nothing, leaves the session as it was and stays queued for the next drain; after
    /// MaxDecryptAttempts a note takes its place, so the queue does not stay blocked.
    /// </summary>
    private async Task<LocalMessageRecord?> ReceiveAsync(MessageEnvelopeDto message)
    {
        var own = message.SenderUserId == Auth?.UserId;
        var key = SessionKey("in:", message.SenderDeviceId);
        string text;
        await localLock.WaitAsync();
        try
        {
            try
            {
                var session = await sessions.GetAsync(key);
                // The sender's initiator key never changes, so another key means it started anew.
                if (session is null || session.RemoteRatchetPublicKey != message.Envelope.SenderRatchetPublicKey)
                {
                    session = ratchet.CreateResponderSession(Identity!, message.Envelope);
                }

                text = Encoding.UTF8.GetString(ratchet.Decrypt(Identity!, session, message.Envelope));
                await sessions.SaveAsync(key, session);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                var attempts = failedDecryptions[message.MessageId] = failedDecryptions.GetValueOrDefault(message.MessageId) + 1;
                if (attempts < MaxDecryptAttempts) return null;
                failedDecryptions.Remove(message.MessageId);
                var note = new LocalMessageRecord(message.MessageId, message.ConversationId, message.SenderUserId, MessageType.System, null,
                    message.CreatedUtc, "Nachricht konnte nicht entschlüsselt werden.", own ? LocalMessageDirection.Outgoing : LocalMessageDirection.Incoming, LocalDeliveryState.Delivered);
                await localMessages.SaveAsync(note);
                return note;
            }

            var record = new LocalMessageRecord(message.MessageId, message.ConversationId, message.SenderUserId, message.Type, message.ReplyToMessageId,
                message.CreatedUtc, text, own ? LocalMessageDirection.Outgoing : LocalMessageDirection.Incoming, own ? LocalDeliveryState.Sent : LocalDeliveryState.Delivered);
            await localMessages.SaveAsync(record);
            return record;
        }
        finally
        {
            localLock.Release();
        }
    }

    /// <summary>An incoming message for a conversation not on screen: unread mark, count and notification.</summary>
    private async Task MarkUnreadAsync(LocalMessageRecord record)
    {
        UnreadConversationIds = UnreadConversationIds.Append(record.ConversationId).ToHashSet();
        // An unknown conversation comes with the server's count, which includes this message.
        if (Conversations.All(x => x.Id != record.ConversationId)) await RefreshAsync();
        else Conversations = Conversations.Select(x => x.Id == record.ConversationId ? x with { UnreadCount = x.UnreadCount + 1, LastActivityUtc = record.CreatedUtc } : x).ToList();
        var title = Conversations.FirstOrDefault(x => x.Id == record.ConversationId)?.Title ?? "Buzz";
        await platform.ShowAsync(title, record.Type == MessageType.Text ? record.PlainText : "Neue Nachricht");
        await platform.SetUnreadAsync(Conversations.Sum(x => x.UnreadCount));
    }

    /// <summary>Receipts wait for a send in progress, so the message they name is stored first.</summary>
    private async Task OnDeliveryChangedAsync(DeliveryChangedEvent change)
    {
        await localLock.WaitAsync();
        try { await localMessages.UpdateDeliveryStateAsync(change.MessageId, change.State); }
        finally { localLock.Release(); }
    }

    /// <summary>Encrypts for one device on its outbound session; a device with a new key gets a new session.</summary>
    private async Task<RecipientEnvelopeDto> EncryptForAsync(DeviceDto device, byte[] plain)
    {
        var key = SessionKey("out:", device.DeviceId);
        var session = await sessions.GetAsync(key);
        if (session is null || session.RemoteRatchetPublicKey != device.PublicKey) session = ratchet.CreateInitiatorSession(Identity!, device.PublicKey);
        var envelope = ratchet.Encrypt(device.DeviceId, session, plain);
        await sessions.SaveAsync(key, session);
        return envelope;
    }

    /// <summary>A name-based store key per direction and device, apart from the raw device ids.</summary>
    private static Guid SessionKey(string direction, Guid deviceId) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(direction + deviceId.ToString("D"))).AsSpan(0, 16));

    private Guid UpsertConversation(ConversationDto conversation)
    {
        Conversations = Conversations.Where(x => x.Id != conversation.Id).Append(conversation).ToList();
        RaiseChanged();
        return conversation.Id;
    }

    /// <summary>Uploads as it is, not end-to-end encrypted: avatars of profiles, groups and communities.</summary>
    public async Task<Guid> UploadMediaAsync(CapturedMedia media)
    {
        using var buffer = new MemoryStream();
        await media.Content.CopyToAsync(buffer);
        return await UploadAsync(buffer.ToArray(), media.MimeType, media.FileName);
    }

    private async Task<Guid> UploadAsync(byte[] content, string mimeType, string? fileName)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = MediaTypeHeaderValue.TryParse(mimeType, out var type) ? type : new MediaTypeHeaderValue("application/octet-stream");
        var url = fileName is null ? "api/media" : $"api/media?fileName={Uri.EscapeDataString(fileName)}";
        return (await SendAsync<MediaUploadResponse>(HttpMethod.Post, url, body)).MediaId;
    }

    public async Task<(Stream Stream, string MimeType)> DownloadMediaAsync(Guid mediaId)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/media/{mediaId}");
        var content = await response.Content.ReadAsByteArrayAsync();
        return (new MemoryStream(content), response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
    }

    /// <summary>
    /// Decrypts into a buffer and hands it out only once the whole file is authenticated; a
    /// tampered file throws CryptographicException.
    /// </summary>
    public async Task<Stream> DownloadDecryptedMediaAsync(MediaMessagePayload payload)
    {
        var (cipher, _) = await DownloadMediaAsync(payload.MediaId);
        await using (cipher)
        {
            var plain = new MemoryStream();
            await MediaCrypto.DecryptAsync(cipher, plain, new MediaCrypto.MediaKey(
                Convert.FromBase64String(payload.MediaKey), Convert.FromBase64String(payload.MediaNonce), Convert.FromBase64String(payload.MediaTag)));
            plain.Position = 0;
            return plain;
        }
    }

    /// <summary>Encrypts the file, uploads the ciphertext and sends its key inside the encrypted message.</summary>
    public async Task SendMediaAsync(Guid conversationId, CapturedMedia media, MessageType type)
    {
        var payload = await UploadEncryptedAsync(media);
        await SendTextAsync(conversationId, JsonSerializer.Serialize(payload), type: type, mediaObjectIds: [payload.MediaId]);
        await RecordAsync(SyncEventType.AttachmentAdded, conversationId, payload.MediaId);
    }

    public async Task SendMediaDeckAsync(Guid conversationId, IReadOnlyList<CapturedMedia> media, MessageType type)
    {
        var items = new List<MediaMessagePayload>();
        foreach (var item in media) items.Add(await UploadEncryptedAsync(item));
        await SendTextAsync(conversationId, JsonSerializer.Serialize(new MediaDeckPayload(items)), type: type, mediaObjectIds: items.Select(x => x.MediaId).ToList());
        foreach (var item in items) await RecordAsync(SyncEventType.AttachmentAdded, conversationId, item.MediaId);
    }

    private async Task<MediaMessagePayload> UploadEncryptedAsync(CapturedMedia media)
    {
        using var plain = new MemoryStream();
        await media.Content.CopyToAsync(plain);
        plain.Position = 0;
        using var cipher = new MemoryStream();
        var key = await MediaCrypto.EncryptAsync(plain, cipher);
        var mediaId = await UploadAsync(cipher.ToArray(), "application/octet-stream", null);
        return new MediaMessagePayload(mediaId, media.MimeType, plain.Length, Convert.ToBase64String(key.Key), Convert.ToBase64String(key.Nonce),
            Convert.ToBase64String(key.Tag), media.DurationSeconds, media.FileName, media.Transcript);
    }

    /// <summary>Goes over the hub to every device of the conversation's other members.</summary>
    public Task SendCallSignalAsync(CallSignalEvent signal) =>
        (hub ?? throw new InvalidOperationException("Keine Verbindung zum Buzz-Server.")).InvokeAsync("SendCallSignal", signal);

    /// <summary>Asked for each call: TURN credentials may be short-lived.</summary>
    public Task<CallInfrastructureDto> GetCallInfrastructureAsync() => GetAsync<CallInfrastructureDto>("api/calls/infrastructure");

    /// <summary>A guest without an account asks to be let into a meet.</summary>
    public Task<GuestBuzzMeetsKnockResponse> KnockBuzzMeetsAsync(Guid conversationId, string displayName) =>
        PostAsync<GuestBuzzMeetsKnockResponse>($"api/buzzmeets/{conversationId}/guests", new GuestBuzzMeetsKnockRequest(conversationId, displayName.Trim()));

    public Task<GuestBuzzMeetsAdmissionDto?> GetBuzzMeetsAdmissionAsync(Guid guestId) =>
        GetOrNullAsync<GuestBuzzMeetsAdmissionDto>($"api/buzzmeets/guests/{guestId}");

    public Task<List<GuestBuzzMeetsKnockResponse>> GetBuzzMeetsGuestsAsync(Guid conversationId) =>
        GetAsync<List<GuestBuzzMeetsKnockResponse>>($"api/buzzmeets/{conversationId}/guests");

    public Task ApproveBuzzMeetsGuestAsync(Guid conversationId, Guid guestId) =>
        PostAsync($"api/buzzmeets/{conversationId}/guests/{guestId}/admission", new GuestBuzzMeetsAdmissionDto(guestId, true));
}
