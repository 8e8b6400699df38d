/*
 * Immutable sync-control records: a checkpoint carrying a version vector and a nullable
 * last-applied event id, and a session completion summary with transfer counts.
 */
using System;
using System.Collections.Generic;

namespace Buzz.Contracts;

public sealed record SyncCheckpoint(Guid CheckpointId, Guid? LastAppliedEventId, IReadOnlyDictionary<Guid, long> VersionVector, DateTimeOffset CreatedUtc);
public sealed record SyncCompleted(Guid SessionId, int EventsSent, int EventsReceived, int AttachmentsSent, int AttachmentsReceived, DateTimeOffset CompletedUtc);
