// Stand-in of the Buzz server (not the real server): conversations, encrypted envelopes per
// recipient device, blocks, media blobs, call infrastructure, meet guests and encrypted workspaces.
using System.Security.Claims;
using Buzz.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Buzz.Server;

public static class MessageEndpoints
{
    public static void MapMessageEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api").RequireAuthorization();
        MapConversations(api);
        MapMessages(api);
        MapBlocks(api);
        MapMedia(api);
        MapCalls(app, api);
        MapWorkspaces(api);
    }

    private static IResult NotFound() => BuzzServerHost.Error(404, "Unterhaltung nicht gefunden.");

    private static void MapConversations(RouteGroupBuilder api)
    {
        api.MapGet("/conversations", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Conversations.Values.Where(x => x.Members.Contains(userId)).Select(x => state.ToDto(x, userId)).ToList();
            }
        });

        // A direct chat exists once per pair of users: asking again returns it.
        api.MapPost("/conversations", (CreateConversationRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (request.PeerUserId == userId || !state.Users.ContainsKey(request.PeerUserId)) return BuzzServerHost.Error(404, "Benutzer nicht gefunden.");
                var conversation = state.Conversations.Values.FirstOrDefault(x => x.Kind == ConversationKind.Direct
                    && x.Members.Count == 2 && x.Members.Contains(userId) && x.Members.Contains(request.PeerUserId));
                if (conversation is null)
                {
                    conversation = new Conversation { Title = "Direktchat", Kind = ConversationKind.Direct, CreatorUserId = userId, LastActivityUtc = DateTimeOffset.UtcNow };
                    conversation.Members.UnionWith([userId, request.PeerUserId]);
                    state.Conversations[conversation.Id] = conversation;
                }

                return Results.Ok(state.ToDto(conversation, userId));
            }
        });

        api.MapPost("/conversations/groups", (CreateGroupConversationRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                var conversation = new Conversation
                {
                    Title = request.Title.Trim(),
                    Kind = request.Kind,
                    IsGroup = true,
                    Description = request.Description,
                    AvatarMediaId = request.AvatarMediaId,
                    CreatorUserId = userId,
                    LastActivityUtc = DateTimeOffset.UtcNow,
                };
                conversation.Members.Add(userId);
                conversation.Members.UnionWith(request.MemberUserIds.Where(state.Users.ContainsKey));
                state.Conversations[conversation.Id] = conversation;
                return state.ToDto(conversation, userId);
            }
        });

        api.MapGet("/conversations/{id:guid}/members", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.MemberConversation(id, principal.Caller().UserId) is not { } conversation) return NotFound();
                return Results.Ok(conversation.Members.Select(x => state.Users[x])
                    .Select(x => new ConversationMemberDto(x.Id, x.DisplayName, x.ProfileImageId, x.Id == conversation.CreatorUserId)).ToList());
            }
        });

        api.MapPost("/conversations/{id:guid}/members", (Guid id, AddGroupMembersRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.MemberConversation(id, principal.Caller().UserId) is not { } conversation) return NotFound();
                if (conversation.Kind == ConversationKind.Direct) return BuzzServerHost.Error(400, "Zu einem Direktchat können keine Mitglieder hinzugefügt werden.");
                conversation.Members.UnionWith(request.UserIds.Where(state.Users.ContainsKey));
                return Results.Ok();
            }
        });

        // A group's link lets anyone signed in join it; a direct chat stays between its two users.
        api.MapPost("/conversations/{id:guid}/join", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (!state.Conversations.TryGetValue(id, out var conversation)) return NotFound();
                if (conversation.Kind == ConversationKind.Direct && !conversation.Members.Contains(userId)) return BuzzServerHost.Error(403, "Diesem Chat kann nicht beigetreten werden.");
                conversation.Members.Add(userId);
                return Results.Ok(state.ToDto(conversation, userId));
            }
        });

        // Deleting leaves the conversation: the others keep it; the last one to leave removes it.
        api.MapDelete("/conversations/{id:guid}", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is not { } conversation) return NotFound();
                conversation.Members.Remove(userId);
                if (conversation.Members.Count == 0) state.Conversations.Remove(id);
                var devices = state.Devices.Values.Where(x => x.UserId == userId).Select(x => x.Id).ToList();
                foreach (var message in state.Messages.Values.Where(x => x.ConversationId == id))
                {
                    foreach (var device in devices) message.PendingEnvelopes.Remove(device);
                }

                return Results.Ok();
            }
        });

        api.MapPost("/conversations/{id:guid}/read", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is null) return NotFound();
                state.ReadMarkers[(id, userId)] = DateTimeOffset.UtcNow;
                return Results.Ok();
            }
        });

        api.MapGet("/conversations/{id:guid}/devices", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.MemberConversation(id, principal.Caller().UserId) is not { } conversation) return NotFound();
                return Results.Ok(state.MemberDevices(conversation).Select(x => new DeviceDto(x.Id, x.UserId, x.Name, x.PublicKey)).ToList());
            }
        });

        // The devices behind the safety number; the client computes the number itself.
        api.MapGet("/conversations/{id:guid}/security", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var (userId, deviceId) = principal.Caller();
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is not { } conversation) return NotFound();
                var devices = state.MemberDevices(conversation).Select(x => new DeviceSecurityDto(
                    x.Id, x.Name, x.Platform, x.PublicKey, ServerState.Fingerprint(x.PublicKey),
                    x.LastSeenUtc, x.Id == deviceId, x.Revoked)).ToList();
                return Results.Ok(new ConversationSecurityDto(id, "", devices));
            }
        });
    }

    private static void MapMessages(RouteGroupBuilder api)
    {
        // Keeps one envelope per recipient device until that device acknowledges it; devices of
        // members who blocked the conversation or the sender get none.
        api.MapPost("/conversations/{id:guid}/messages", async (Guid id, SendMessageRequest request, ClaimsPrincipal principal, ServerState state, IHubContext<BuzzHub> hub) =>
        {
            var (userId, deviceId) = principal.Caller();
            StoredMessage message;
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is not { } conversation) return NotFound();
                if (state.IsBlockedFor(userId, conversation)) return BuzzServerHost.Error(403, "Diese Unterhaltung ist blockiert.");
                var devices = state.MemberDevices(conversation).Where(x => x.Id != deviceId && state.Receives(x.UserId, conversation, userId)).ToDictionary(x => x.Id);
                var envelopes = new Dictionary<Guid, RecipientEnvelopeDto>();
                foreach (var envelope in request.Recipients.Where(x => devices.ContainsKey(x.RecipientDeviceId))) envelopes[envelope.RecipientDeviceId] = envelope;
                message = new StoredMessage
                {
                    Id = Guid.NewGuid(),
                    Sequence = state.NextMessageSequence(),
                    ConversationId = id,
                    ClientMessageId = request.ClientMessageId,
                    SenderUserId = userId,
                    SenderDeviceId = deviceId,
                    Type = request.Type,
                    ReplyToMessageId = request.ReplyToMessageId,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    MediaObjectIds = request.MediaObjectIds ?? [],
                    RecipientUserIds = envelopes.Keys.Select(x => devices[x].UserId).ToHashSet(),
                    PendingEnvelopes = envelopes,
                };
                state.Messages[message.Id] = message;
                conversation.LastActivityUtc = message.CreatedUtc;
            }

            await hub.Clients.Groups(message.PendingEnvelopes.Keys.Select(BuzzHub.DeviceGroup).ToList())
                .SendAsync(BuzzEvents.MessageAvailable, new MessageAvailableEvent(id, message.Id));
            return Results.Ok(new PendingMessageDto(message.Id, id, message.CreatedUtc));
        });

        api.MapGet("/messages/pending", (ClaimsPrincipal principal, ServerState state) =>
        {
            var deviceId = principal.Caller().DeviceId;
            lock (state.Sync)
            {
                return state.Messages.Values.Where(x => x.PendingEnvelopes.ContainsKey(deviceId)).OrderBy(x => x.Sequence)
                    .Select(x => new PendingMessageDto(x.Id, x.ConversationId, x.CreatedUtc)).ToList();
            }
        });

        api.MapGet("/conversations/{id:guid}/messages/{messageId:guid}/envelope", (Guid id, Guid messageId, ClaimsPrincipal principal, ServerState state) =>
        {
            var deviceId = principal.Caller().DeviceId;
            lock (state.Sync)
            {
                if (!state.Messages.TryGetValue(messageId, out var message) || message.ConversationId != id
                    || !message.PendingEnvelopes.TryGetValue(deviceId, out var envelope))
                {
                    return BuzzServerHost.Error(404, "Nachricht nicht gefunden.");
                }

                return Results.Ok(new MessageEnvelopeDto(message.Id, id, message.ClientMessageId, message.SenderUserId, message.SenderDeviceId,
                    message.Type, message.ReplyToMessageId, message.CreatedUtc, envelope));
            }
        });

        // The first device of another user that stores the message makes it delivered for the sender.
        api.MapPost("/conversations/{id:guid}/messages/{messageId:guid}/ack", async (Guid id, Guid messageId, DeliveryAckRequest request, ClaimsPrincipal principal, ServerState state, IHubContext<BuzzHub> hub) =>
        {
            var (userId, deviceId) = principal.Caller();
            bool delivered;
            StoredMessage? message;
            lock (state.Sync)
            {
                if (!state.Messages.TryGetValue(messageId, out message) || message.ConversationId != id || !message.PendingEnvelopes.Remove(deviceId))
                {
                    return BuzzServerHost.Error(404, "Nachricht nicht gefunden.");
                }

                delivered = userId != message.SenderUserId && !message.Delivered;
                if (delivered) message.Delivered = true;
            }

            if (delivered)
            {
                await hub.Clients.Group(BuzzHub.UserGroup(message.SenderUserId)).SendAsync(BuzzEvents.DeliveryChanged,
                    new DeliveryChangedEvent(messageId, id, LocalDeliveryState.Delivered, request.StoredLocallyUtc));
            }

            return Results.Ok();
        });
    }

    private static HashSet<Guid> SetOf(Dictionary<Guid, HashSet<Guid>> sets, Guid userId) =>
        sets.TryGetValue(userId, out var set) ? set : sets[userId] = new HashSet<Guid>();

    private static void MapBlocks(RouteGroupBuilder api)
    {
        api.MapGet("/blocks/users", (ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync) return SetOf(state.BlockedUsers, principal.Caller().UserId).ToList();
        });

        api.MapGet("/blocks/conversations", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Conversations.Values.Where(x => x.Members.Contains(userId) && state.IsBlockedFor(userId, x)).Select(x => x.Id).ToList();
            }
        });

        api.MapPut("/users/{id:guid}/block", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (!state.Users.ContainsKey(id)) return BuzzServerHost.Error(404, "Benutzer nicht gefunden.");
                SetOf(state.BlockedUsers, principal.Caller().UserId).Add(id);
                return Results.Ok();
            }
        });

        api.MapDelete("/users/{id:guid}/block", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync) SetOf(state.BlockedUsers, principal.Caller().UserId).Remove(id);
            return Results.Ok();
        });

        // Blocking a direct chat blocks its peer; blocking a group blocks only that group.
        api.MapPut("/conversations/{id:guid}/block", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is not { } conversation) return NotFound();
                var peers = conversation.Kind == ConversationKind.Direct ? conversation.Members.Where(x => x != userId).ToList() : [];
                if (peers.Count > 0) SetOf(state.BlockedUsers, userId).UnionWith(peers);
                else SetOf(state.BlockedConversations, userId).Add(id);
                return Results.Ok();
            }
        });

        api.MapDelete("/conversations/{id:guid}/block", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (state.MemberConversation(id, userId) is not { } conversation) return NotFound();
                if (conversation.Kind == ConversationKind.Direct) SetOf(state.BlockedUsers, userId).ExceptWith(conversation.Members);
                SetOf(state.BlockedConversations, userId).Remove(id);
                return Results.Ok();
            }
        });
    }

    // The body is the file itself with its MIME type as Content-Type; end-to-end encrypted media
    // arrive here as ciphertext, avatars as they are.
    private static void MapMedia(RouteGroupBuilder api)
    {
        api.MapPost("/media", async (HttpRequest request, string? fileName, ClaimsPrincipal principal, ServerState state) =>
        {
            using var content = new MemoryStream();
            await request.Body.CopyToAsync(content);
            var blob = new MediaBlob(Guid.NewGuid(), principal.Caller().UserId, request.ContentType ?? "application/octet-stream", fileName, content.ToArray(), DateTimeOffset.UtcNow);
            lock (state.Sync) state.Media[blob.Id] = blob;
            return new MediaUploadResponse(blob.Id, blob.Content.Length, blob.MimeType);
        });

        api.MapGet("/media/{id:guid}", (Guid id, ServerState state) =>
        {
            lock (state.Sync)
            {
                return state.Media.TryGetValue(id, out var blob) ? Results.Bytes(blob.Content, blob.MimeType) : BuzzServerHost.Error(404, "Datei nicht gefunden.");
            }
        });
    }

    private static void MapCalls(WebApplication app, RouteGroupBuilder api)
    {
        // ICE servers come from the configuration (Calls:IceServers); none are configured by default.
        api.MapGet("/calls/infrastructure", (IConfiguration configuration) => new CallInfrastructureDto(
            configuration.GetSection("Calls:IceServers").Get<List<IceServerDto>>() ?? [], false, null, "p2p"));

        // Guests have no account: they knock and wait until a member lets them in.
        app.MapPost("/api/buzzmeets/{id:guid}/guests", (Guid id, GuestBuzzMeetsKnockRequest request, ServerState state) =>
        {
            if (string.IsNullOrWhiteSpace(request.DisplayName)) return BuzzServerHost.Error(400, "Bitte gib deinen Namen ein.");
            lock (state.Sync)
            {
                if (!state.Conversations.ContainsKey(id)) return BuzzServerHost.Error(404, "BuzzMeet nicht gefunden.");
                var guest = new GuestBuzzMeetsKnockResponse(Guid.NewGuid(), id, request.DisplayName.Trim(), DateTimeOffset.UtcNow, false);
                state.Guests[guest.GuestId] = guest;
                return Results.Ok(guest);
            }
        });

        app.MapGet("/api/buzzmeets/guests/{guestId:guid}", (Guid guestId, ServerState state) =>
        {
            lock (state.Sync)
            {
                return state.Guests.TryGetValue(guestId, out var guest)
                    ? Results.Ok(new GuestBuzzMeetsAdmissionDto(guest.GuestId, guest.Approved))
                    : BuzzServerHost.Error(404, "Anfrage nicht gefunden.");
            }
        });

        api.MapGet("/buzzmeets/{id:guid}/guests", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.MemberConversation(id, principal.Caller().UserId) is null) return NotFound();
                return Results.Ok(state.Guests.Values.Where(x => x.ConversationId == id).OrderBy(x => x.CreatedUtc).ToList());
            }
        });

        api.MapPost("/buzzmeets/{id:guid}/guests/{guestId:guid}/admission", (Guid id, Guid guestId, GuestBuzzMeetsAdmissionDto admission, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.MemberConversation(id, principal.Caller().UserId) is null) return NotFound();
                if (!state.Guests.TryGetValue(guestId, out var guest) || guest.ConversationId != id) return BuzzServerHost.Error(404, "Anfrage nicht gefunden.");
                state.Guests[guestId] = guest with { Approved = admission.Approved };
                return Results.Ok();
            }
        });
    }

    // Encrypted event workspaces of a conversation: the server relays their control messages per
    // device like chat messages and keeps only the descriptor.
    private static void MapWorkspaces(RouteGroupBuilder api)
    {
        api.MapPost("/workspaces/encrypted", (CreateEncryptedWorkspaceRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (state.MemberConversation(request.ConversationId, userId) is null) return NotFound();
                var now = DateTimeOffset.UtcNow;
                var descriptor = new EncryptedWorkspaceDescriptorDto(request.WorkspaceId, request.ConversationId, userId, now, now, false, false);
                return state.Workspaces.TryAdd(request.WorkspaceId, descriptor) ? Results.Ok(descriptor) : BuzzServerHost.Error(409, "Den Workspace gibt es bereits.");
            }
        });

        api.MapGet("/workspaces/encrypted", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Workspaces.Values.Where(x => state.MemberConversation(x.ConversationId, userId) is not null).OrderBy(x => x.CreatedUtc).ToList();
            }
        });

        api.MapPost("/workspaces/encrypted/{id:guid}/controls", (Guid id, AppendWorkspaceControlRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (!state.Workspaces.TryGetValue(id, out var descriptor) || state.MemberConversation(descriptor.ConversationId, principal.Caller().UserId) is not { } conversation)
                {
                    return BuzzServerHost.Error(404, "Workspace nicht gefunden.");
                }

                var devices = state.MemberDevices(conversation).Select(x => x.Id).ToHashSet();
                var envelopes = new Dictionary<Guid, RecipientEnvelopeDto>();
                foreach (var envelope in request.Recipients.Where(x => devices.Contains(x.RecipientDeviceId))) envelopes[envelope.RecipientDeviceId] = envelope;
                var now = DateTimeOffset.UtcNow;
                state.WorkspaceControls.Add(new StoredWorkspaceControl(Guid.NewGuid(), id, request.Kind, now, envelopes));
                state.Workspaces[id] = descriptor with
                {
                    UpdatedUtc = now,
                    Archived = descriptor.Archived || request.Kind == WorkspaceControlKind.EventArchived,
                    Cancelled = descriptor.Cancelled || request.Kind == WorkspaceControlKind.EventCancelled,
                };
                return Results.Ok();
            }
        });

        api.MapGet("/workspaces/encrypted/{id:guid}/controls", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var deviceId = principal.Caller().DeviceId;
            lock (state.Sync)
            {
                return state.WorkspaceControls.Where(x => x.WorkspaceId == id && x.PendingEnvelopes.ContainsKey(deviceId))
                    .Select(x => new WorkspaceControlMessageDto(x.MessageId, id, x.Kind, x.CreatedUtc, x.PendingEnvelopes[deviceId])).ToList();
            }
        });

        api.MapPost("/workspaces/encrypted/{id:guid}/controls/{messageId:guid}/ack", (Guid id, Guid messageId, DeliveryAckRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var deviceId = principal.Caller().DeviceId;
            lock (state.Sync)
            {
                var control = state.WorkspaceControls.FirstOrDefault(x => x.MessageId == messageId && x.WorkspaceId == id);
                if (control is null || !control.PendingEnvelopes.Remove(deviceId)) return BuzzServerHost.Error(404, "Nachricht nicht gefunden.");
                return Results.Ok();
            }
        });
    }
}
