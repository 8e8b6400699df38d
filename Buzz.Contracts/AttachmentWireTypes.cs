/*
 * Immutable wire records for attachment transfer: a manifest request and response, chunked
 * ciphertext payloads, and per-chunk acknowledgements.
 */
using System;
using System.Collections.Generic;

namespace Buzz.Contracts;

public sealed record AttachmentManifestRequest(Guid MessageId, IReadOnlySet<Guid> KnownAttachmentIds);
public sealed record AttachmentManifestResponse(IReadOnlyList<AttachmentDescriptor> Attachments);
public sealed record AttachmentChunk(Guid AttachmentId, int ChunkIndex, byte[] CipherText, byte[] ChunkHash, bool IsLastChunk);
/// <summary>
/// ErrorCode defaults to null when the caller omits it.
/// </summary>
public sealed record AttachmentChunkAck(Guid AttachmentId, int ChunkIndex, bool Accepted, SyncErrorCode? ErrorCode = null);
