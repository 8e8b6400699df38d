/*
 * Keeps an event workspace in step across a conversation's devices by sending and receiving
 * end-to-end encrypted control messages. CreateAsync registers the workspace with the server,
 * saves a local snapshot, and then broadcasts an EventCreated control through AppendAsync.
 * AppendAsync encrypts one control for each conversation device, using ratchet sessions kept in
 * the session store under the recipient's device id. SynchronizeAsync pulls the pending controls
 * for every workspace and decrypts them with inbound sessions keyed by the sender's ratchet key.
 * It folds each control into the local snapshot through Apply, acknowledges it, and saves the
 * result. AppendAsync needs a device identity on the client.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Buzz.Contracts;
using Buzz.Crypto;

namespace Buzz.SharedUI.Services;

public sealed class EncryptedWorkspaceService
{
    private readonly HttpClient _http;
    private readonly BuzzClient _client;
    private readonly IRatchetSessionCrypto _ratchet;
    /// <summary>
    /// Holds outbound sessions under recipient device ids and inbound sessions under
    /// InboundSessionKey values, both in the same store.
    /// </summary>
    private readonly IRatchetSessionStore _sessions;
    private readonly IEncryptedWorkspaceStore _localStore;

    public EncryptedWorkspaceService(HttpClient http, BuzzClient client, IRatchetSessionCrypto ratchet, IRatchetSessionStore sessions, IEncryptedWorkspaceStore localStore) {
        _http = http;
        _client = client;
        _ratchet = ratchet;
        _sessions = sessions;
        _localStore = localStore;
    }

    public async Task<Guid> CreateAsync(Guid conversationId, EventDto eventData) {
        // An empty event Id gets a fresh Guid; otherwise the event's own Id becomes the workspace
        // id, so event and workspace share one id.
        Guid workspaceId = eventData.Id == Guid.Empty ? Guid.NewGuid() : eventData.Id;
        var response = await _http.PostAsJsonAsync("api/workspaces/encrypted", new CreateEncryptedWorkspaceRequest(conversationId, workspaceId));
        // A failed registration throws here, before anything is saved locally or broadcast.
        response.EnsureSuccessStatusCode();

        // The stored event is rewritten to carry the workspace and conversation ids, and every
        // collection starts empty.
        var snapshot = new LocalWorkspaceSnapshot(
            workspaceId,
            conversationId,
            eventData with { Id = workspaceId, ConversationId = conversationId },
            Array.Empty<EventTaskDto>(),
            Array.Empty<ChecklistItemDto>(),
            Array.Empty<EventPollDto>(),
            Array.Empty<int>(),
            Array.Empty<EventAttachmentDto>(),
            DateTimeOffset.UtcNow);
        await _localStore.SaveAsync(snapshot);
        // Broadcasting the rewritten event lets other devices build an equal snapshot through
        // Apply's creation branch.
        await AppendAsync(snapshot, WorkspaceControlKind.EventCreated, snapshot.Event);
        return workspaceId;
    }

    /// <summary>
    /// Only the ids are read from the snapshot; the payload is serialized to a JSON string inside
    /// the envelope.
    /// </summary>
    public async Task AppendAsync<T>(LocalWorkspaceSnapshot snapshot, WorkspaceControlKind kind, T payload) {
        if (_client.Identity == null) {
            throw new InvalidOperationException("Missing device identity.");
        }

        // A null response counts as no devices, and the request is still posted, with an empty
        // envelope list.
        var devices = await _http.GetFromJsonAsync<List<DeviceDto>>($"api/conversations/{snapshot.ConversationId}/devices") ?? new List<DeviceDto>();
        var envelope = new WorkspaceControlEnvelope(snapshot.WorkspaceId, kind, 1, DateTimeOffset.UtcNow, JsonSerializer.Serialize(payload));
        // The payload is serialized twice, first into the envelope's string and then the whole
        // envelope into UTF-8. The same bytes are encrypted separately for each device.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope));
        var envelopes = new List<RecipientEnvelopeDto>();
        foreach (DeviceDto device in devices) {
            // An existing session for the device is reused; otherwise an initiator session is
            // built from our identity and the device's public key. It is saved after Encrypt, so
            // the store holds the session as Encrypt left it.
            RatchetSession session = await _sessions.GetAsync(device.DeviceId) ?? _ratchet.CreateInitiatorSession(_client.Identity, device.PublicKey);
            envelopes.Add(_ratchet.Encrypt(device.DeviceId, session, bytes));
            await _sessions.SaveAsync(device.DeviceId, session);
        }

        // The kind travels in the request in the clear, as well as inside each encrypted envelope.
        var request = new AppendWorkspaceControlRequest(snapshot.ConversationId, snapshot.WorkspaceId, kind, string.Empty, envelopes);
        var response = await _http.PostAsJsonAsync($"api/workspaces/encrypted/{snapshot.WorkspaceId}/controls", request);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<LocalWorkspaceSnapshot>> SynchronizeAsync() {
        if (_client.Identity == null || _client.Auth == null) {
            // Without identity or auth, no network call is made and only the locally stored
            // snapshots come back.
            return await _localStore.GetAllAsync();
        }

        var descriptors = await _http.GetFromJsonAsync<List<EncryptedWorkspaceDescriptorDto>>("api/workspaces/encrypted") ?? new List<EncryptedWorkspaceDescriptorDto>();
        foreach (EncryptedWorkspaceDescriptorDto descriptor in descriptors) {
            // May be null for a workspace not yet known locally; only an event control can create
            // it in Apply.
            LocalWorkspaceSnapshot? snapshot = await _localStore.GetAsync(descriptor.WorkspaceId);
            var controlMessages = await _http.GetFromJsonAsync<List<WorkspaceControlMessageDto>>($"api/workspaces/encrypted/{descriptor.WorkspaceId}/controls") ?? new List<WorkspaceControlMessageDto>();
            foreach (WorkspaceControlMessageDto controlMessage in controlMessages) {
                // One inbound session per sender device, found by the key its sending session
                // advertises; that key stays the same, since nothing is sent back on it.
                Guid sessionKey = InboundSessionKey(controlMessage.Envelope);
                RatchetSession? session = await _sessions.GetAsync(sessionKey);
                if (session == null) {
                    session = _ratchet.CreateResponderSession(_client.Identity, controlMessage.Envelope);
                }

                // A null control is skipped but still acknowledged and its session saved. An
                // exception from Decrypt or Deserialize ends the whole sync, leaving this
                // workspace's snapshot unsaved.
                var control = JsonSerializer.Deserialize<WorkspaceControlEnvelope>(_ratchet.Decrypt(_client.Identity, session, controlMessage.Envelope));
                if (control != null) {
                    snapshot = Apply(snapshot, descriptor, control);
                }

                await _sessions.SaveAsync(sessionKey, session);
                // The ack response isn't checked, so a failed ack doesn't stop the loop.
                await _http.PostAsJsonAsync(
                    $"api/workspaces/encrypted/{descriptor.WorkspaceId}/controls/{controlMessage.MessageId}/ack",
                    new DeliveryAckRequest(controlMessage.MessageId, _client.Auth.DeviceId, DateTimeOffset.UtcNow));
            }
            // The snapshot is saved once per workspace after all its controls have been applied,
            // and only if something produced one.
            if (snapshot != null) {
                await _localStore.SaveAsync(snapshot);
            }
        }
        return await _localStore.GetAllAsync();
    }

    /// <summary>
    /// Hashes the prefix plus the sender's ratchet public key with SHA-256 and takes the first 16
    /// bytes as the Guid. The same key therefore always maps to the same stored session.
    /// </summary>
    private static Guid InboundSessionKey(RecipientEnvelopeDto envelope) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes("workspace-in:" + envelope.SenderRatchetPublicKey)).AsSpan(0, 16));

    /// <summary>
    /// Returns a new snapshot for each control. A null snapshot stays null for every kind except
    /// EventCreated and EventUpdated.
    /// </summary>
    private static LocalWorkspaceSnapshot? Apply(LocalWorkspaceSnapshot? snapshot, EncryptedWorkspaceDescriptorDto descriptor, WorkspaceControlEnvelope control) {
        switch (control.Kind) {
            case WorkspaceControlKind.EventCreated:
            case WorkspaceControlKind.EventUpdated:
            {
                var eventData = JsonSerializer.Deserialize<EventDto>(control.PayloadJson);
                if (eventData == null) {
                    return snapshot;
                }

                if (snapshot != null) {
                    // The event is replaced wholesale, and UpdatedUtc takes the control's
                    // CreatedUtc rather than the local clock.
                    return snapshot with { Event = eventData, UpdatedUtc = control.CreatedUtc };
                }

                // The ids come from the descriptor, not from the payload.
                return new LocalWorkspaceSnapshot(
                    descriptor.WorkspaceId,
                    descriptor.ConversationId,
                    eventData,
                    Array.Empty<EventTaskDto>(),
                    Array.Empty<ChecklistItemDto>(),
                    Array.Empty<EventPollDto>(),
                    Array.Empty<int>(),
                    Array.Empty<EventAttachmentDto>(),
                    control.CreatedUtc);
            }
            case WorkspaceControlKind.TaskCreated:
            case WorkspaceControlKind.TaskUpdated:
            {
                if (snapshot == null) {
                    return null;
                }
                var task = JsonSerializer.Deserialize<EventTaskDto>(control.PayloadJson);
                if (task == null) {
                    return snapshot;
                }
                // Upserts by Id and sorts by DueUtc. For example, with A due 10 and B due 12, an
                // update moving A to 14 gives [B, A].
                var tasks = snapshot.Tasks.Where(x => x.Id != task.Id).Append(task).OrderBy(x => x.DueUtc).ToList();
                return snapshot with { Tasks = tasks, UpdatedUtc = control.CreatedUtc };
            }
            case WorkspaceControlKind.ChecklistItemCreated:
            case WorkspaceControlKind.ChecklistItemUpdated:
            {
                if (snapshot == null) {
                    return null;
                }
                var item = JsonSerializer.Deserialize<ChecklistItemDto>(control.PayloadJson);
                if (item == null) {
                    return snapshot;
                }
                // Same upsert, but with no sort: an updated item moves to the end of the list.
                var items = snapshot.ChecklistItems.Where(x => x.Id != item.Id).Append(item).ToList();
                return snapshot with { ChecklistItems = items, UpdatedUtc = control.CreatedUtc };
            }
            case WorkspaceControlKind.PollCreated:
            // A vote or close carries the full poll, which replaces the stored one with the same
            // Id.
            case WorkspaceControlKind.PollVoted:
            case WorkspaceControlKind.PollClosed:
            {
                if (snapshot == null) {
                    return null;
                }
                var poll = JsonSerializer.Deserialize<EventPollDto>(control.PayloadJson);
                if (poll == null) {
                    return snapshot;
                }
                var polls = snapshot.Polls.Where(x => x.Id != poll.Id).Append(poll).ToList();
                return snapshot with { Polls = polls, UpdatedUtc = control.CreatedUtc };
            }
            case WorkspaceControlKind.ReminderSettingsChanged:
            {
                if (snapshot == null) {
                    return null;
                }
                // Replaces the whole list; a JSON null payload clears all reminders.
                var reminderMinutes = JsonSerializer.Deserialize<List<int>>(control.PayloadJson) ?? new List<int>();
                return snapshot with { ReminderMinutes = reminderMinutes, UpdatedUtc = control.CreatedUtc };
            }
            case WorkspaceControlKind.AttachmentAdded:
            {
                if (snapshot == null) {
                    return null;
                }
                var attachment = JsonSerializer.Deserialize<EventAttachmentDto>(control.PayloadJson);
                if (attachment == null) {
                    return snapshot;
                }
                // Upserts by Id, so re-adding an attachment replaces it and moves it to the end.
                var attachments = snapshot.Attachments.Where(x => x.Id != attachment.Id).Append(attachment).ToList();
                return snapshot with { Attachments = attachments, UpdatedUtc = control.CreatedUtc };
            }
            // Completion and cancellation ignore the payload and change only the event's
            // LifecycleStatus.
            case WorkspaceControlKind.EventCompleted:
                if (snapshot != null) {
                    return snapshot with { Event = snapshot.Event with { LifecycleStatus = BuzzEventLifecycleStatus.Ended }, UpdatedUtc = control.CreatedUtc };
                }

                return null;
            case WorkspaceControlKind.EventCancelled:
                if (snapshot != null) {
                    return snapshot with { Event = snapshot.Event with { LifecycleStatus = BuzzEventLifecycleStatus.Cancelled }, UpdatedUtc = control.CreatedUtc };
                }

                return null;
            default:
                // Unknown kinds leave the snapshot unchanged.
                return snapshot;
        }
    }
}

/// <summary>
/// An immutable record; Apply derives every change through with-expressions, so each control yields
/// a new instance.
/// </summary>
public sealed record LocalWorkspaceSnapshot(Guid WorkspaceId, Guid ConversationId, EventDto Event, IReadOnlyList<EventTaskDto> Tasks, IReadOnlyList<ChecklistItemDto> ChecklistItems, IReadOnlyList<EventPollDto> Polls, IReadOnlyList<int> ReminderMinutes, IReadOnlyList<EventAttachmentDto> Attachments, DateTimeOffset UpdatedUtc);
