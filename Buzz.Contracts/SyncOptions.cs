/*
 * Immutable sync settings; each parameter has a default, e.g. 262_144 bytes is 256 KiB.
 */
namespace Buzz.Contracts;

public sealed record SyncOptions(
    int ProtocolVersion = 1,
    int BatchSize = 100,
    int MaximumPacketSizeBytes = 262_144,
    int MaximumRetryAttempts = 5,
    int InitialRetryDelayMilliseconds = 500,
    bool CompressionEnabled = true);
