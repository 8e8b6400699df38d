/*
 * Immutable record holding a device's identifier, owning user, name and public key.
 */
using System;

namespace Buzz.Contracts;

public sealed record DeviceDto(
    Guid DeviceId,
    Guid UserId,
    string DeviceName,
    string PublicKey);
