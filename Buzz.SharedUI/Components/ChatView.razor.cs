/*
 * Holds the chat component's per-instance state and builds its fixed catalogs of GIFs, stickers,
 * reaction and composer emoji, and shortcut-labelled emoji. The instance fields are flags, ids,
 * element references and cancellation sources that the component's methods read and change. The
 * catalogs are static readonly arrays that every instance shares. Static initializers run once, in
 * declaration order, and several arrays are derived from arrays declared above them. Moving
 * BaseStickers, TextStickers or the two emoji label tables below the arrays that read them would
 * make those arrays read null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Buzz.Contracts;
using Buzz.SharedUI.Services;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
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
    /// <summary>
    /// A DotNetObjectReference keeps this component reachable from JavaScript until it is disposed.
    /// </summary>
    private DotNetObjectReference<ChatView>? dropInterop;
    /// <summary>
    /// ElementReference values stay default until the referenced elements have rendered, so they
    /// can only be passed to JavaScript after the first render.
    /// </summary>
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
    private int handledParticipantsOpenRequestId;
    private bool composerEmojiOpen;
    private bool sending;
    /// <summary>
    /// The emoji panel starts on the GIF tab.
    /// </summary>
    private EmojiTab emojiTab = EmojiTab.Gif;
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
    private CallSignalEvent? handledInitialCallSignal;
    private bool inviteOpen;
    private bool meetChatOpen;
    private bool meetChatEmojiOpen;
    private int meetChatUnreadCount;
    private CancellationTokenSource? meetTimeTickerCts;
    private DateTimeOffset lastGuestLobbyLoad = DateTimeOffset.MinValue;
    private const int MeetPageSize = 10;
    /// <summary>
    /// The version suffix is part of the key. Changing either string reads and writes a different
    /// storage entry and leaves anything stored under the old key behind.
    /// </summary>
    private const string RecentEmojiStorageKey = "buzz.recent-emojis.v1";
    private const string ReactionUsageStorageKey = "buzz.reaction-usage.v1";
    private const string ChatPollVotePrefix = "poll:";
    /// <summary>
    /// Remote URLs are fetched from the hosting services whenever a GIF is shown; the picker shows
    /// the full GIF as its preview.
    /// </summary>
    private static readonly GifPayload[] BuiltInGifs =
    [
        new("https://c.tenor.com/dyeCAd_7aDoAAAAC/tenor.gif", "Drift away"),
        new("https://c.tenor.com/9Ol6OriB____oSAd/tenor.gif", "Confess"),
        new("https://media.giphy.com/media/3o7TKStw4ZcDushOeA/giphy.gif", "Coffee")
    ];

    /// <summary>
    /// Five rows of eight labels. Row 0 becomes the hug pack in BuiltInStickers, and rows 1 to 4
    /// become the meet series. BuiltInStickers therefore holds 8 + 8 + 8 + 32 = 56 entries.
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
    /// Base stickers are art only; text stickers carry their label as a caption drawn over the art.
    /// Both share the sheet "buzz-pack-01": base in slots 1-8, text in slots 9-16.
    /// </summary>
    private static readonly StickerPayload[] BaseStickers =
    [
        new("buzz-01-01", "Hug", "buzz-pack-01"),
        new("buzz-01-02", "OK", "buzz-pack-01"),
        new("buzz-01-03", "Hi", "buzz-pack-01"),
        new("buzz-01-04", "Checked", "buzz-pack-01"),
        new("buzz-01-05", "Wow", "buzz-pack-01"),
        new("buzz-01-06", "Thanks", "buzz-pack-01"),
        new("buzz-01-07", "Bye", "buzz-pack-01"),
        new("buzz-01-08", "Wait", "buzz-pack-01")
    ];

    /// <summary>
    /// The slot arguments 9 to 16 match the text slots named above. These labels are the same as
    /// StickerLabels row 4, which the meet series also turns into stickers: row 4 is series 3, so
    /// its stickers land on "buzz-pack-06".
    /// </summary>
    private static readonly StickerPayload[] TextStickers =
    [
        PhraseSticker(1, 9, "Dump"),
        PhraseSticker(1, 10, "Nuh-uh"),
        PhraseSticker(1, 11, "Yeah"),
        PhraseSticker(1, 12, "Whoa"),
        PhraseSticker(1, 13, "Nu-Uh"),
        PhraseSticker(1, 14, "Whoops"),
        PhraseSticker(1, 15, "Cool"),
        PhraseSticker(1, 16, "Duh")
    ];

    /// <summary>
    /// Order here is base, text, the hug pack from StickerLabels row 0, then the meet series from
    /// rows 1 to 4. The meet series index restarts at 0 after Skip(1), so StickerLabels row 1
    /// becomes series 0 and sheet "buzz-pack-03", e.g. "buzz-03-04" for its fourth sticker. The hug
    /// pack and the base stickers both produce a "Hug" label but sit on different sheets.
    /// </summary>
    private static readonly StickerPayload[] BuiltInStickers =
    [
        .. BaseStickers,
        .. TextStickers,
        .. StickerLabels[0].Select((label, index) => new StickerPayload(
            $"buzz-02-{index + 1:D2}", label, "buzz-pack-02")),
        .. StickerLabels.Skip(1).SelectMany((row, series) => row.Select((label, index) => new StickerPayload(
            $"buzz-{series + 3:D2}-{index + 1:D2}", label, $"buzz-pack-{series + 3:D2}")))
    ];
    /// <summary>
    /// These six reactions always come first in ExtendedReactionEmojis, so indexes 0 to 5 of both
    /// arrays hold the same emoji.
    /// </summary>
    private static readonly string[] ReactionEmojis = ["👍", "❤️", "😹", "😮", "😢", "🙏"];
    /// <summary>
    /// These 16 emoji always occupy indexes 0 to 15 of ExtendedComposerEmojis.
    /// </summary>
    private static readonly string[] ComposerEmojis =
    [
        "😀", "😁", "😂", "😊", "😍", "😎", "😮", "😢",
        "🤔", "😴", "🙏", "👏", "🔥", "❤️", "✅", "🎉"
    ];
    /// <summary>
    /// Collection expressions do not remove duplicates. "❤️" is in ReactionEmojis and is listed
    /// twice more below, so it appears three times; "💬" appears twice.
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
    /// ComposerEmojis comes first, followed by the remaining reaction emoji in their original
    /// order. Any emoji already in ComposerEmojis is dropped. For example, "👍" lands at index 16,
    /// and all three copies of "❤️" are removed. The filter checks only against ComposerEmojis, so
    /// "💬" is kept twice.
    /// </summary>
    private static readonly string[] ExtendedComposerEmojis =
    [
        .. ComposerEmojis,
        .. ExtendedReactionEmojis.Where(emoji => !ComposerEmojis.Contains(emoji))
    ];
    /// <summary>
    /// These text shortcuts are paired by row and position with BuzzEmojiValues. Both tables are
    /// five rows of eight.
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
    /// BuzzEmojis indexes this table with the label table's row and position. A row shorter than
    /// its label row throws IndexOutOfRangeException while the type initializes. Values can repeat;
    /// for example, "🥶" appears twice in row 3, so a value alone does not identify an entry.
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
    /// Flattens the label table row by row into 40 entries, passing the value, the label, a per-row
    /// string and a 1-based position. For example, row 1 position 4 yields "😭", "x_x",
    /// "buzz-emoji-02" and 5.
    /// </summary>
    private static readonly BuzzEmoji[] BuzzEmojis =
        BuzzEmojiLabels.SelectMany((row, rowIndex) => row.Select((label, index) => new BuzzEmoji(BuzzEmojiValues[rowIndex][index], label, $"buzz-emoji-{rowIndex + 1:D2}", index + 1)))
            .ToArray();
}
