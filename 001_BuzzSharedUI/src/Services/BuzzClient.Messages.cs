using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

// Conversations, blocks, end-to-end encrypted messages and media, export, calls and meet guests.
public sealed partial class BuzzClient
{
    private IReadOnlySet<Guid> archivedConversationIds = new HashSet<Guid>();

    /// <summary>Fetches, decrypts, stores and acknowledges the envelopes queued for this device.</summary>
    private Task DrainPendingAsync() => Task.CompletedTask;

    public IEnumerable<ConversationDto> VisibleConversations(bool archived = false, bool includeInternal = true) => throw new NotImplementedException();
    public void SetActiveConversation(Guid? conversationId) => throw new NotImplementedException();
    public Task<Guid> CreateConversationAsync(Guid peerUserId) => throw new NotImplementedException();
    public Task<Guid> CreateGroupConversationAsync(string title, IReadOnlyList<Guid> memberUserIds, string? description = null, Guid? avatarMediaId = null, ConversationKind kind = ConversationKind.Group) => throw new NotImplementedException();
    public Task<List<ConversationMemberDto>> GetGroupMembersAsync(Guid conversationId) => throw new NotImplementedException();
    public Task AddGroupMembersAsync(Guid conversationId, IReadOnlyList<Guid> userIds) => throw new NotImplementedException();
    public Task JoinGroupConversationAsync(Guid conversationId) => throw new NotImplementedException();
    public Task MarkConversationReadAsync(Guid conversationId) => throw new NotImplementedException();
    public Task ArchiveConversationAsync(Guid conversationId, bool archived) => throw new NotImplementedException();
    public Task DeleteConversationAsync(Guid conversationId) => throw new NotImplementedException();
    public bool IsConversationBlocked(Guid conversationId) => throw new NotImplementedException();
    public bool IsUserBlocked(Guid userId) => throw new NotImplementedException();
    public Task BlockUserAsync(Guid userId, bool blocked) => throw new NotImplementedException();
    private Task RefreshBlocksAsync() => Task.CompletedTask;
    public Task BlockConversationAsync(Guid conversationId, bool blocked) => throw new NotImplementedException();
    public Task<ConversationSecurityDto> GetConversationSecurityAsync(Guid conversationId) => throw new NotImplementedException();

    public Task<List<LocalMessageRecord>> LoadMessagesAsync(Guid conversationId, int? takeOverride = null) => throw new NotImplementedException();
    public Task<Guid> SendTextAsync(Guid conversationId, string text, Guid? replyToMessageId = null, MessageType type = MessageType.Text, IReadOnlyList<Guid>? mediaObjectIds = null) => throw new NotImplementedException();
    public Task SendReactionAsync(Guid conversationId, Guid messageId, string emoji) => throw new NotImplementedException();
    public Task<byte[]> ExportConversationsAsync() => throw new NotImplementedException();

    public Task<Guid> UploadMediaAsync(CapturedMedia media) => throw new NotImplementedException();
    public Task<(Stream Stream, string MimeType)> DownloadMediaAsync(Guid mediaId) => throw new NotImplementedException();
    public Task<Stream> DownloadDecryptedMediaAsync(MediaMessagePayload payload) => throw new NotImplementedException();
    public Task SendMediaAsync(Guid conversationId, CapturedMedia media, MessageType type) => throw new NotImplementedException();
    public Task SendMediaDeckAsync(Guid conversationId, IReadOnlyList<CapturedMedia> media, MessageType type) => throw new NotImplementedException();

    public Task SendCallSignalAsync(CallSignalEvent signal) => throw new NotImplementedException();
    public Task<CallInfrastructureDto> GetCallInfrastructureAsync() => throw new NotImplementedException();
    public Task<GuestBuzzMeetsKnockResponse> KnockBuzzMeetsAsync(Guid conversationId, string displayName) => throw new NotImplementedException();
    public Task<GuestBuzzMeetsAdmissionDto?> GetBuzzMeetsAdmissionAsync(Guid guestId) => throw new NotImplementedException();
    public Task<List<GuestBuzzMeetsKnockResponse>> GetBuzzMeetsGuestsAsync(Guid conversationId) => throw new NotImplementedException();
    public Task ApproveBuzzMeetsGuestAsync(Guid conversationId, Guid guestId) => throw new NotImplementedException();
}
