namespace Buzz.Contracts;

/// <summary>STUN/TURN configuration served to clients for both P2P and SFU calls.</summary>
public sealed record IceServerDto(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);

/// <summary>
/// Transport-topology descriptor: ICE servers, SFU availability and deployment mode.
/// </summary>
public sealed record CallInfrastructureDto(
    IReadOnlyList<IceServerDto> IceServers,
    bool SfuEnabled,
    string? SfuUrl,
    string DeploymentMode);
