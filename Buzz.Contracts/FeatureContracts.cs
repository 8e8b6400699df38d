namespace Buzz.Contracts;

/// <summary>BuzzMeets guest knock request.</summary>
public sealed record GuestBuzzMeetsKnockRequest(
    Guid ConversationId,
    string DisplayName);

/// <summary>Guest admission result.</summary>
public sealed record GuestBuzzMeetsKnockResponse(
    Guid GuestId,
    Guid ConversationId,
    string DisplayName,
    DateTimeOffset CreatedUtc,
    bool Approved);

/// <summary>Host approval or denial of a guest knock.</summary>
public sealed record GuestBuzzMeetsAdmissionDto(Guid GuestId, bool Approved);

/// <summary>Portable UI theme settings.</summary>
public sealed record ThemeSettings(
    ThemeMode Mode,
    string DarkBackground,
    string DarkSurface,
    string DarkElevated,
    string Accent);

/// <summary>
/// Notification that message content is available for a conversation.
/// </summary>
public sealed record MessageAvailableEvent(Guid ConversationId, Guid MessageId);
