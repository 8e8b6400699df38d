/*
 * Code-behind for a chat list component that shows the client's visible conversations, filtered by
 * search text and sorted by latest activity, with preview text and avatars. On each parameter
 * change, OnParametersSetAsync downloads any missing avatars into data URIs and caches the newest
 * non-reaction message of each visible conversation in lastLocalMessages. Previews and ordering
 * use that cached message when there is one and otherwise fall back to the server-supplied
 * LastPreview and LastActivityUtc. Row menu actions close the open menu, then forward archive,
 * delete or block requests to BuzzClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;

namespace Buzz.SharedUI.Components;

public partial class ChatList
{
    [Inject] private BuzzClient Client { get; set; } = default!;
    [Parameter] public EventCallback<Guid> OnOpenChat { get; set; }
    [Parameter] public EventCallback OnNewChat { get; set; }
    [Parameter] public Guid? SelectedConversationId { get; set; }
    /// <summary>
    /// Defaults to an empty set so IsHighlighted can call Contains when the parent passes nothing.
    /// </summary>
    [Parameter] public IReadOnlySet<Guid> HighlightedConversationIds { get; set; } = new HashSet<Guid>();
    private string filter = "";
    private bool showArchived;
    /// <summary>
    /// Maps avatar media ids to data URIs; a failed download leaves no entry, so the next parameter
    /// pass tries it again.
    /// </summary>
    private readonly Dictionary<Guid, string> avatarSources = new();
    private readonly Dictionary<Guid, LocalMessageRecord> lastLocalMessages = new();
    /// <summary>
    /// Holds the id of the single conversation whose row menu is open; null means no menu is open.
    /// </summary>
    private Guid? openMenuConversationId;

    /// <summary>
    /// A row is highlighted if the conversation has server unread counts, is marked unread on the
    /// client, or was highlighted by the parent.
    /// </summary>
    private bool IsHighlighted(ConversationDto conversation)
        => conversation.UnreadCount > 0
            || Client.UnreadConversationIds.Contains(conversation.Id)
            || HighlightedConversationIds.Contains(conversation.Id);

    /// <summary>
    /// BuzzMeet conversations are dropped both by kind and by title prefix; conversations with no
    /// known activity sort last because they compare as DateTimeOffset.MinValue.
    /// </summary>
    private IEnumerable<ConversationDto> FilteredConversations
        => Client.VisibleConversations(showArchived)
            .Where(x => x.Kind != ConversationKind.BuzzMeet && !x.Title.StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(filter) || x.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => ConversationActivityUtc(x) ?? DateTimeOffset.MinValue);

    /// <summary>
    /// The locally cached message wins over the server preview, so both text and sort order reflect
    /// the same message.
    /// </summary>
    private string? ConversationPreview(ConversationDto conversation)
    {
        return lastLocalMessages.TryGetValue(conversation.Id, out var message)
            ? MessagePreview(message)
            : conversation.LastPreview ?? "Noch keine Nachricht";
    }

    private DateTimeOffset? ConversationActivityUtc(ConversationDto conversation)
    {
        return lastLocalMessages.TryGetValue(conversation.Id, out var message)
            ? message.CreatedUtc
            : conversation.LastActivityUtc;
    }

    /// <summary>
    /// Media previews parse the JSON stored in PlainText; types not listed here get the generic
    /// label.
    /// </summary>
    private static string MessagePreview(LocalMessageRecord message)
    {
        return message.Type switch
        {
            MessageType.Text => TrimPreview(message.PlainText),
            MessageType.Image => "Bild",
            MessageType.Voice => VoicePreview(message.PlainText),
            MessageType.Video => "Video",
            MessageType.File => FilePreview(message.PlainText),
            MessageType.Poll => PollPreview(message.PlainText),
            MessageType.Gif => GifPreview(message.PlainText),
            MessageType.Sticker => StickerPreview(message.PlainText),
            MessageType.System => SystemPreview(message.PlainText),
            _ => "Nachricht"
        };
    }

    /// <summary>
    /// Like the other payload previews, a parse failure or a missing field yields just the bare
    /// label rather than an error.
    /// </summary>
    private static string PollPreview(string json)
    {
        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<ChatPollPayload>(json);
            return string.IsNullOrWhiteSpace(payload?.Question) ? "Abstimmung" : $"Abstimmung: {TrimPreview(payload.Question)}";
        }
        catch
        {
            return "Abstimmung";
        }
    }

    private static string GifPreview(string json)
    {
        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<GifPayload>(json);
            return string.IsNullOrWhiteSpace(payload?.Title) ? "GIF" : $"GIF: {TrimPreview(payload.Title)}";
        }
        catch
        {
            return "GIF";
        }
    }

    private static string StickerPreview(string json)
    {
        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<StickerPayload>(json);
            return string.IsNullOrWhiteSpace(payload?.Label) ? "Sticker" : $"Sticker: {TrimPreview(payload.Label)}";
        }
        catch
        {
            return "Sticker";
        }
    }

    private static string VoicePreview(string json)
    {
        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<MediaMessagePayload>(json);
            return string.IsNullOrWhiteSpace(payload?.Transcript)
                ? "Sprachnachricht"
                : $"Sprachnachricht: {TrimPreview(payload.Transcript)}";
        }
        catch
        {
            return "Sprachnachricht";
        }
    }

    /// <summary>
    /// A deck with more than one item shows a count, for example three items give "3 Dateien"; a
    /// one-item deck or a parse failure falls through to the single-file parse below.
    /// </summary>
    private static string FilePreview(string json)
    {
        try
        {
            var deck = System.Text.Json.JsonSerializer.Deserialize<MediaDeckPayload>(json);
            if (deck?.Items?.Count > 1) return $"{deck.Items.Count} Dateien";
        }
        catch
        {
            // Single-file payloads use MediaMessagePayload.
        }

        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<MediaMessagePayload>(json);
            return string.IsNullOrEmpty(payload?.FileName) ? "Datei" : $"Datei: {payload.FileName}";
        }
        catch
        {
            return "Datei";
        }
    }

    /// <summary>
    /// Call history payloads map to a call label; if the payload deserializes to null or throws,
    /// the raw text is shown, trimmed.
    /// </summary>
    private static string SystemPreview(string json)
    {
        try
        {
            var call = System.Text.Json.JsonSerializer.Deserialize<CallHistoryPayload>(json);
            if (call is not null)
                return call.BuzzMeets ? "BuzzMeets" : call.Video ? "Videoanruf" : "Audioanruf";
        }
        catch
        {
            // The preview should remain useful even if an older/future payload cannot be shown.
        }

        return TrimPreview(json);
    }

    private static string TrimPreview(string value)
    {
        // Line breaks become spaces; a 100-character text becomes its first 77 characters plus
        // "...", 80 in total.
        var normalized = value.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= 80 ? normalized : normalized[..77] + "...";
    }
    /// <summary>
    /// Non-groups are always "Chat"; title prefixes are checked before Kind, so an "Event:" title
    /// outranks any kind.
    /// </summary>
    private static string ConversationKindLabel(ConversationDto conversation)
    {
        if (!conversation.IsGroup) return "Chat";
        if (conversation.Title.StartsWith("Event:", StringComparison.OrdinalIgnoreCase)) return "Event";
        if (conversation.Title.StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase)) return "BuzzMeet";
        return conversation.Kind switch
        {
            ConversationKind.CommunityChannel => "Channel",
            ConversationKind.CommunityGroup => "Community-Gruppe",
            ConversationKind.BuzzMeet => "BuzzMeet",
            _ => "Gruppe"
        };
    }

    /// <summary>
    /// "Event: Party" is shown as "Party"; other titles are unchanged.
    /// </summary>
    private static string DisplayConversationTitle(ConversationDto conversation)
        => conversation.Title.StartsWith("Event:", StringComparison.OrdinalIgnoreCase)
            ? conversation.Title["Event:".Length..].TrimStart()
            : conversation.Title;

    private static string Initial(string? value)
    {
        var first = value?.Trim().FirstOrDefault();
        // A null value gives null and an empty or whitespace-only value gives '\0', and both fall
        // back to "B".
        return first is null or '\0' ? "B" : char.ToUpperInvariant(first.Value).ToString();
    }
    /// <summary>
    /// Clicking the open row closes its menu; clicking another row moves the menu there.
    /// </summary>
    private void ToggleMenu(Guid conversationId)
        => openMenuConversationId = openMenuConversationId == conversationId ? null : conversationId;

    private async Task Archive(Guid conversationId, bool archived)
    {
        openMenuConversationId = null;
        await Client.ArchiveConversationAsync(conversationId, archived);
    }

    private async Task Delete(Guid conversationId)
    {
        openMenuConversationId = null;
        await Client.DeleteConversationAsync(conversationId);
    }

    private async Task ToggleBlock(Guid conversationId)
    {
        openMenuConversationId = null;
        // Passes the negated current state, so each call flips the block.
        await Client.BlockConversationAsync(conversationId, !Client.IsConversationBlocked(conversationId));
    }

    protected override async Task OnParametersSetAsync()
    {
        // ToList fixes the set of missing ids before any download starts; the downloads then run
        // concurrently.
        await Task.WhenAll(Client.Conversations
            .Select(x => x.AvatarMediaId)
            .OfType<Guid>()
            .Distinct()
            .Where(x => !avatarSources.ContainsKey(x))
            .ToList()
            .Select(LoadAvatarAsync));

        // The visible list is copied first and its messages are loaded one conversation at a time.
        foreach (var conversation in Client.VisibleConversations(showArchived).ToList())
        {
            try
            {
                // Reactions are skipped so the preview shows the newest real message among the
                // last 20.
                var latest = (await Client.LoadMessagesAsync(conversation.Id, takeOverride: 20))
                    .Where(x => x.Type != MessageType.Reaction)
                    .OrderByDescending(x => x.CreatedUtc)
                    .FirstOrDefault();
                // Removing the entry makes preview and ordering fall back to the server fields.
                if (latest is null) lastLocalMessages.Remove(conversation.Id);
                else lastLocalMessages[conversation.Id] = latest;
            }
            catch
            {
                lastLocalMessages.Remove(conversation.Id);
            }
        }
    }

    private async Task LoadAvatarAsync(Guid mediaId)
    {
        try
        {
            var (stream, mimeType) = await Client.DownloadMediaAsync(mediaId);
            // The downloaded stream is disposed after being copied into memory and encoded as a
            // base64 data URI.
            await using (stream)
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);
                avatarSources[mediaId] = $"data:{mimeType};base64,{Convert.ToBase64String(ms.ToArray())}";
            }
        }
        catch
        {
            // Any failure drops the entry so no stale source remains and the avatar is retried
            // later.
            avatarSources.Remove(mediaId);
        }
    }
}
