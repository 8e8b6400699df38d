/*
 * Records for a compatibility check: the request reports the client's product, platform, version,
 * build, protocol and device; the response returns version bounds and update details.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Buzz.Contracts;

public sealed record ClientCompatibilityRequest(
    [Required, StringLength(50)] string Product,
    [Required, StringLength(50)] string Platform,
    [Required, StringLength(50)] string AppVersion,
    int BuildNumber,
    int ProtocolVersion,
    Guid DeviceId);

/// <summary>
/// UpdateUrl, Sha256 and Message are the only nullable members and may be absent.
/// </summary>
public sealed record ClientCompatibilityResponse(
    string Product,
    string Platform,
    string CurrentVersion,
    string MinimumSupportedVersion,
    string RecommendedVersion,
    int CurrentBuildNumber,
    int MinimumProtocolVersion,
    ClientUpdateRequirement UpdateRequirement,
    string? UpdateUrl,
    string? Sha256,
    bool Signed,
    string? Message);
