/*
 * Declares short-backed enums for client update requirement and delivery state, plus string
 * constants usable as event names.
 */
namespace Buzz.Contracts;

public enum ClientUpdateRequirement : short
{
    None = 0,
    Available = 1,
    Required = 2,
    Blocked = 3
}

public enum DeliveryState : short
{
    Sent = 1,
    Delivered = 2,
    Read = 3
}

/// <summary>
/// Each constant's value equals its own identifier, so nameof on a member yields the same string.
/// </summary>
public static class BuzzEvents
{
    public const string MessageAvailable = "MessageAvailable";
    public const string TypingChanged = "TypingChanged";
    public const string CallSignal = "CallSignal";
    public const string DeliveryChanged = "DeliveryChanged";
    public const string ProfileChanged = "ProfileChanged";
    public const string DeviceRevoked = "DeviceRevoked";
}
