/*
 * Loads this device's replication policy from the local store, saving a default on first read, and
 * filters sync events against it. An event is replicated only if it passes every check in turn,
 * and the first failing check returns false.
 */
using System.Text.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

public sealed class ReplicationPolicyService(ILocalStore store, BuzzClient client) : IReplicationPolicyService
{
    private const string PolicyKey = "buzz.sync.replication.policy";

    public async Task<ReplicationPolicy> GetLocalPolicyAsync(CancellationToken cancellationToken)
    {
        var payload = await store.GetAsync(PolicyKey);

        if (!string.IsNullOrWhiteSpace(payload))
            return JsonSerializer.Deserialize<ReplicationPolicy>(payload) ?? DefaultPolicy();

        var policy = DefaultPolicy();
        await store.SetAsync(PolicyKey, JsonSerializer.Serialize(policy));
        return policy;
    }

    public Task<bool> ShouldReplicateAsync(SyncEvent syncEvent, ReplicationPolicy policy, CancellationToken cancellationToken)
    {
        // A non-empty include list acts as an allow-list that rejects events with no conversation
        // id. An empty list lets all conversations through to the exclude check.
        if (policy.IncludedConversationIds.Count > 0 &&
            (syncEvent.ConversationId is null ||
             !policy.IncludedConversationIds.Contains(syncEvent.ConversationId.Value)))
        {
            return Task.FromResult(false);
        }

        if (syncEvent.ConversationId is not null && policy.ExcludedConversationIds.Contains(syncEvent.ConversationId.Value))
            return Task.FromResult(false);

        // With HistoryRetentionDays of 30, an event created 31 days ago falls before UtcNow minus
        // 30 days and is skipped. A null value keeps all history.
        if (policy.HistoryRetentionDays is not null &&
            syncEvent.CreatedAtUtc < DateTimeOffset.UtcNow.AddDays(-policy.HistoryRetentionDays.Value))
            return Task.FromResult(false);

        if (!policy.SyncReadState &&
            syncEvent.EventType is SyncEventType.MessageRead or SyncEventType.MessageMarkedUnread)
            return Task.FromResult(false);

        if (!policy.SyncArchivedState && syncEvent.EventType == SyncEventType.ConversationArchived)
            return Task.FromResult(false);

        if (!policy.DownloadMedia && syncEvent.EventType == SyncEventType.AttachmentAdded)
            return Task.FromResult(false);

        return Task.FromResult(true);
    }

    /// <summary>
    /// DeviceId falls back to Guid.Empty when client.Auth is null, and GetLocalPolicyAsync then
    /// persists that value.
    /// </summary>
    private ReplicationPolicy DefaultPolicy() => new()
    {
        DeviceId = client.Auth?.DeviceId ?? Guid.Empty,
        HistoryRetentionDays = null,
        DownloadMedia = true,
        SyncReadState = true,
        SyncArchivedState = true,
        MaximumAttachmentSizeBytes = 25L * 1024 * 1024,
        AutomaticSync = true
    };
}
