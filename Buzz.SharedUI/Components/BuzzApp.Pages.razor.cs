/*
 * Drives the app shell's navigation. After each render it tells the client which conversation is
 * on screen and scrolls the workspace to the top when the page changes or a scroll was requested.
 * Once signed in, it acts a single time on a community or conversation id taken from the route.
 * OpenCommunity loads a community, its images and editor state, then shows the communities page.
 * OpenCommunityConversation opens a room, loading its community first when a different one is
 * selected.
 */
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    private sealed record CroppedImage(string Name, string Type, string Base64);

    private enum Page
    {
        Unlock,
        Chats,
        Contacts,
        Communities,
        CommunityChat,
        NewChat,
        NewGroup,
        NewCommunity,
        Chat,
        Events,
        Meet,
        MeetChat,
        MeetRoom,
        Security,
        Profile,
        Theme,
        News,
        MobileSettings,
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only conversation pages report an active conversation: Page.MeetRoom reports
        // selectedMeetConversation, while Page.Profile reports null.
        var currentConversation = page == Page.CommunityChat || page == Page.Chat
            ? (Guid?)selectedConversation
            : page == Page.MeetChat || page == Page.MeetRoom
                ? (Guid?)selectedMeetConversation
                : null;
        Client.SetActiveConversation(currentConversation);
        // lastRenderedWorkspacePage is updated before the await, so the scroll runs once per page
        // change rather than on every render.
        if (lastRenderedWorkspacePage != page || scrollWorkspaceToTop)
        {
            lastRenderedWorkspacePage = page;
            scrollWorkspaceToTop = false;
            if (page != Page.Chat
                && page != Page.CommunityChat
                && page != Page.MeetChat
                && page != Page.MeetRoom)
                await Js.InvokeAsync<object>("buzzScroll.top", ".workspace-pane > .content, .workspace-pane > .theme-page");
        }

        // joinConversationHandled is set before any await, so a render during the join calls
        // cannot start a second join; route ids only fill values not already set.
        if (!initializing && Client.Auth is not null && !joinConversationHandled)
        {
            joinCommunityId ??= JoinCommunityRouteId;
            joinConversationId ??= JoinConversationRouteId;
            if (joinCommunityId is not null || joinConversationId is not null)
            {
                joinConversationHandled = true;
                try
                {
                    // When both ids are present, the community id wins.
                    if (joinCommunityId is { } communityId)
                    {
                        await Client.JoinCommunityAsync(communityId);
                        await OpenCommunity(communityId);
                    }
                    else if (joinConversationId is { } conversationId)
                    {
                        await Client.JoinGroupConversationAsync(conversationId);
                        await OpenChat(conversationId);
                    }
                }
                catch
                {
                    // Any failure while joining or opening falls back to the communities page.
                    page = Page.Communities;
                }

                // Page changes made here happen after rendering, so one more render is requested.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    private async Task OpenCommunity(Guid communityId)
    {
        createMenuOpen = false;
        selectedCommunityId = communityId;
        activeCommunity = await Client.GetCommunityAsync(communityId);
        // Gathers the community avatar, each room avatar and each member image; entries can be
        // null when activeCommunity is null.
        await LoadCommunityAvatarsAsync([activeCommunity?.Community.AvatarMediaId,
            .. activeCommunity?.Conversations.Select(x => x.AvatarMediaId) ?? [],
            .. activeCommunity?.Members.Select(x => x.ProfileImageId) ?? []]);
        HydrateCommunityEditor();
        activeCommunityInviteId = null;
        communityMenuOpen = false;
        communitySettingsOpen = false;
        communityRoomCreatorOpen = false;
        page = Page.Communities;
        scrollWorkspaceToTop = true;
    }

    private async Task OpenCommunityConversation(Guid id)
    {
        createMenuOpen = false;
        acceptedIncomingCall = null;
        var conversation = Client.Conversations.FirstOrDefault(x => x.Id == id)
            ?? activeCommunity?.Conversations.FirstOrDefault(x => x.Id == id);
        // If the room belongs to another community, OpenCommunity runs first and sets
        // Page.Communities, which the line below then overwrites with Page.CommunityChat.
        if (conversation?.CommunityId is { } communityId && selectedCommunityId != communityId) await OpenCommunity(communityId);
        selectedConversation = id;
        highlightedConversationIds.Remove(id);
        await Client.MarkConversationReadAsync(id);
        page = Page.CommunityChat;
    }
}
