using System;

namespace Buzz.Contracts;

/// <summary>
/// Client acknowledgement of having seen a news item at a given content version.
/// The <see cref="DeviceId"/> identifies the installation.
/// </summary>
public sealed record BuzzNewsAckRequest(
    Guid DeviceId,
    int ContentVersion);
