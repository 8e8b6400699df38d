// Stand-in of the Buzz server (not the real server): communities, events with tasks, checklists,
// polls and reminders, and news.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.Server;

public static class CommunityEndpoints
{
    public static void MapCommunityEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api").RequireAuthorization();
        MapCommunities(api);
        MapEvents(api);
        MapNews(api);
    }

    private static void MapCommunities(RouteGroupBuilder api)
    {
        api.MapGet("/communities", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Communities.Values.Where(x => x.Members.ContainsKey(userId)).Select(x => state.ToDto(x, userId)).ToList();
            }
        });

        // The creator owns the community; the chosen members join at once, and its first channel is for all members.
        api.MapPost("/communities", (CreateCommunityRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            var now = DateTimeOffset.UtcNow;
            lock (state.Sync)
            {
                var community = new Community
                {
                    Name = request.Name, Description = request.Description, AvatarMediaId = request.AvatarMediaId, Visibility = request.Visibility,
                };
                community.Members[userId] = (CommunityRole.Owner, now);
                foreach (var memberId in request.MemberUserIds.Where(state.Users.ContainsKey)) community.Members.TryAdd(memberId, (CommunityRole.Member, now));
                var room = new Conversation
                {
                    Title = community.Name, Kind = ConversationKind.CommunityChannel, IsGroup = true, CommunityId = community.Id,
                    CreatorUserId = userId, LastActivityUtc = now,
                };
                room.Members.UnionWith(community.Members.Keys);
                community.AllMemberRooms.Add(room.Id);
                state.Communities[community.Id] = community;
                state.Conversations[room.Id] = room;
                return new CommunityCreateResponse(community.Id, room.Id);
            }
        });

        api.MapGet("/communities/{id:guid}", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (!state.Communities.TryGetValue(id, out var community) || !community.Members.ContainsKey(userId))
                {
                    return BuzzServerHost.Error(404, "Community nicht gefunden.");
                }

                var members = community.Members.Select(x => new CommunityMemberDto(
                    x.Key, state.Users[x.Key].DisplayName, state.Users[x.Key].ProfileImageId, x.Value.Role, x.Value.JoinedUtc, null)).ToList();
                return Results.Ok(new CommunityDetailDto(
                    state.ToDto(community, userId), state.RoomsOf(community, userId).Select(x => state.ToDto(x, userId)).ToList(), members));
            }
        });

        api.MapPut("/communities/{id:guid}", (Guid id, UpdateCommunityRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (Managed(state, id, userId) is not { } community) return NotManaged(state, id, userId);
                community.Name = request.Name;
                community.Description = request.Description;
                community.AvatarMediaId = request.AvatarMediaId;
                return Results.Ok(state.ToDto(community, userId));
            }
        });

        // No member list means a room for all members, including those who join later.
        api.MapPost("/communities/{id:guid}/conversations", (Guid id, CreateCommunityConversationRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (Managed(state, id, userId) is not { } community) return NotManaged(state, id, userId);
                var room = new Conversation
                {
                    Title = request.Title, Kind = request.Kind, IsGroup = true, CommunityId = id, Description = request.Description,
                    AvatarMediaId = request.AvatarMediaId, CreatorUserId = userId, LastActivityUtc = DateTimeOffset.UtcNow,
                };
                room.Members.UnionWith(request.MemberUserIds?.Where(community.Members.ContainsKey).Append(userId) ?? community.Members.Keys);
                if (request.MemberUserIds is null) community.AllMemberRooms.Add(room.Id);
                state.Conversations[room.Id] = room;
                return Results.Ok(state.ToDto(room, userId));
            }
        });

        // A private community takes only the members its owner added; the others take anyone with the link.
        api.MapPost("/communities/{id:guid}/join", (Guid id, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                if (!state.Communities.TryGetValue(id, out var community)) return BuzzServerHost.Error(404, "Community nicht gefunden.");
                if (!community.Members.ContainsKey(userId))
                {
                    if (community.Visibility == CommunityVisibility.Private) return BuzzServerHost.Error(403, "Diese Community ist privat.");
                    community.Members[userId] = (CommunityRole.Member, DateTimeOffset.UtcNow);
                    foreach (var roomId in community.AllMemberRooms) state.Conversations[roomId].Members.Add(userId);
                }

                return Results.Ok(state.ToDto(community, userId));
            }
        });
    }

    /// <summary>Owners, admins and moderators manage a community, as the app offers it to them.</summary>
    private static Community? Managed(ServerState state, Guid communityId, Guid userId) =>
        state.Communities.TryGetValue(communityId, out var community) && community.Members.TryGetValue(userId, out var member)
        && member.Role >= CommunityRole.Moderator ? community : null;

    private static IResult NotManaged(ServerState state, Guid communityId, Guid userId) =>
        state.Communities.TryGetValue(communityId, out var community) && community.Members.ContainsKey(userId)
            ? BuzzServerHost.Error(403, "Nur Owner, Admins und Moderation dürfen die Community verwalten.")
            : BuzzServerHost.Error(404, "Community nicht gefunden.");

    private static void MapEvents(RouteGroupBuilder api)
    {
        api.MapGet("/events", (ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                return state.Events.Values.Where(x => state.CanSee(x, userId)).OrderBy(x => x.StartsUtc).Select(state.ToDto).ToList();
            }
        });

        // Outside the selected-members mode a community event invites every member of the community.
        // The event chat, when asked for, holds the creator and everyone invited.
        api.MapPost("/events", (CreateEventRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            var userId = principal.Caller().UserId;
            lock (state.Sync)
            {
                Community? community = null;
                if (request.CommunityId is { } communityId && (!state.Communities.TryGetValue(communityId, out community) || !community.Members.ContainsKey(userId)))
                {
                    return BuzzServerHost.Error(403, "Du bist kein Mitglied dieser Community.");
                }

                var item = new BuzzEvent
                {
                    Title = request.Title, Description = request.Description, Location = request.Location, StartsUtc = request.StartsUtc,
                    EndsUtc = request.EndsUtc, CreatorUserId = userId, CommunityId = request.CommunityId,
                };
                item.Participants[userId] = EventResponseStatus.Accepted;
                var invited = community is not null && request.InviteMode != CommunityEventInviteMode.SelectedMembers
                    ? community.Members.Keys
                    : request.InvitedUserIds.Where(state.Users.ContainsKey);
                foreach (var invitee in invited) item.Participants.TryAdd(invitee, EventResponseStatus.Pending);
                if (request.CreateConversation)
                {
                    var chat = new Conversation
                    {
                        Title = $"Event: {item.Title}", Kind = ConversationKind.Group, IsGroup = true, Description = item.Description,
                        CreatorUserId = userId, LastActivityUtc = DateTimeOffset.UtcNow,
                    };
                    chat.Members.UnionWith(item.Participants.Keys);
                    state.Conversations[chat.Id] = chat;
                    item.ConversationId = chat.Id;
                }

                state.Events[item.Id] = item;
                return Results.Ok(state.ToDto(item));
            }
        });

        api.MapPost("/events/{id:guid}/archive", (Guid id, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, _) =>
            {
                item.Archived = true;
                return Results.Ok(state.ToDto(item));
            }));

        api.MapGet("/events/{id:guid}/participants", (Guid id, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, _) => Results.Ok(item.Participants.Keys
                .Select(x => new EventParticipantDto(x, state.Users[x].DisplayName)).ToList())));

        api.MapGet("/events/{id:guid}/tasks", (Guid id, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, _) => Results.Ok(state.EventTasks.Values.Where(x => x.EventId == item.Id).Select(state.ToDto).ToList())));

        api.MapPost("/events/{id:guid}/tasks", (Guid id, CreateEventTaskRequest request, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, _) =>
            {
                var task = new EventTask
                {
                    EventId = item.Id, Title = request.Title, Description = request.Description, AssignedUserId = request.AssignedUserId, DueUtc = request.DueUtc,
                };
                state.EventTasks[task.Id] = task;
                return Results.Ok(state.ToDto(task));
            }));

        api.MapPut("/events/tasks/{taskId:guid}", (Guid taskId, UpdateEventTaskRequest request, ClaimsPrincipal principal, ServerState state) =>
            WithTask(principal, state, taskId, task =>
            {
                task.Title = request.Title;
                task.Description = request.Description;
                task.AssignedUserId = request.AssignedUserId;
                task.DueUtc = request.DueUtc;
                task.Status = request.Status;
                return Results.Ok(state.ToDto(task));
            }));

        api.MapGet("/events/tasks/{taskId:guid}/checklist", (Guid taskId, ClaimsPrincipal principal, ServerState state) =>
            WithTask(principal, state, taskId, task => Results.Ok(state.ChecklistItems.Values.Where(x => x.TaskId == task.Id).Select(ServerState.ToDto).ToList())));

        api.MapPost("/events/tasks/{taskId:guid}/checklist", (Guid taskId, CreateChecklistItemRequest request, ClaimsPrincipal principal, ServerState state) =>
            WithTask(principal, state, taskId, task =>
            {
                var item = new ChecklistItem { TaskId = task.Id, Text = request.Text };
                state.ChecklistItems[item.Id] = item;
                return Results.Ok(ServerState.ToDto(item));
            }));

        api.MapPut("/events/checklist/{itemId:guid}", (Guid itemId, UpdateChecklistItemRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (!state.ChecklistItems.TryGetValue(itemId, out var item)) return BuzzServerHost.Error(404, "Eintrag nicht gefunden.");
                return WithTask(principal, state, item.TaskId, _ =>
                {
                    item.Text = request.Text;
                    item.Done = request.Done;
                    return Results.Ok(ServerState.ToDto(item));
                });
            }
        });

        api.MapGet("/events/{id:guid}/polls", (Guid id, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, userId) => Results.Ok(state.EventPolls.Values.Where(x => x.EventId == item.Id)
                .Select(x => ServerState.ToDto(x, userId)).ToList())));

        api.MapPost("/events/{id:guid}/polls", (Guid id, CreateEventPollRequest request, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, userId) =>
            {
                var poll = new EventPoll { EventId = item.Id, Question = request.Question, MultipleChoice = request.MultipleChoice };
                poll.Options.AddRange(request.Options.Select(x => new EventPollOption { Text = x }));
                state.EventPolls[poll.Id] = poll;
                return Results.Ok(ServerState.ToDto(poll, userId));
            }));

        // A single-choice vote replaces the voter's earlier choice; a multiple-choice vote adds to it.
        api.MapPost("/events/polls/{pollId:guid}/votes", (Guid pollId, VoteEventPollRequest request, ClaimsPrincipal principal, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (!state.EventPolls.TryGetValue(pollId, out var poll)) return BuzzServerHost.Error(404, "Abstimmung nicht gefunden.");
                return WithEvent(principal, state, poll.EventId, (_, userId) =>
                {
                    var chosen = poll.Options.Where(x => request.OptionIds.Contains(x.Id)).ToList();
                    if (chosen.Count != request.OptionIds.Distinct().Count()) return BuzzServerHost.Error(400, "Unbekannte Antwort.");
                    if (!poll.MultipleChoice && chosen.Count != 1) return BuzzServerHost.Error(400, "Bei dieser Abstimmung ist nur eine Antwort möglich.");
                    if (!poll.MultipleChoice) poll.Options.ForEach(x => x.Voters.Remove(userId));
                    chosen.ForEach(x => x.Voters.Add(userId));
                    return Results.Ok(ServerState.ToDto(poll, userId));
                });
            }
        });

        api.MapPut("/events/{id:guid}/reminders", (Guid id, SetEventRemindersRequest request, ClaimsPrincipal principal, ServerState state) =>
            WithEvent(principal, state, id, (item, _) =>
            {
                item.Reminders = request.MinutesBefore.Distinct().Order().Select(x => new EventReminderDto(Guid.NewGuid(), item.Id, x, true)).ToList();
                return Results.Ok(item.Reminders);
            }));
    }

    /// <summary>Runs the action on an event the caller sees, under the lock; other events answer 404.</summary>
    private static IResult WithEvent(ClaimsPrincipal principal, ServerState state, Guid eventId, Func<BuzzEvent, Guid, IResult> action)
    {
        var userId = principal.Caller().UserId;
        lock (state.Sync)
        {
            return state.Events.TryGetValue(eventId, out var item) && state.CanSee(item, userId)
                ? action(item, userId)
                : BuzzServerHost.Error(404, "Event nicht gefunden.");
        }
    }

    private static IResult WithTask(ClaimsPrincipal principal, ServerState state, Guid taskId, Func<EventTask, IResult> action)
    {
        lock (state.Sync)
        {
            return state.EventTasks.TryGetValue(taskId, out var task)
                ? WithEvent(principal, state, task.EventId, (_, _) => action(task))
                : BuzzServerHost.Error(404, "Aufgabe nicht gefunden.");
        }
    }

    private static void MapNews(RouteGroupBuilder api)
    {
        // Published, unexpired items for the product, language, platform and version, most important and newest first.
        // The ETag names that list, so an unchanged list answers 304.
        api.MapGet("/news", (string product, string platform, string language, string version, HttpContext context, ServerState state) =>
        {
            var now = DateTimeOffset.UtcNow;
            var items = state.News
                .Where(x => Visible(x, now) && string.Equals(x.Product, product, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Language, language, StringComparison.OrdinalIgnoreCase)
                    && (x.TargetPlatform is null || string.Equals(x.TargetPlatform, platform, StringComparison.OrdinalIgnoreCase))
                    && InRange(version, x.MinimumVersion, x.MaximumVersion))
                .OrderByDescending(x => x.Priority).ThenByDescending(x => x.PublishedUtc)
                .Select(x => new BuzzNewsDto(x.Id, x.Product, x.Title, x.Summary, x.Priority, x.RequiresAcknowledgement, x.Language,
                    x.TargetPlatform, x.MinimumVersion, x.MaximumVersion, x.ContentVersion, x.PublishedUtc, x.ExpiresUtc))
                .ToList();
            var etag = $"\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(items))))[..32]}\"";
            context.Response.Headers.ETag = etag;
            if (context.Request.Headers.IfNoneMatch.Contains(etag)) return Results.StatusCode(304);
            var latest = items.Count == 0 ? 0 : items.Max(x => x.PublishedUtc.ToUnixTimeSeconds());
            return Results.Ok(new BuzzNewsListDto(items, latest, etag));
        });

        api.MapGet("/news/{id:guid}", (Guid id, ServerState state) =>
            state.News.FirstOrDefault(x => x.Id == id && Visible(x, DateTimeOffset.UtcNow)) is { } item
                ? Results.Ok(item)
                : BuzzServerHost.Error(404, "Mitteilung nicht gefunden."));

        api.MapPost("/news/{id:guid}/read", (Guid id, BuzzNewsAckRequest request, ClaimsPrincipal principal, ServerState state) =>
            Receipt(state, id, principal.Caller().DeviceId, request.ContentVersion, false));

        api.MapPost("/news/{id:guid}/ack", (Guid id, BuzzNewsAckRequest request, ClaimsPrincipal principal, ServerState state) =>
            Receipt(state, id, principal.Caller().DeviceId, request.ContentVersion, true));
    }

    private static bool Visible(BuzzNewsDetailDto item, DateTimeOffset now) => item.PublishedUtc <= now && (item.ExpiresUtc is null || item.ExpiresUtc > now);

    /// <summary>A version the server cannot read is not filtered out.</summary>
    private static bool InRange(string version, string? minimum, string? maximum) =>
        !Version.TryParse(version, out var current)
        || (minimum is null || !Version.TryParse(minimum, out var low) || current >= low)
        && (maximum is null || !Version.TryParse(maximum, out var high) || current <= high);

    private static IResult Receipt(ServerState state, Guid newsId, Guid deviceId, int contentVersion, bool acknowledged)
    {
        if (!state.News.Any(x => x.Id == newsId)) return BuzzServerHost.Error(404, "Mitteilung nicht gefunden.");
        lock (state.Sync) state.NewsReceipts.Add((newsId, deviceId, contentVersion, acknowledged));
        return Results.Ok();
    }
}
