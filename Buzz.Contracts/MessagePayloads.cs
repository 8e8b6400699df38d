/*
 * Immutable payload shapes for reactions, polls with Guid-identified options, GIFs and stickers;
 * the GIF and sticker records have trailing optional strings that default to null.
 */
namespace Buzz.Contracts;

public sealed record ReactionPayload(Guid MessageId, string Emoji, bool Remove);

public sealed record ChatPollPayload(string Question, bool MultipleChoice, IReadOnlyList<ChatPollOptionPayload> Options);

public sealed record ChatPollOptionPayload(Guid Id, string Text);

public sealed record GifPayload(string Url, string Title, string? SearchTerms = null);

public sealed record StickerPayload(string Value, string Label, string? Asset = null, string? Caption = null);
