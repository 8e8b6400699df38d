/*
 * Records one sync security error, optionally tied to a device and event.
 */
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed record SyncSecurityLogEntry(
    DateTimeOffset CreatedUtc,
    SyncErrorCode ErrorCode,
    Guid? DeviceId,
    Guid? EventId,
    string Message);
