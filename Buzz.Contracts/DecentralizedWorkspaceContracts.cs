/*
 * Data-only records for encrypted workspaces: a create request, a descriptor holding only
 * identifiers, timestamps and archive or cancel flags, and control messages whose payload travels
 * as an encrypted string with per-recipient envelopes.
 */
using System;
using System.Collections.Generic;

namespace Buzz.Contracts;

public sealed record WorkspaceControlEnvelope(Guid WorkspaceId, WorkspaceControlKind Kind, int Version, DateTimeOffset CreatedUtc, string PayloadJson);
public sealed record EncryptedWorkspaceDescriptorDto(Guid WorkspaceId, Guid ConversationId, Guid CreatorUserId, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc, bool Archived, bool Cancelled);
public sealed record CreateEncryptedWorkspaceRequest(Guid ConversationId, Guid WorkspaceId);
public sealed record AppendWorkspaceControlRequest(Guid ConversationId, Guid WorkspaceId, WorkspaceControlKind Kind, string EncryptedPayload, IReadOnlyList<RecipientEnvelopeDto> Recipients);
/// <summary>
/// Envelope is nullable, so a control message can be returned without any recipient envelope.
/// </summary>
public sealed record WorkspaceControlMessageDto(Guid MessageId, Guid WorkspaceId, WorkspaceControlKind Kind, DateTimeOffset CreatedUtc, RecipientEnvelopeDto? Envelope);
