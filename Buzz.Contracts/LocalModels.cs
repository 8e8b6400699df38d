/*
 * Declares enums for local delivery state, message direction and message type. All are
 * short-backed except ThemeMode, which uses int with implicit values 0 to 2.
 */
namespace Buzz.Contracts;

public enum LocalDeliveryState : short
{
    Local = 0,
    Sent = 1,
    Delivered = 2,
    Failed = 3
}

/// <summary>
/// Neither member is zero, so an unset direction matches no named value.
/// </summary>
public enum LocalMessageDirection : short
{
    Incoming = 1,
    Outgoing = 2
}

public enum MessageType : short
{
    Text = 1,
    Image = 2,
    Voice = 3,
    Video = 4,
    Reaction = 5,
    System = 6,
    File = 7,
    Poll = 8,
    Gif = 9,
    Sticker = 10,
    KeyRotation = 11
}

public enum ThemeMode
{
    Light,
    Dark,
    System
}
