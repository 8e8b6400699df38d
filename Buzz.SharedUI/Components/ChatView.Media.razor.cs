/*
 * Handles the media side of the chat view: building short previews and message text (links,
 * emoji-only messages, collapsible long text), capturing or picking media, sending it, recording
 * voice messages, downloading attachments and stepping through a media viewer. A photo or video
 * capture is first staged in the pending fields for review, and SendCapturedReview or
 * DiscardCaptured then ends that stage. Sending adds a Local placeholder to messages, stores its
 * preview in mediaSources, and starts a background upload. When the upload finishes, the
 * placeholder is either dropped and the list reloaded, or marked Failed. Errors from these paths
 * are shown to the user through chatError rather than thrown.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds a one-line German preview for a message. For poll, GIF and sticker types it parses
    /// PlainText, and it falls back to a plain label when parsing yields null. A system message
    /// that parses as call history shows its kind and duration, so a 75-second video call reads
    /// "Videoanruf 1:15". BuzzMeets wins over the Video flag.
    /// </summary>
    private static string MeetChatPreview(LocalMessageRecord message)
    {
        return message.Type switch
        {
            MessageType.Image => "Bild",
            MessageType.Voice => "Sprachnachricht",
            MessageType.Video => "Video",
            MessageType.File => "Datei",
            MessageType.Poll => TryReadChatPoll(message.PlainText) is { } poll ? $"Abstimmung: {poll.Question}" : "Abstimmung",
            MessageType.Gif => TryReadGif(message.PlainText) is { } gif ? $"GIF: {gif.Title}" : "GIF",
            MessageType.Sticker => TryReadSticker(message.PlainText) is { } sticker ? $"Sticker: {sticker.Label}" : "Sticker",
            MessageType.System => TryReadCallHistory(message.PlainText) is { } call
                ? $"{(call.BuzzMeets ? "BuzzMeets" : call.Video ? "Videoanruf" : "Audioanruf")} {FormatCallDuration(call.DurationSeconds)}"
                : message.PlainText,
            _ => message.PlainText
        };
    }

    /// <summary>
    /// Uses the same precedence as the preview: BuzzMeets first, then Video, otherwise audio.
    /// </summary>
    private static string CallHistoryTitle(CallHistoryPayload call)
        => call.BuzzMeets ? "BuzzMeets" : call.Video ? "Videoanruf" : "Audioanruf";

    /// <summary>
    /// A BuzzMeets entry reopens the meet for this conversation through the callback. Any other
    /// entry starts a new call with the same video flag as the recorded one.
    /// </summary>
    private async Task ReturnCall(CallHistoryPayload call)
    {
        if (call.BuzzMeets) await OnOpenMeet.InvokeAsync(ConversationId);
        else await StartCall(call.Video);
    }

    /// <summary>
    /// A text that is a single Buzz emoji gets the emoji-only class and a sprite span in place of
    /// text. Any other text is linkified and, when long, followed by a More/Less toggle.
    /// </summary>
    private RenderFragment TextMessageContent(LocalMessageRecord message)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            // The emoji lookup here and the one on the next line must agree, so the class and the
            // rendered span always match.
            builder.AddAttribute(1, "class", "text-message " +
                (FindSingleBuzzEmoji(message.PlainText) is null ? "" : "emoji-only-message"));
            if (FindSingleBuzzEmoji(message.PlainText) is { } emoji)
            {
                builder.OpenElement(2, "span");
                builder.AddAttribute(3, "class", $"chat-message-emoji {BuzzEmojiAnimationClass(emoji)}");
                builder.AddAttribute(4, "title", emoji.Label);
                builder.AddAttribute(5, "style", BuzzEmojiSpriteStyle(emoji));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(6, "span");
                builder.AddContent(7, LinkifiedText(DisplayedText(message)));
                builder.CloseElement();
                if (ShouldCollapseText(message.PlainText))
                {
                    builder.OpenElement(8, "button");
                    builder.AddAttribute(9, "class", "text-more");
                    // Stops the toggle click from bubbling to click handlers on enclosing
                    // elements.
                    builder.AddEventStopPropagationAttribute(10, "onclick", true);
                    // The lambda captures this message's id. The event callback re-renders the
                    // component, so the label and DisplayedText pick up the new set state.
                    builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTextExpanded(message.MessageId)));
                    builder.AddContent(12, expandedTextMessages.Contains(message.MessageId) ? "Weniger" : "Mehr");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Collapsed text is cut to TextPreviewLength characters, trailing whitespace is removed and
    /// "..." is appended. The slice is in range because ShouldCollapseText guarantees the text is
    /// longer than the limit.
    /// </summary>
    private string DisplayedText(LocalMessageRecord message)
    {
        if (!ShouldCollapseText(message.PlainText) || expandedTextMessages.Contains(message.MessageId))
            return message.PlainText;
        return message.PlainText[..TextPreviewLength].TrimEnd() + "...";
    }

    /// <summary>
    /// Walks the regex matches left to right. Text between matches is emitted as plain content, and
    /// each candidate URL is emitted as an anchor or as plain text. The sequence counter grows with
    /// the number of pieces in the text.
    /// </summary>
    private RenderFragment LinkifiedText(string value)
    {
        return builder =>
        {
            var sequence = 0;
            var lastIndex = 0;
            foreach (Match match in Regex.Matches(value, @"https?://[^\s<>\""']+", RegexOptions.IgnoreCase))
            {
                if (match.Index > lastIndex)
                    builder.AddContent(sequence++, value[lastIndex..match.Index]);

                // Trailing punctuation such as a closing bracket or full stop is removed so a link
                // at the end of a sentence does not swallow it; the link text shows the trimmed
                // form, and the removed characters follow it as plain text.
                var candidate = match.Value.TrimEnd('.', ',', '!', '?', ':', ';', ')', ']', '}');
                // Only a candidate that parses as an absolute http or https URI becomes a link. A
                // candidate that fails to parse stays as plain text.
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    builder.OpenElement(sequence++, "a");
                    builder.AddAttribute(sequence++, "class", "chat-link");
                    builder.AddAttribute(sequence++, "href", uri.AbsoluteUri);
                    builder.AddAttribute(sequence++, "target", "_blank");
                    // Opens the link in a new tab without giving that page access to window.opener
                    // or a referrer.
                    builder.AddAttribute(sequence++, "rel", "noopener noreferrer");
                    builder.AddContent(sequence++, candidate);
                    builder.CloseElement();
                }
                else builder.AddContent(sequence++, candidate);

                // Advances past the trimmed candidate only, so the text that follows resumes with
                // the removed punctuation.
                lastIndex = match.Index + candidate.Length;
            }
            // Emits whatever follows the last link, including any punctuation trimmed from it.
            if (lastIndex < value.Length) builder.AddContent(sequence, value[lastIndex..]);
        };
    }

    /// <summary>
    /// Strictly greater than, so a text exactly TextPreviewLength long is never collapsed.
    /// </summary>
    private static bool ShouldCollapseText(string value) => value.Length > TextPreviewLength;

    private void ToggleTextExpanded(Guid messageId)
    {
        // Add returns false when the id is already present, so a second toggle removes it again.
        if (!expandedTextMessages.Add(messageId)) expandedTextMessages.Remove(messageId);
    }

    private static string FormatMessageTimestamp(DateTimeOffset value)
    {
        // Compares dates in local time: today's messages show only "HH:mm", while older ones also
        // show "dd.MM.yyyy".
        var local = value.LocalDateTime;
        return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd.MM.yyyy HH:mm");
    }

    private static string FormatCallDuration(int seconds)
    {
        // Negative durations are clamped to zero. 75 becomes "1:15", and 3725 becomes "1:02:05"
        // because it reaches an hour.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    /// <summary>
    /// Local and any other unlisted state fall back to "Lokal gespeichert".
    /// </summary>
    private static string DeliveryTitle(LocalDeliveryState state) => state switch
    {
        LocalDeliveryState.Delivered => "Zugestellt",
        LocalDeliveryState.Failed => "Fehlgeschlagen",
        LocalDeliveryState.Sent => "Gesendet",
        _ => "Lokal gespeichert"
    };

    /// <summary>
    /// Camera captures go through staging for review first, while the pick actions below send right
    /// away as a deck.
    /// </summary>
    private Task CapturePhoto() => StageCapturedAction(() => MediaCapture.CapturePhotoAsync(), MessageType.Image);
    private Task PickPhoto() => RunMediaDeckAction(() => MediaCapture.PickPhotosAsync(), MessageType.Image);
    private Task CaptureVideo() => StageCapturedAction(() => MediaCapture.CaptureVideoAsync(), MessageType.Video);
    private Task PickVideo() => RunMediaDeckAction(() => MediaCapture.PickVideosAsync(), MessageType.Video);
    private Task PickFile() => RunMediaDeckAction(() => MediaCapture.PickFilesAsync(), MessageType.File);
    /// <summary>
    /// Sends one media item immediately. A failure from the picker or the send is shown as
    /// chatError and triggers a re-render.
    /// </summary>
    private async Task RunMediaAction(Func<Task<CapturedMedia>> action, MessageType type)
    { try { await SendCaptured(await action(), type); } catch (Exception ex) { chatError = "Medium konnte nicht geöffnet werden: " + ex.Message; await InvokeAsync(StateHasChanged); } }

    /// <summary>
    /// A null result means the capture was cancelled, and nothing is staged. The whole content is
    /// buffered once to build a data-URL preview, and the staged copy gets its own stream over the
    /// same bytes so the source stream can be released.
    /// </summary>
    private async Task StageCapturedAction(Func<Task<CapturedMedia?>> action, MessageType type)
    {
        try
        {
            chatError = "";
            attachmentOpen = false;
            var media = await action();
            if (media is null) return;
            MemoryStream? buffer = null;
            try
            {
                buffer = new MemoryStream();
                await media.Content.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                var preview = "data:" + media.MimeType + ";base64," + Convert.ToBase64String(bytes);
                // The with-copy keeps the name, duration and other fields and swaps only the
                // stream.
                pendingCaptured = media with { Content = new MemoryStream(bytes) };
                pendingCapturedType = type;
                pendingCapturedPreview = preview;
            }
            finally
            {
                // Runs on success and failure alike, so both the buffer and the capture's own
                // stream are always released.
                if (buffer is not null) await buffer.DisposeAsync();
                await media.Content.DisposeAsync();
            }
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) { chatError = "Aufnahme konnte nicht gestartet werden: " + ex.Message; await InvokeAsync(StateHasChanged); }
    }

    private async Task SendCapturedReview()
    {
        // The pending fields are cleared before the await, so a repeated click finds nothing left
        // to send.
        var media = pendingCaptured;
        var type = pendingCapturedType;
        pendingCaptured = null;
        pendingCapturedPreview = null;
        if (media is not null) await SendCaptured(media, type);
    }

    private async Task DiscardCaptured()
    {
        // The staged stream belongs to the component until sent, so discarding must release it.
        if (pendingCaptured?.Content is not null) await pendingCaptured.Content.DisposeAsync();
        pendingCaptured = null;
        pendingCapturedPreview = null;
    }

    /// <summary>
    /// Picked items go through the deck path, which sends a single item on its own.
    /// </summary>
    private async Task RunMediaDeckAction(Func<Task<IReadOnlyList<CapturedMedia>>> action, MessageType type)
    { try { await SendCapturedDeck(await action(), type); } catch (Exception ex) { chatError = "Medium konnte nicht geöffnet werden: " + ex.Message; await InvokeAsync(StateHasChanged); } }

    private async Task SendCaptured(CapturedMedia media, MessageType type)
    {
        try
        {
            chatError = "";
            attachmentOpen = false;
            // Empty media returns here after the error and attachment panel have already been
            // reset.
            if (media is null) return;
            var tempMessageId = Guid.NewGuid();
            byte[] bytes;
            try
            {
                await using (var ms = new MemoryStream())
                {
                    await media.Content.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }
            }
            finally
            {
                if (media.Content is not null) await media.Content.DisposeAsync();
            }

            var mimeType = NormalizeMimeType(media.MimeType, type);
            EnsureCapturedMediaIsValid(bytes, mimeType, type);
            // Guid.Empty as MediaId marks a placeholder. DownloadMediaPayload refuses Empty ids,
            // so an unsent item cannot be downloaded.
            var previewPayload = new MediaMessagePayload(Guid.Empty, mimeType, bytes.LongLength, "", "", "", media.DurationSeconds, media.FileName);
            // A preview supplied by the capture is used as is. Otherwise a data URL is built from
            // the bytes.
            var previewSource = media.PreviewSource ?? "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
            // Keyed by the temporary message id, so rendering finds the preview for the
            // placeholder.
            mediaSources[MediaSourceKey(tempMessageId, Guid.Empty)] = new MediaPreviewSource(previewSource, mimeType, media.FileName);
            // An optimistic placeholder is added with state Local; the background send later
            // replaces it or marks it Failed.
            messages.Add(new LocalMessageRecord(tempMessageId, ConversationId, Client.Auth.UserId, type, null,
                DateTimeOffset.UtcNow, JsonSerializer.Serialize(previewPayload), LocalMessageDirection.Outgoing, LocalDeliveryState.Local));
            scrollToBottom = true;
            StateHasChanged();
            await Js.InvokeAsync<object>("buzzAudio.sent");
            // The upload gets a fresh stream over the same bytes, with the normalized MIME type.
            var copy = media with { MimeType = mimeType, Content = new MemoryStream(bytes) };
            // Not awaited. The background task reports its own result back onto the placeholder.
            _ = SendMediaInBackground(tempMessageId, copy, type, bytes);
        }
        catch (Exception ex) { chatError = ex.Message; }
    }

    private async Task SendCapturedDeck(IReadOnlyList<CapturedMedia> mediaItems, MessageType type)
    {
        // An empty pick sends nothing, and a single item uses the single-media path and payload
        // shape.
        if (mediaItems.Count == 0) return;
        if (mediaItems.Count == 1) { await SendCaptured(mediaItems[0], type); return; }
        try
        {
            chatError = "";
            attachmentOpen = false;
            var tempMessageId = Guid.NewGuid();
            var payloads = new List<MediaMessagePayload>();
            var copies = new List<CapturedMedia>();
            foreach (var media in mediaItems)
            {
                byte[] bytes;
                try
                {
                    await using (var ms = new MemoryStream())
                    {
                        await media.Content.CopyToAsync(ms);
                        bytes = ms.ToArray();
                    }
                }
                finally
                {
                    if (media.Content is not null) await media.Content.DisposeAsync();
                }
                var mimeType = NormalizeMimeType(media.MimeType, type);
                EnsureCapturedMediaIsValid(bytes, mimeType, type);
                // Each item gets its own temporary id so its preview has a distinct key under the
                // shared message id.
                var temporaryPayload = new MediaMessagePayload(Guid.NewGuid(), mimeType, bytes.LongLength, "", "", "",
                    media.DurationSeconds, media.FileName);
                payloads.Add(temporaryPayload);
                var previewSource = media.PreviewSource ?? "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
                mediaSources[MediaSourceKey(tempMessageId, temporaryPayload.MediaId)] = new MediaPreviewSource(previewSource, mimeType, media.FileName);
                copies.Add(media with { MimeType = mimeType, Content = new MemoryStream(bytes) });
            }
            var deck = new MediaDeckPayload(payloads);
            // One placeholder message carries the whole deck as a MediaDeckPayload.
            messages.Add(new LocalMessageRecord(tempMessageId, ConversationId, Client.Auth.UserId, type, null,
                DateTimeOffset.UtcNow, JsonSerializer.Serialize(deck), LocalMessageDirection.Outgoing, LocalDeliveryState.Local));
            scrollToBottom = true;
            StateHasChanged();
            await Js.InvokeAsync<object>("buzzAudio.sent");
            _ = SendMediaDeckInBackground(tempMessageId, copies, type);
        }
        catch (Exception ex)
        {
            // The items after a failed one were not read yet; their streams are released here.
            foreach (var media in mediaItems) if (media.Content is not null) await media.Content.DisposeAsync();
            // Any exception from reading, validating or adding the items ends here as chatError.
            chatError = ex.Message;
        }
    }

    /// <summary>
    /// Called from JavaScript on drop. Entries without Base64 content are skipped, and every
    /// dropped file is sent as type File in one deck.
    /// </summary>
    [JSInvokable]
    public async Task FilesDropped(BrowserFile[] files)
    {
        dragHover = false;
        var deck = files
            .Where(x => !string.IsNullOrWhiteSpace(x.Base64))
            .Select(ToCapturedMedia)
            .ToList();
        await SendCapturedDeck(deck, MessageType.File);
    }

    /// <summary>
    /// Called from JavaScript while dragging so the drop zone can be highlighted.
    /// </summary>
    [JSInvokable]
    public Task SetDragHover(bool value)
    {
        dragHover = value;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Missing types default to application/octet-stream. A missing name becomes "datei-" plus the
    /// UTC time in yyyyMMddHHmmss. The Base64 text is decoded into an in-memory stream.
    /// </summary>
    private static CapturedMedia ToCapturedMedia(BrowserFile file)
    {
        var mimeType = string.IsNullOrWhiteSpace(file.Type) ? "application/octet-stream" : file.Type;
        return new CapturedMedia(
            string.IsNullOrWhiteSpace(file.Name) ? $"datei-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}" : file.Name,
            mimeType,
            new MemoryStream(Convert.FromBase64String(file.Base64)),
            file.DurationSeconds,
            file.Transcript);
    }

    /// <summary>
    /// On success the placeholder is dropped and the messages are reloaded. On failure it stays
    /// visible in Failed state with the error. Both updates run through InvokeAsync so they happen
    /// on the component's render context.
    /// </summary>
    private async Task SendMediaInBackground(Guid tempMessageId, CapturedMedia media, MessageType type, byte[] bytes)
    {
        try
        {
            await Client.SendMediaAsync(ConversationId, media, type);
            await InvokeAsync(async () =>
            {
                messages.RemoveAll(x => x.MessageId == tempMessageId);
                await LoadMessages(true);
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            await InvokeAsync(() =>
            {
                var message = messages.FirstOrDefault(x => x.MessageId == tempMessageId);
                if (message is not null)
                    messages[messages.IndexOf(message)] = message with { DeliveryState = LocalDeliveryState.Failed, ErrorMessage = ex.Message };
                chatError = ex.Message;
                StateHasChanged();
            });
        }
        finally
        {
            // The upload stream is disposed and the byte array is zeroed whatever the outcome. The
            // stream was built over this same array.
            await media.Content.DisposeAsync();
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Same flow as the single send, for a deck of items.
    /// </summary>
    private async Task SendMediaDeckInBackground(Guid tempMessageId, IReadOnlyList<CapturedMedia> copies, MessageType type)
    {
        try
        {
            await Client.SendMediaDeckAsync(ConversationId, copies, type);
            await InvokeAsync(async () =>
            {
                messages.RemoveAll(x => x.MessageId == tempMessageId);
                await LoadMessages(true);
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            await InvokeAsync(() =>
            {
                var message = messages.FirstOrDefault(x => x.MessageId == tempMessageId);
                if (message is not null)
                    messages[messages.IndexOf(message)] = message with { DeliveryState = LocalDeliveryState.Failed, ErrorMessage = ex.Message };
                chatError = ex.Message;
                StateHasChanged();
            });
        }
        finally
        {
            // Releases every copy's stream, whether the deck upload succeeded or failed.
            foreach (var copy in copies) await copy.Content.DisposeAsync();
        }
    }

    private async Task ToggleVoiceRecording()
    {
        try
        {
            chatError = "";
            // The recorder's own state decides whether this call starts or stops a recording.
            if (!MediaCapture.IsVoiceRecording)
            {
                voiceRecordingUi = true;
                // Start and clock share one instant, so the elapsed time shows zero before the
                // first tick.
                voiceRecordingStartedUtc = voiceRecordingClockUtc = DateTimeOffset.UtcNow;
                StartVoiceRecordingTicker();
                StateHasChanged();
                // The recording UI is shown before the await so it reacts at once.
                await MediaCapture.StartVoiceRecordingAsync();
            }
            else
            {
                voiceRecordingUi = false;
                StopVoiceRecordingTicker();
                voiceRecordingStartedUtc = null;
                StateHasChanged();
                // The UI is reset before stopping, then the recording is sent optimistically.
                var voice = await MediaCapture.StopVoiceRecordingAsync();
                await SendVoiceCapturedOptimistic(voice);
            }
        }
        catch (Exception ex)
        {
            // Resyncs the UI with the recorder's real state. The ticker is stopped only if no
            // recording is running.
            voiceRecordingUi = MediaCapture.IsVoiceRecording;
            if (!voiceRecordingUi)
            {
                StopVoiceRecordingTicker();
                voiceRecordingStartedUtc = null;
            }
            chatError = ex.Message;
        }
    }

    private void StartVoiceRecordingTicker()
    {
        // Stops any earlier ticker first so two loops never update the clock at once.
        StopVoiceRecordingTicker();
        voiceRecordingTickerCts = new CancellationTokenSource();
        _ = RunVoiceRecordingTicker(voiceRecordingTickerCts.Token);
    }

    private async Task RunVoiceRecordingTicker(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // Updates the clock once a second. Cancelling the token makes the wait throw
            // OperationCanceledException, which is caught below and quietly ends the loop.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                voiceRecordingClockUtc = DateTimeOffset.UtcNow;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void StopVoiceRecordingTicker()
    {
        // Cancels, then disposes, then clears the field, so repeated calls do nothing.
        voiceRecordingTickerCts?.Cancel();
        voiceRecordingTickerCts?.Dispose();
        voiceRecordingTickerCts = null;
    }

    private async Task OpenMedia(string payloadJson)
    {
        // Downloads and decrypts the media, then hands the stream to the viewer. The name falls
        // back to "buzz-" plus the media id. The stream is disposed once OpenAsync has finished.
        var payload = JsonSerializer.Deserialize<MediaMessagePayload>(payloadJson);
        if (payload is null) return;
        await using var stream = await Client.DownloadDecryptedMediaAsync(payload);
        await MediaViewer.OpenAsync(payload.FileName ?? $"buzz-{payload.MediaId}", payload.MimeType, stream);
    }

    private async Task DownloadMediaPayload(MediaMessagePayload payload)
    {
        // Skips placeholders and a second request for the item that is already downloading.
        if (payload.MediaId == Guid.Empty || downloadingMediaId == payload.MediaId) return;
        try
        {
            chatError = "";
            downloadingMediaId = payload.MediaId;
            downloadProgress = 0;
            savingDownload = false;
            await InvokeAsync(StateHasChanged);

            await using var stream = await Client.DownloadDecryptedMediaAsync(payload);
            await using var ms = new MemoryStream();
            var buffer = new byte[64 * 1024];
            var copied = 0L;
            // Max(..., 1) avoids dividing by zero when the payload length is 0.
            var expectedLength = Math.Max(payload.Length, 1);
            var lastReportedProgress = -1;
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await ms.WriteAsync(buffer.AsMemory(0, read));
                copied += read;
                // Progress is capped at 99 until the stream ends, even if more bytes arrive than
                // Length announced. For a length of 1,000,000 with 64 KiB reads: 6, then 13, then
                // 19 are reported, each at least 5 points above the last.
                var progress = Math.Min(99, (int)(copied * 100 / expectedLength));
                if (progress >= lastReportedProgress + 5)
                {
                    lastReportedProgress = progress;
                    downloadProgress = progress;
                    await InvokeAsync(StateHasChanged);
                }
            }
            downloadProgress = 100;
            savingDownload = true;
            await InvokeAsync(StateHasChanged);
            // The whole decrypted file is passed to JavaScript as Base64, along with a safe file
            // name.
            await Js.InvokeAsync<object>("buzzMedia.download", SafeFileName(payload.FileName, payload.MediaId, payload.MimeType), NormalizeMimeType(payload.MimeType, MessageType.File), Convert.ToBase64String(ms.ToArray()));
        }
        catch (Exception ex) { chatError = ex.Message; }
        finally
        {
            // Resets the download state on success and on error alike, so the label returns to
            // "Download".
            downloadingMediaId = null;
            downloadProgress = 0;
            savingDownload = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsDownloading(MediaMessagePayload payload)
        => downloadingMediaId == payload.MediaId;

    /// <summary>
    /// Shows "Wird gespeichert" while saving, progress while loading, and "Download" for any other
    /// item.
    /// </summary>
    private string DownloadLabel(MediaMessagePayload payload)
        => IsDownloading(payload)
            ? savingDownload ? "Wird gespeichert …" : $"Lädt {downloadProgress}%"
            : "Download";

    private async Task DownloadCurrentViewerMedia()
    {
        if (viewerSources.Count == 0) return;
        // Clamps the index so a stale viewerIndex still selects a valid source.
        var source = viewerSources[Math.Clamp(viewerIndex, 0, viewerSources.Count - 1)];
        if (mediaPayloadsBySource.TryGetValue(source.Source, out var payload))
        {
            await DownloadMediaPayload(payload);
            return;
        }

        // Sources without a known payload, such as local previews, are saved straight from their
        // data URL.
        await Js.InvokeAsync<object>("buzzMedia.downloadDataUrl", source.FileName, source.Source);
    }

    private async Task OpenMediaDeck(LocalMessageRecord message, int startIndex)
    {
        var payloads = ReadMediaPayloads(message.PlainText);
        if (payloads.Count == 0) return;
        // Loads each preview in turn. Sources that are still missing afterwards are dropped from
        // the viewer list.
        for (var i = 0; i < payloads.Count; i++) await EnsureMediaPreviewLoaded(message, payloads[i]);
        viewerSources = payloads
            .Select(x => mediaSources.GetValueOrDefault(MediaSourceKey(message.MessageId, x.MediaId)))
            .Where(x => x is not null)
            .Select(x => x!)
            .ToList();
        if (viewerSources.Count == 0) return;
        // With 3 payloads of which 1 is missing, a startIndex of 2 is clamped to 1.
        viewerIndex = Math.Clamp(startIndex, 0, viewerSources.Count - 1);
    }

    private void CloseMediaViewer() { viewerSources = []; viewerIndex = 0; }
    /// <summary>
    /// Wraps around: with 3 sources, going back from 0 gives (0 - 1 + 3) % 3 = 2. An empty list
    /// gives 0.
    /// </summary>
    private void PreviousMedia() => viewerIndex = viewerSources.Count == 0 ? 0 : (viewerIndex - 1 + viewerSources.Count) % viewerSources.Count;
    /// <summary>
    /// Going forward wraps as well: with 3 sources, moving on from 2 gives 0.
    /// </summary>
    private void NextMedia() => viewerIndex = viewerSources.Count == 0 ? 0 : (viewerIndex + 1) % viewerSources.Count;
}
