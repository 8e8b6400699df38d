/*
 * Immutable record wrapping a payload byte array with session and device IDs, protocol version,
 * message type, timestamp, nonce and authentication tag.
 */
namespace Buzz.Contracts;

public sealed record SyncProtocolEnvelope(
    Guid SessionId,
    Guid SourceDeviceId,
    Guid TargetDeviceId,
    int ProtocolVersion,
    SyncProtocolMessageType MessageType,
    DateTimeOffset Timestamp,
    byte[] Nonce,
    byte[] Payload,
    byte[] AuthenticationTag);
