using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Buzz.Contracts;
using Buzz.SharedUI.Services;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
    /// <summary>
    /// Upper bound on characters shown for a text preview.
    /// </summary>
    private const int TextPreviewLength = 900;
    private Guid loadedConversationId;
    private bool attachmentOpen;
    private bool callActive;
    private bool showSecurity;
    private ConversationSecurityDto? conversationSecurity;
    private bool videoCall;
    private Guid? downloadingMediaId;
    private int downloadProgress;
    private bool savingDownload;
    private DateTimeOffset? callStartedUtc;
    private DotNetObjectReference<ChatView>? dropInterop;
    private ElementReference timelineRef;
    private ElementReference chatPageRef;
    private ElementReference composerTextRef;
    private ElementReference meetChatMessagesRef;
    private bool scrollToBottom;
    private bool meetChatScrollToBottom;
    private bool resizeComposer;
    private bool focusComposer;
    private Guid? avatarMediaId;
    private string? peerAvatarSource;
    private bool voiceRecordingUi;
    private CapturedMedia? pendingCaptured;
    private MessageType pendingCapturedType;
    private string? pendingCapturedPreview;
    private DateTimeOffset? voiceRecordingStartedUtc;
    private CancellationTokenSource? voiceRecordingTickerCts;
    private bool chatMenuOpen;
    private bool conversationInviteOpen;
    private bool showParticipants;
    private bool participantsLoading;
    private Guid? participantsOpenedForConversationId;
    /// <summary>
    /// Compared with the incoming open-request id so that the same request is not handled twice
    /// across renders.
    /// </summary>
    private int handledParticipantsOpenRequestId;
    private bool composerEmojiOpen;
    private bool sending;
    private EmojiTab emojiTab = EmojiTab.Gifs;
    private bool pollComposerOpen;
    private bool pollMultiple;
    private Guid? reactionPickerMessageId;
    private Guid? quickReactionMessageId;
    private bool reactionPickerOpensDown;
    private int viewerIndex;
    private bool queuePreviewLoad;
    private bool chatLoading;
    private bool dragHover;
    private bool keepScrollPositionAfterPreview;
    /// <summary>
    /// Incremented on every conversation load so that a late result from an earlier load can be
    /// recognized and ignored.
    /// </summary>
    private int loadVersion;
    private int meetPage;
    private string? speakingHostId;
    private bool speakerphoneEnabled;
    private bool recordingCall;
    private bool transcribingCall;
    private bool handRaised;
    private bool screenSharing;
    private Guid? recordingOwnerUserId;
    private Guid? transcriptOwnerUserId;
    private string? screenSharePresenterName;
    private bool screenShareAttachPending;
    private Guid? knownRemoteCallUserId;
    private bool autoStartedMeet;
    private bool handledInitialCallSignal;
    private bool inviteOpen;
    private bool meetChatOpen;
    private bool meetChatEmojiOpen;
    private int meetChatUnreadCount;
    private CancellationTokenSource? meetTimeTickerCts;
    /// <summary>
    /// MinValue makes the first guest-lobby load check always see the time as elapsed.
    /// </summary>
    private DateTimeOffset lastGuestLobbyLoad = DateTimeOffset.MinValue;
    private const int MeetPageSize = 10;
    /// <summary>
    /// Local storage keys include a version suffix, so changing the stored format under the same
    /// key would make old entries unreadable.
    /// </summary>
    private const string RecentEmojiStorageKey = "buzz.recent-emojis.v1";
    private const string ReactionUsageStorageKey = "buzz.reaction-usage.v1";
    /// <summary>
    /// Prefix that marks a chat message as a poll vote, kept separate from ordinary text.
    /// </summary>
    private const string ChatPollVotePrefix = "poll:";
    /// <summary>
    /// Remote URLs are fetched from the hosting services whenever a GIF is shown. MediaUrl and
    /// PreviewUrl are identical, so the preview loads the full GIF.
    /// </summary>
    private static readonly GifPayload[] BuiltInGifs =
    [
        new()
        {
            MediaUrl = "https://c.tenor.com/dyeCAd_7aDoAAAAC/tenor.gif",
            PreviewUrl = "https://c.tenor.com/dyeCAd_7aDoAAAAC/tenor.gif",
            Title = "Drift away"
        },
        new()
        {
            MediaUrl = "https://c.tenor.com/9Ol6OriB____oSAd/tenor.gif",
            PreviewUrl = "https://c.tenor.com/9Ol6OriB____oSAd/tenor.gif",
            Title = "Confess"
        },
        new()
        {
            MediaUrl = "https://media.giphy.com/media/3o7TKStw4ZcDushOeA/giphy.gif",
            PreviewUrl = "https://media.giphy.com/media/3o7TKStw4ZcDushOeA/giphy.gif",
            Title = "Coffee"
        }
    ];

    /// <summary>
    /// Row 0 feeds the hug pack and rows 1 and onward feed the meet series. Adding or reordering
    /// rows changes the generated ids and media paths of every later series.
    /// </summary>
    private static readonly string[][] StickerLabels =
    [
        ["Hug", "OK", "Hi", "Checked", "Wow", "Thanks", "Bye", "Wait"],
        ["Facepalm", "Bow", "Evil", "Rage", "Devil", "Angel", "Clown", "Hmm"],
        ["Cat Evil", "Dog Evil", "Penguin Evil", "Dragon", "Zombie", "Skull", "Bot", "Poop"],
        ["Facepalm", "Nuh-Uh", "Hmm", "Yep", "Yeah", "Nu-Uh", "Heh", "Dump"],
        ["Dump", "Nuh-uh", "Yeah", "Whoa", "Nu-Uh", "Whoops", "Cool", "Duh"]
    ];

    /// <summary>
    /// Base and text stickers have no PreviewUrl, unlike the generated packs, which set it to their
    /// MediaUrl.
    /// </summary>
    private static readonly StickerPayload[] BaseStickers =
    [
        new() { Id = "built-in-hug", MediaUrl = "asset://sticker/hug", Emoji = "\U0001FAC2", Label = "Hug", Description = "Buzz Hug", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-ok", MediaUrl = "asset://sticker/ok", Emoji = "\U0001F44C", Label = "OK", Description = "Buzz OK", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-hi", MediaUrl = "asset://sticker/hi", Emoji = "\U0001F44B", Label = "Hi", Description = "Buzz Hi", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-checked", MediaUrl = "asset://sticker/checked", Emoji = "✓", Label = "Checked", Description = "Buzz Checked", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-wow", MediaUrl = "asset://sticker/wow", Emoji = "\U0001F62E", Label = "Wow", Description = "Buzz Wow", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-thanks", MediaUrl = "asset://sticker/thanks", Emoji = "\U0001F64F", Label = "Thanks", Description = "Buzz Thanks", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-bye", MediaUrl = "asset://sticker/bye", Emoji = "\U0001F44B", Label = "Bye", Description = "Buzz Bye", Kind = "Base", Series = "Buzz machine" },
        new() { Id = "built-in-wait", MediaUrl = "asset://sticker/wait", Emoji = "⏳", Label = "Wait", Description = "Buzz Wait", Kind = "Base", Series = "Buzz machine" }
    ];

    private static readonly StickerPayload[] TextStickers =
    [
        new() { Id = "built-in-dump", MediaUrl = "asset://sticker/dump", Emoji = "❌", Label = "Dump", Description = "Buzz Dump", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-nuh-uh", MediaUrl = "asset://sticker/nuh-uh", Emoji = "❌", Label = "Nuh-uh", Description = "Buzz Nuh-uh", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-yeah", MediaUrl = "asset://sticker/yeah", Emoji = "✓", Label = "Yeah", Description = "Buzz Yeah", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-whoa", MediaUrl = "asset://sticker/whoa", Emoji = "\U0001F62E", Label = "Whoa", Description = "Buzz Whoa", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-nu-uh", MediaUrl = "asset://sticker/nu-uh", Emoji = "❌", Label = "Nu-Uh", Description = "Buzz Nu-Uh", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-whoops", MediaUrl = "asset://sticker/whoops", Emoji = "!", Label = "Whoops", Description = "Buzz Whoops", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-cool", MediaUrl = "asset://sticker/cool", Emoji = "✓", Label = "Cool", Description = "Buzz Cool", Kind = "Text", Series = "Buzz machine" },
        new() { Id = "built-in-duh", MediaUrl = "asset://sticker/duh", Emoji = "?", Label = "Duh", Description = "Buzz Duh", Kind = "Text", Series = "Buzz machine" }
    ];

    /// <summary>
    /// Order here is base, text, the hug pack from StickerLabels row 0, then the meet series from
    /// rows 1 to 4. The meet series index restarts at 0 after Skip(1), so StickerLabels row 1
    /// becomes series 0 and gets ids such as "built-in-meet-0-3". The hug pack and the base
    /// stickers both produce a "Hug" label but differ in Id and MediaUrl.
    /// </summary>
    private static readonly StickerPayload[] BuiltInStickers =
    [
        .. BaseStickers,
        .. TextStickers,
        .. StickerLabels[0].Select((label, index) => new StickerPayload
        {
            Id = $"built-in-hug-pack-{index}",
            MediaUrl = $"asset://sticker/hug/{index}",
            PreviewUrl = $"asset://sticker/hug/{index}",
            Emoji = label switch
            {
                "Hug" => "\U0001FAC2",
                "OK" => "\U0001F44C",
                "Hi" or "Bye" => "\U0001F44B",
                "Checked" => "✓",
                "Wow" => "\U0001F62E",
                "Thanks" => "\U0001F64F",
                _ => "⏳"
            },
            Label = label,
            Description = $"Buzz {label}",
            Kind = "Base",
            Series = "Buzz machine"
        }),
        .. StickerLabels.Skip(1).SelectMany((row, series) => row.Select((label, index) => new StickerPayload
        {
            Id = $"built-in-meet-{series}-{index}",
            MediaUrl = $"asset://meet/{series}/{index}",
            PreviewUrl = $"asset://meet/{series}/{index}",
                Emoji = "Meet",
                Label = label,
                Description = $"Meet {label}",
                Kind = "Meet",
                Series = MeetSeriesLabel(series)
            }))
    ];
    /// <summary>
    /// Static arrays are initialized in textual order, so ReactionEmojis and ComposerEmojis must
    /// stay above the arrays that spread them. Moving them below leaves those spreads reading null.
    /// </summary>
    private static readonly string[] ReactionEmojis = ["👍", "❤️", "😹", "😮", "😢", "🙏"];
    private static readonly string[] ComposerEmojis =
    [
        "😀", "😁", "😂", "😊", "😍", "😎", "😮", "😢",
        "🤔", "😴", "🙏", "👏", "🔥", "❤️", "✅", "🎉"
    ];
    /// <summary>
    /// Starts with the six quick reactions so they keep the leading positions. Later entries can
    /// repeat earlier ones, so callers should not assume the values are distinct.
    /// </summary>
    private static readonly string[] ExtendedReactionEmojis =
    [
        .. ReactionEmojis,
        "😀", "😁", "😂", "😊", "😍", "😎", "🥺", "😭",
        "😡", "🤯", "😱", "😷", "🤔", "🙄", "😴", "🤝",
        "👀", "💯", "❤️", "🎉", "🤣", "😇", "🤓", "😜",
        "😋", "😌", "😏", "😒", "😬", "🤐", "🤨", "😶",
        "🫡", "🫶", "💔", "🤟", "👌", "👋", "🙌", "😈",
        "🐶", "🐱", "🐭", "🐹", "🐰", "🦊", "🐻", "🐼",
        "🐨", "🐯", "🦁", "🐮", "🐷", "🐸", "🐵", "✅",
        "❌", "⚠️", "💡", "🔥", "✨", "💬", "📌", "📎",
        "📷", "🎥", "🎬", "🎵", "📞", "🎤", "🤺", "🎯",
        "🍎", "🍌", "🍓", "🍉", "🍔", "🍕", "🍟", "🌮",
        "☕", "🍷", "🍺", "🍵", "🎂", "🍰", "🍩", "🍪",
        "❤️", "🩷", "🩵", "💙", "💬"
    ];
    /// <summary>
    /// Composer emojis come first in their own order, followed by the extended reaction set minus
    /// anything already present. Entries that repeat inside ExtendedReactionEmojis itself are not
    /// removed.
    /// </summary>
    private static readonly string[] ExtendedComposerEmojis =
    [
        .. ComposerEmojis,
        .. ExtendedReactionEmojis.Where(emoji => !ComposerEmojis.Contains(emoji))
    ];
    /// <summary>
    /// Text-smiley labels laid out in five rows of eight. Matching against typed text depends on
    /// the exact characters, so case and backslash escaping matter; ":\\" is the two characters
    /// colon and backslash.
    /// </summary>
    private static readonly string[][] BuzzEmojiLabels =
    [
        [":)", ":(", ":p", "^_^", "@_@", ":d", ";)", ":o"],
        ["$_$", "o_o", "!_!", "8o|", "x_x", "o:)", "3:)", "T_T"],
        [">:(", ":|", "-_-", ":/", ":\\", ":s", ":3", ":z"],
        ["(N)", "(Y)", ":ok:", "(H)", "(C)", "(G)", "(F)", "(M)"],
        ["8)", "*_*", ":x", ":*", ";^)", ":v", ":u", "u_u"]
    ];
    /// <summary>
    /// Row and column positions mirror BuzzEmojiLabels one for one. Several values repeat on
    /// purpose of the mapping, so a value does not identify a single label.
    /// </summary>
    private static readonly string[][] BuzzEmojiValues =
    [
        ["🙂", "🙁", "😛", "😄", "😵", "😀", "😉", "😮"],
        ["💲", "😳", "❗", "😲", "😭", "😊", "😈", "😢"],
        ["😠", "😐", "😑", "🤨", "😕", "😚", "🤩", "🥴"],
        ["👎", "👍", "👌", "❤️", "🥶", "🤷‍♂️", "🥶", "🤮"],
        ["😎", "🤩", "😘", "😘", "😉", "✌️", "🤞", "😔"]
    ];
    /// <summary>
    /// Pairs each smiley label with the value at the same row and column of BuzzEmojiValues, so the
    /// two tables must keep identical shapes. A shorter row in BuzzEmojiValues throws
    /// IndexOutOfRangeException during type initialization. For example, row 0 column 1 pairs ":("
    /// with "🙁".
    /// </summary>
    private static readonly BuzzEmoji[] BuzzEmojis =
        BuzzEmojiLabels.SelectMany((row, rowIndex) => row.Select((label, index) => new BuzzEmoji(label, BuzzEmojiValues[rowIndex][index])))
            .ToArray();
}
