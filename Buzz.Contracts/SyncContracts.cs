/*
 * Immutable record types for sync messages: version vectors mapping Guid keys to long counters,
 * event requests with a limit, event batches flagged with HasMore, batch acknowledgements with
 * optional error details, and attachment metadata.
 */
using System;
using System.Collections.Generic;

namespace Buzz.Contracts;

public sealed record VersionVectorResponse(Guid AccountId, Guid? ConversationId, IReadOnlyDictionary<Guid, long> VersionVector);

public sealed record MissingEventsRequest(Guid AccountId, Guid? ConversationId, IReadOnlyDictionary<Guid, long> RemoteVersionVector, int Limit);

public sealed record EventBatch(Guid BatchId, Guid? ResumeAfterEventId, IReadOnlyList<SyncEvent> Events, bool HasMore);

public sealed record EventBatchAck(Guid BatchId, bool Accepted, IReadOnlyDictionary<Guid, long> AppliedVersionVector, SyncErrorCode? ErrorCode = null, string? ErrorMessage = null);

/// <summary>
/// Record equality compares the Hash and EncryptionNonce arrays by reference, not by content.
/// </summary>
public sealed record AttachmentDescriptor(
    Guid AttachmentId,
    Guid MessageId,
    string EncryptedFileName,
    string MimeType,
    long SizeBytes,
    byte[] Hash,
    int ChunkCount,
    string EncryptionAlgorithm,
    byte[] EncryptionNonce,
    Guid SourceDeviceId,
    bool PreviewOnlyAvailable);
