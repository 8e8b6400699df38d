/*
 * Immutable record carrying user and device identifiers, a display name and a token.
 */
using System;

namespace Buzz.Contracts;

public sealed record AuthResponse(
    Guid UserId,
    Guid DeviceId,
    string DisplayName,
    string Token);
