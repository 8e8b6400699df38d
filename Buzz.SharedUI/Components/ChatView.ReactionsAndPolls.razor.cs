/*
 * Sends polls, GIFs, stickers, reactions and in-meeting chat text, and rebuilds reaction chips and
 * poll tallies from the loaded messages list. Each send method serializes its payload to JSON and
 * sends it through Client with a message type. It clears chatError first and on success calls Load
 * to refresh messages. Errors are stored in chatError rather than rethrown. Reactions and poll
 * votes are both reaction messages, told apart by ChatPollVotePrefix on the emoji field. Recent
 * emojis and reaction usage counts live in fields and are mirrored to browser storage through
 * buzzStore calls whose failures are ignored.
 */
using System.Text.Json;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
    private async Task SendPoll()
    {
        // Options are entered one per line. Each is trimmed, blanks are dropped, case-insensitive
        // duplicates keep their first spelling, and at most 12 are kept. For example,
        // "Red\nred\n\n Blue " gives Red and Blue. Each option gets a fresh Guid, which poll votes
        // reference through ChatPollVoteKey.
        var options = pollOptionsText
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .Select(x => new ChatPollOptionPayload(Guid.NewGuid(), x))
            .ToList();
        // The count is taken after deduplication, so "A" and "a" on two lines count as one option
        // and the poll is rejected.
        if (string.IsNullOrWhiteSpace(pollQuestion) || options.Count < 2)
        {
            chatError = "Abstimmung braucht eine Frage und mindestens zwei Optionen.";
            return;
        }
        try
        {
            chatError = "";
            // pollMultiple becomes the poll's MultipleChoice flag, which ChatPollVoteUserIds later
            // reads to pick its counting rule.
            await Client.SendTextAsync(ConversationId, JsonSerializer.Serialize(new ChatPollPayload(pollQuestion.Trim(), pollMultiple, options)), type: MessageType.Poll);
            // The composer is closed only after a successful send; if sending throws, the question
            // and options stay in place.
            ClosePollComposer();
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private async Task SendGif(GifPayload gif)
    {
        try
        {
            chatError = "";
            composerEmojiOpen = false;
            // The whole GIF payload travels as the message text; TryReadGif reads it back.
            await Client.SendTextAsync(ConversationId, JsonSerializer.Serialize(gif), type: MessageType.Gif);
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private async Task SendSticker(StickerPayload sticker)
    {
        try
        {
            chatError = "";
            composerEmojiOpen = false;
            await Client.SendTextAsync(ConversationId, JsonSerializer.Serialize(sticker), type: MessageType.Sticker);
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private async Task ToggleMeetChat()
    {
        meetChatOpen = !meetChatOpen;
        if (meetChatOpen)
        {
            // Opening the panel resets the unread count and requests a scroll to the newest
            // message. A Load is triggered only when no messages are held yet.
            meetChatUnreadCount = 0;
            meetChatScrollToBottom = true;
            if (messages.Count == 0)
                await Load();
        }
        else
        {
            // The emoji picker is closed with the panel, so it starts closed the next time the
            // panel opens.
            meetChatEmojiOpen = false;
        }
    }

    private async Task SendMeetChatMessage()
    {
        // Blocking is checked here and in Send; polls, GIFs and stickers are sent without this
        // check.
        if (Client.IsConversationBlocked(ConversationId))
        {
            chatError = "Dieser Kontakt ist blockiert.";
            return;
        }
        // Whitespace-only input returns without setting an error.
        var text = meetChatText.Trim();
        if (text.Length == 0)
            return;
        try
        {
            chatError = "";
            // The input is cleared before the await, so a second Enter during the send finds empty
            // text and returns early.
            meetChatText = "";
            await Client.SendTextAsync(ConversationId, text);
            meetChatScrollToBottom = true;
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private async Task HandleMeetChatKeyDown(KeyboardEventArgs args)
    {
        // Shift+Enter falls through without sending.
        if (args.Key == "Enter" && !args.ShiftKey)
            await SendMeetChatMessage();
    }

    private void InsertMeetChatEmoji(string emoji)
    {
        meetChatEmojiOpen = false;
        // The emoji is appended to the end of the text, unlike InsertEmoji, which inserts through
        // a JS call at the composer element.
        meetChatText += emoji;
        meetChatScrollToBottom = true;
    }

    private async Task React(Guid messageId, string emoji)
    {
        try
        {
            chatError = "";
            quickReactionMessageId = null;
            await Client.SendReactionAsync(ConversationId, messageId, emoji);
            // Usage is counted only after SendReactionAsync succeeds, so a failed reaction does
            // not raise its rank in QuickReactionEmojis.
            await RememberReactionUsage(emoji);
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private async Task ReactFromPicker(Guid messageId, string emoji)
    {
        // Both the picker and the quick bar are closed before React runs.
        reactionPickerMessageId = null;
        quickReactionMessageId = null;
        await React(messageId, emoji);
    }

    private Task ToggleQuickReactions(Guid messageId)
    {
        reactionPickerMessageId = null;
        reactionPickerOpensDown = false;
        // Clicking the same message again closes the quick bar; clicking another message moves the
        // bar there. The picker is always closed, so at most one of the two is open.
        quickReactionMessageId = quickReactionMessageId == messageId ? null : messageId;
        return Task.CompletedTask;
    }

    private async Task ToggleReactionPickerAsync(Guid messageId)
    {
        quickReactionMessageId = null;
        if (reactionPickerMessageId == messageId)
        {
            reactionPickerMessageId = null;
            reactionPickerOpensDown = false;
            return;
        }
        reactionPickerMessageId = messageId;
        // The element id passed to JS uses the Guid's default hyphenated format. The returned bool
        // decides whether the picker renders below its anchor.
        reactionPickerOpensDown = await Js.InvokeAsync<bool>("buzzReactionPicker.shouldOpenDown", $"reaction-anchor-{messageId}");
    }

    private async Task InsertEmoji(string emoji)
    {
        // The recent list is updated before the text is inserted into the element held by
        // composerTextRef.
        await RememberRecentEmoji(emoji);
        composerEmojiOpen = false;
        resizeComposer = true;
        focusComposer = true;
        await Js.InvokeAsync<object>("buzzComposer.insert", composerTextRef, emoji);
    }

    private async Task LoadRecentEmojis()
    {
        try
        {
            var json = await Js.InvokeAsync<string?>("buzzStore.get", RecentEmojiStorageKey);
            var stored = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<List<string>>(json);
            // Any failure, from JS or from bad JSON, leaves an empty list. Blank entries are
            // dropped, duplicates keep their first position, and at most 20 are kept.
            recentEmojis = stored?.Where(emoji => !string.IsNullOrWhiteSpace(emoji)).Distinct().Take(20).ToList() ?? [];
        }
        catch
        {
            recentEmojis = [];
        }
    }

    private async Task RememberRecentEmoji(string emoji)
    {
        // Move-to-front: with [a, b, c], remembering b gives [b, a, c]. Beyond 20 entries the
        // oldest ones at the tail are cut.
        recentEmojis.RemoveAll(value => value == emoji);
        recentEmojis.Insert(0, emoji);
        if (recentEmojis.Count > 20)
            recentEmojis.RemoveRange(20, recentEmojis.Count - 20);
        try
        {
            // Storage errors are swallowed; the in-memory list stays updated for the current
            // session.
            await Js.InvokeAsync<object>("buzzStore.set", RecentEmojiStorageKey, JsonSerializer.Serialize(recentEmojis));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The heart always comes first, followed by up to two other emojis that FindBuzzEmoji knows,
    /// ranked by usage count with ties broken by ordinal key. With {A:5, B:5, C:2}, the result is
    /// heart, A, B.
    /// </summary>
    private IReadOnlyList<BuzzEmoji> QuickReactionEmojis
    {
        get
        {
            var popular = reactionUsage
                .Where(entry => entry.Key != "\u2764\uFE0F" && FindBuzzEmoji(entry.Key) is not null)
                .OrderByDescending(entry => entry.Value)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => FindBuzzEmoji(entry.Key))
                .Where(entry => entry is not null)
                .Cast<BuzzEmoji>()
                .Take(2)
                .ToArray();
            return [FindBuzzEmoji("\u2764\uFE0F")!, .. popular];
        }
    }

    private async Task LoadReactionUsage()
    {
        try
        {
            var json = await Js.InvokeAsync<string?>("buzzStore.get", ReactionUsageStorageKey);
            var stored = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            // Only entries with a non-blank key and a positive count survive loading; any failure
            // resets to empty.
            reactionUsage = stored?.Where(entry => !string.IsNullOrWhiteSpace(entry.Key) && entry.Value > 0).ToDictionary(entry => entry.Key, entry => entry.Value) ?? [];
        }
        catch
        {
            reactionUsage = [];
        }
    }

    private async Task RememberReactionUsage(string emoji)
    {
        // A missing key reads as 0, so the first use stores 1.
        reactionUsage[emoji] = reactionUsage.GetValueOrDefault(emoji) + 1;
        try
        {
            await Js.InvokeAsync<object>("buzzStore.set", ReactionUsageStorageKey, JsonSerializer.Serialize(reactionUsage));
        }
        catch
        {
        }
    }

    private async Task ArchiveChat()
    {
        chatMenuOpen = false;
        // If archiving throws, OnBack is not invoked, because this method has no catch.
        await Client.ArchiveConversationAsync(ConversationId, true);
        await OnBack.InvokeAsync();
    }

    private async Task DeleteChat()
    {
        chatMenuOpen = false;
        await Client.DeleteConversationAsync(ConversationId);
        await OnBack.InvokeAsync();
    }

    private async Task ToggleBlockChat()
    {
        chatMenuOpen = false;
        // The current block state is read and its opposite is sent, making this a toggle.
        await Client.BlockConversationAsync(ConversationId, !Client.IsConversationBlocked(ConversationId));
    }

    private void ToggleConversationInvite()
    {
        chatMenuOpen = false;
        conversationInviteOpen = !conversationInviteOpen;
        // The status message is cleared on every open and close.
        conversationInviteMessage = "";
    }

    private async Task CopyConversationInviteLink()
    {
        await Js.InvokeAsync<object>("buzzClipboard.copy", ConversationInviteLink);
        // The confirmation is set only after the JS copy call returns.
        conversationInviteMessage = "Link kopiert.";
    }

    private async Task CopyConversationInviteQr()
    {
        await Js.InvokeAsync<object>("buzzClipboard.copyQr", ConversationInviteQr, ConversationInviteLink);
        conversationInviteMessage = "QR-Code kopiert.";
    }

    private async Task Resend(LocalMessageRecord message)
    {
        try
        {
            chatError = "";
            IReadOnlyList<Guid>? attachments = null;
            // For media types, attachment ids must be recovered from the stored payload. If none
            // can be read, the resend stops silently. Other types are sent with no attachments,
            // keeping the reply target and type.
            if (message.Type is MessageType.Image or MessageType.Voice or MessageType.File)
            {
                var mediaPayloads = ReadMediaPayloads(message.PlainText);
                if (mediaPayloads.Count == 0)
                    return;
                attachments = mediaPayloads.Select(x => x.MediaId).ToList();
            }
            await Client.SendTextAsync(ConversationId, message.PlainText, message.ReplyToMessageId, message.Type, attachments);
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    /// <summary>
    /// Example: X adds, removes and re-adds an emoji, Y adds then removes it, and Z adds it; the
    /// group count is 2, listing X and Z. The count is per sender id, while names are distinct
    /// strings, so two senders with the same display name give a count of 2 with one name.
    /// </summary>
    private IEnumerable<ReactionGroup> ReactionGroups(Guid messageId)
    {
        // Poll votes share the reaction message type, so they are excluded by prefix here;
        // otherwise they would show up as emoji chips. Only each author's latest reaction per
        // emoji counts, so a later removal takes it back and a repeat counts once; the author list
        // is deduplicated by display name.
        return messages
            .Where(x => x.Type == MessageType.Reaction)
            .Select(x => new { Payload = TryReadReaction(x.PlainText), Message = x })
            .Where(x => x.Payload is not null && x.Payload.MessageId == messageId && !x.Payload.Emoji.StartsWith(ChatPollVotePrefix, StringComparison.Ordinal))
            .OrderBy(x => x.Message.CreatedUtc)
            .GroupBy(x => (x.Message.SenderUserId, x.Payload!.Emoji))
            .Select(x => x.Last())
            .Where(x => !x.Payload!.Remove)
            .GroupBy(x => x.Payload!.Emoji)
            .Select(x => new ReactionGroup(x.Key, x.Count(), x.Select(y => ReactionAuthorName(y.Message)).Distinct().ToList()));
    }

    private string ReactionAuthorName(LocalMessageRecord message)
    {
        // Own reactions get a fixed self label. Next come participant names, then cached names,
        // then a group label or the conversation title, and finally a generic default.
        if (message.SenderUserId == Client.Auth?.UserId || message.Direction == LocalMessageDirection.Outgoing)
            return "Du";
        var participant = conversationParticipants.FirstOrDefault(x => x.UserId == message.SenderUserId);
        if (participant is not null)
            return participant.DisplayName;
        if (reactionAuthorNames.TryGetValue(message.SenderUserId, out var name))
            return name;
        return CurrentConversation?.IsGroup == true ? "Teilnehmer" : CurrentConversation?.Title ?? "Kontakt";
    }

    private static ReactionPayload? TryReadReaction(string json)
    {
        // Malformed JSON yields null, so the callers' null filters skip that message.
        try { return JsonSerializer.Deserialize<ReactionPayload>(json); } catch { return null; }
    }

    private static ChatPollPayload? TryReadChatPoll(string json)
    {
        try { return JsonSerializer.Deserialize<ChatPollPayload>(json); } catch { return null; }
    }

    private static GifPayload? TryReadGif(string json)
    {
        try { return JsonSerializer.Deserialize<GifPayload>(json); } catch { return null; }
    }

    private static StickerPayload? TryReadSticker(string json)
    {
        try { return JsonSerializer.Deserialize<StickerPayload>(json); } catch { return null; }
    }

    /// <summary>
    /// Counts distinct voter ids, so repeated votes by one user count once.
    /// </summary>
    private int ChatPollVotes(Guid messageId, ChatPollPayload poll, Guid optionId)
        => ChatPollVoteUserIds(messageId, poll, optionId).Count;

    private bool ChatPollVotedByMe(Guid messageId, ChatPollPayload poll, Guid optionId)
        => ChatPollVoteUserIds(messageId, poll, optionId).Contains(Client.Auth?.UserId ?? Guid.Empty);

    private HashSet<Guid> ChatPollVoteUserIds(Guid messageId, ChatPollPayload poll, Guid optionId)
    {
        // Unlike ReactionGroups, entries with Remove set are dropped before grouping instead of
        // cancelling earlier votes.
        var votes = messages
            .Where(x => x.Type == MessageType.Reaction)
            .Select(x => new { Payload = TryReadReaction(x.PlainText), Message = x })
            .Where(x => x.Payload is not null
                && x.Payload.MessageId == messageId
                && x.Payload.Emoji.StartsWith(ChatPollVotePrefix, StringComparison.Ordinal)
                && !x.Payload.Remove)
            .OrderBy(x => x.Message.CreatedUtc)
            .ToList();
        if (poll.MultipleChoice)
            return votes.Where(x => x.Payload!.Emoji == ChatPollVoteKey(optionId)).Select(x => x.Message.SenderUserId).ToHashSet();
        // Single choice: each user's latest vote by CreatedUtc decides. A user who votes A and
        // then B counts only for B.
        return votes
            .GroupBy(x => x.Message.SenderUserId)
            .Select(x => x.Last())
            .Where(x => x.Payload!.Emoji == ChatPollVoteKey(optionId))
            .Select(x => x.Message.SenderUserId)
            .ToHashSet();
    }

    private async Task VoteChatPoll(Guid messageId, ChatPollPayload poll, Guid optionId)
    {
        try
        {
            chatError = "";
            // Each click sends a new vote record with Remove unset. In single-choice polls, the
            // latest record replaces the earlier choice in the tally.
            await Client.SendReactionAsync(ConversationId, messageId, ChatPollVoteKey(optionId));
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
    }

    private static string ChatPollVoteKey(Guid optionId)
        => $"{ChatPollVotePrefix}{optionId:N}";

    private static CallHistoryPayload? TryReadCallHistory(string json)
    {
        // Same pattern as the other readers: unparsable text yields null instead of throwing.
        try { return JsonSerializer.Deserialize<CallHistoryPayload>(json); } catch { return null; }
    }
}
