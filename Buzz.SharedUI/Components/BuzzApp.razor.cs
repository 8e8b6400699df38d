/*
 * Holds the private state of the BuzzApp component, a ComponentBase that also implements
 * IDisposable; the page starts at Page.Unlock, and every other field starts at its type's default.
 */
using System.Threading;
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    private Page page = Page.Unlock;
    private Page? lastRenderedWorkspacePage;
    private bool scrollWorkspaceToTop;
    /// <summary>
    /// This is a plain Guid rather than Guid?, so before it is first assigned it holds Guid.Empty,
    /// not null.
    /// </summary>
    private Guid selectedConversation;
    private Guid selectedMeetConversation;
    private bool meetParticipantsOpen;
    private int meetParticipantsOpenRequestId;
    private string? initializationError;
    private bool createMenuOpen;
    private int eventCreateRequestId;
    private Guid? eventCommunityId;
    private Guid? selectedEventId;
    private int meetCreateRequestId;
    private IncomingCall? incomingCall;
    private CallSignalEvent? acceptedIncomingCall;
    private Guid? notificationAcceptedConversation;
    private BuzzNewsDto? selectedNews;
    private BuzzNewsDetailDto? selectedNewsDetail;
    private string? newsError;
    private bool loadingNewsDetail;
    private Guid? joinConversationId;
    private Guid? joinCommunityId;
    private bool joinConversationHandled;
    private Guid? activeCommunityInviteId;
    /// <summary>
    /// Unlike the nullable communityEditDescription, this field is initialized and non-nullable, so
    /// code that reads it needs no null check.
    /// </summary>
    private string newCommunityDescription = "";
    private Guid? newCommunityAvatarMediaId;
    private string? newCommunityAvatarSource;
    private Guid? createdCommunityId;
    private Guid? selectedCommunityId;
    private CommunityDetailDto? activeCommunity;
    private string? communityEditDescription;
    private Guid? communityEditAvatarMediaId;
    private string? communityEditAvatarSource;
    private bool communityMenuOpen;
    private bool communitySettingsOpen;
    private bool communityRoomCreatorOpen;
    private Guid? newCommunityRoomAvatarMediaId;
    private string? newCommunityRoomAvatarSource;
    private bool recoveryCodeRequested;
    private bool recoveryBusy;
    /// <summary>
    /// CancellationTokenSource is IDisposable, so code that replaces or clears this field should
    /// cancel and dispose the previous source.
    /// </summary>
    private CancellationTokenSource? pairingBadgePolling;

}
