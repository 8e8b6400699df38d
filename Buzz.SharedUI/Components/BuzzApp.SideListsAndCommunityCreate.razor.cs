/*
 * Builds four render fragments for the BuzzApp component directly with RenderTreeBuilder calls:
 * the event side list, the community side list with its channel rows, the community overview list,
 * and the community creation form. Each fragment reads component fields such as sideEvents,
 * activeCommunity, communityAvatarSources, the newCommunity form fields and the member selections.
 * Clicks and inputs are wired to component methods through EventCallback.Factory, so state changed
 * in those handlers shows up the next time these fragments render. CommunitySideList falls back to
 * CommunityOverviewSideList when no community is open. List and contact avatars show an image only
 * when a media id exists and its source is already cached in communityAvatarSources, and otherwise
 * show the initial from CommunityInitial.
 */
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    /// <summary>
    /// Renders the events panel: a header with a create button, then either a fixed empty-state
    /// card or one clickable row per entry in sideEvents, sorted by start time. The row matching
    /// selectedEventId gets the selected class.
    /// </summary>
    private RenderFragment EventSideList() => __builder =>
    {
        // Sequence numbers are literal constants that rise through the fragment. The renderer's
        // diff uses them to match frames between renders, so every loop iteration reuses the same
        // numbers. A newly inserted element must take numbers that keep this order.
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "content chat-list-panel");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "page-head");
        __builder.AddMarkupContent(4, "<div><h1>Events</h1>\n                <p>Deine Event-Übersicht</p></div>\n            ");
        __builder.OpenElement(5, "button");
        __builder.AddAttribute(6, "class", "hex-button");
        __builder.AddAttribute(7, "title", "Event erstellen");
        // The header button only calls OpenCreateEvent. The side list itself does not change here.
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateEvent));
        __builder.AddContent(9, "+");
        __builder.CloseElement();
        __builder.CloseElement();
        // Any() is checked before sorting, so an empty collection renders only the empty-state
        // card and never starts the loop.
        if (!sideEvents.Any())
        {
            __builder.AddMarkupContent(10, "<section class=\"settings-card community-empty\"><strong>Noch keine Events</strong>\n                <p>Starte ein Event frei oder aus einer Community heraus.</p></section>");
        }
        else
        {
            // OrderBy is stable, so events with the same StartsUtc keep their relative order from
            // sideEvents. The sort runs again on every render.
            foreach (var item in sideEvents.OrderBy(x => x.StartsUtc))
            {
                __builder.OpenElement(11, "article");
                // An event is highlighted only while its Id equals selectedEventId. With no
                // matching id, no row is highlighted.
                __builder.AddAttribute(12, "class", "chat " + (selectedEventId == item.Id ? "selected" : ""));
                // The foreach variable is new for each iteration, so each row's lambda captures
                // its own item and a click opens that row's event id.
                __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEvent(item.Id)));
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "event-date compact");
                __builder.OpenElement(16, "strong");
                // StartsUtc is converted to the device's local time zone before formatting. For
                // example, 23:30 UTC seen from a zone two hours ahead shows as 01:30, with the
                // following day's number in this box.
                __builder.AddContent(17, item.StartsUtc.LocalDateTime.ToString("dd"));
                __builder.CloseElement();
                __builder.AddMarkupContent(18, "\n                        ");
                __builder.OpenElement(19, "span");
                // The "MMM" abbreviation comes from the current culture. It is then upper-cased
                // with invariant rules, so the text shown depends on the running culture.
                __builder.AddContent(20, item.StartsUtc.LocalDateTime.ToString("MMM").ToUpperInvariant());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "\n                    ");
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "chat-main");
                __builder.OpenElement(24, "strong");
                __builder.AddContent(25, item.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(26, "\n                        ");
                __builder.OpenElement(27, "span");
                // "HH:mm" is a 24-hour clock in local time, such as 18:05. It is followed by the
                // lifecycle label from LifecycleLabel.
                __builder.AddContent(28, item.StartsUtc.LocalDateTime.ToString("HH:mm"));
                __builder.AddMarkupContent(29, " · ");
                __builder.AddContent(30, LifecycleLabel(item.LifecycleStatus));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        // Closes the outer section. Every OpenElement above must be matched by a CloseElement in
        // the same nesting order, or later siblings land inside the wrong element.
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the side panel for communities. When activeCommunity is set, it shows that
    /// community's header, an overview row and one row per conversation. Otherwise it embeds the
    /// plain community overview list.
    /// </summary>
    private RenderFragment CommunitySideList() => __builder =>
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "content chat-list-panel");
        // The var subpattern always matches, so this branch runs whenever activeCommunity is
        // non-null. It binds both the detail object, used for Conversations, and its Community,
        // used for name, role, avatar and counts.
        if (activeCommunity is { Community: var community } detail)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "page-head community-channel-head");
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "class", "icon-button");
            __builder.AddAttribute(6, "title", "Zurück zu Communities");
            __builder.AddAttribute(7, "aria-label", "Zurück zu Communities");
            // CloseCommunity is expected to clear the open community. The next render then takes
            // the else branch and shows the overview list.
            __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCommunity));
            __builder.AddMarkupContent(9, "←");
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\n                ");
            __builder.OpenElement(11, "div");
            __builder.OpenElement(12, "h1");
            __builder.AddContent(13, community.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\n                    ");
            __builder.AddMarkupContent(15, "<p>Channels und Gruppen</p>");
            __builder.CloseElement();
            // The channel create button appears only when CanManageCommunity approves the current
            // user's role in this community.
            if (CanManageCommunity(community.Role))
            {
                __builder.OpenElement(16, "button");
                __builder.AddAttribute(17, "class", "hex-button");
                __builder.AddAttribute(18, "title", "Channel erstellen");
                __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunityRoomCreator));
                __builder.AddContent(20, "+");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.OpenElement(21, "article");
            // The overview row is highlighted only while page is Page.Communities. Clicking it
            // runs BackToCommunity.
            __builder.AddAttribute(22, "class", "chat " + (page == Page.Communities ? "selected" : ""));
            __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToCommunity));
            // Uses the image only if the community has an avatar media id and that id already has
            // a source in communityAvatarSources. A missing entry falls back to the initial rather
            // than rendering a broken image.
            if (community.AvatarMediaId is { } avatarMediaId && communityAvatarSources.TryGetValue(avatarMediaId, out var avatarSource))
            {
                __builder.OpenElement(24, "img");
                __builder.AddAttribute(25, "class", "avatar avatar-image");
                __builder.AddAttribute(26, "src", avatarSource);
                __builder.AddAttribute(27, "alt", community.Name);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "class", "avatar");
                __builder.AddContent(30, CommunityInitial(community.Name));
                __builder.CloseElement();
            }
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "chat-main");
            // The counts are the values stored on the community object, not recounted from
            // Conversations. They show as "N Mitglieder · M Räume".
            __builder.AddMarkupContent(33, "<strong>Übersicht</strong>\n                    ");
            __builder.OpenElement(34, "span");
            __builder.AddContent(35, community.MemberCount);
            __builder.AddMarkupContent(36, " Mitglieder · ");
            __builder.AddContent(37, community.ConversationCount);
            __builder.AddMarkupContent(38, " Räume");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Conversations keep the order in which detail.Conversations supplies them; they are
            // not sorted here.
            foreach (var conversation in detail.Conversations)
            {
                __builder.OpenElement(39, "article");
                // A conversation is highlighted only when its Id equals selectedConversation and
                // page is CommunityChat. On the overview page no conversation row is marked, even
                // while selectedConversation still holds an id.
                __builder.AddAttribute(40, "class", "chat " + (selectedConversation == conversation.Id && page == Page.CommunityChat ? "selected" : ""));
                __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCommunityConversation(conversation.Id)));
                // Conversation avatars share the communityAvatarSources cache with community
                // avatars and use the same image-or-initial rule, with the conversation title as
                // the source of the initial.
                if (conversation.AvatarMediaId is { } conversationAvatarId && communityAvatarSources.TryGetValue(conversationAvatarId, out var conversationAvatarSource))
                {
                    __builder.OpenElement(42, "img");
                    __builder.AddAttribute(43, "class", "avatar avatar-image");
                    __builder.AddAttribute(44, "src", conversationAvatarSource);
                    __builder.AddAttribute(45, "alt", conversation.Title);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(46, "div");
                    __builder.AddAttribute(47, "class", "avatar");
                    __builder.AddContent(48, CommunityInitial(conversation.Title));
                    __builder.CloseElement();
                }
                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "chat-main");
                __builder.OpenElement(51, "strong");
                __builder.AddContent(52, conversation.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(53, "\n                        ");
                __builder.OpenElement(54, "span");
                __builder.AddContent(55, ConversationKindLabel(conversation.Kind));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            // The overview list is nested inside this panel's section, so it picks up the
            // surrounding chat-list-panel styling even though its own section has no class.
            __builder.AddContent(56, CommunityOverviewSideList());
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Lists every community in Client.Communities sorted by name. Each row shows an avatar, the
    /// name and the member and room counts, and clicking a row opens that community.
    /// </summary>
    private RenderFragment CommunityOverviewSideList() => __builder =>
    {
        __builder.OpenElement(0, "section");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "page-head");
        __builder.AddMarkupContent(3, "<div><h1>Communities</h1>\n                <p>Deine Community-Übersicht</p></div>");
        // The create button is shown only while no community is open. When this fragment is
        // reached from CommunitySideList's else branch, activeCommunity is null, so the button
        // always appears there.
        if (activeCommunity is null)
        {
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "class", "hex-button");
            __builder.AddAttribute(6, "title", "Community erstellen");
            __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateCommunity));
            __builder.AddContent(8, "+");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // Sorting uses the default string comparer on Name and runs again on every render.
        // Client.Communities itself is left unchanged.
        foreach (var community in Client.Communities.OrderBy(x => x.Name))
        {
            __builder.OpenElement(9, "article");
            // The selected mark is driven by selectedCommunityId, not by activeCommunity, so a row
            // can be highlighted here without its detail being loaded.
            __builder.AddAttribute(10, "class", "chat " + (selectedCommunityId == community.Id ? "selected" : ""));
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCommunity(community.Id)));
            if (community.AvatarMediaId is { } avatarMediaId && communityAvatarSources.TryGetValue(avatarMediaId, out var avatarSource))
            {
                __builder.OpenElement(12, "img");
                __builder.AddAttribute(13, "class", "avatar avatar-image");
                __builder.AddAttribute(14, "src", avatarSource);
                __builder.AddAttribute(15, "alt", community.Name);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(16, "div");
                __builder.AddAttribute(17, "class", "avatar");
                __builder.AddContent(18, CommunityInitial(community.Name));
                __builder.CloseElement();
            }
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "chat-main");
            __builder.OpenElement(21, "strong");
            __builder.AddContent(22, community.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n                    ");
            __builder.OpenElement(24, "span");
            __builder.AddContent(25, community.MemberCount);
            __builder.AddMarkupContent(26, " Mitglieder · ");
            __builder.AddContent(27, community.ConversationCount);
            __builder.AddMarkupContent(28, " Räume");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the create-community screen: an avatar preview with pick and capture buttons, name,
    /// description and visibility fields, a contact search with checkboxes and removable chips, the
    /// create button, and an invite card once createdCommunityId is set.
    /// </summary>
    private RenderFragment CommunityCreateState() => __builder =>
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "content communities-page community-create-state");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "community-create-panel");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "page-head");
        __builder.AddMarkupContent(6, "<div><h1>Community gründen</h1>\n                    <p>Erstelle den Container für Channels, interne Gruppen, Events und Moderation.</p></div>\n                ");
        __builder.OpenElement(7, "button");
        __builder.AddAttribute(8, "class", "icon-button");
        __builder.AddAttribute(9, "title", "Zurück");
        // The close button calls OpenCommunities. The form fields are not reset here.
        __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunities));
        __builder.AddMarkupContent(11, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n\n            ");

        __builder.OpenElement(13, "section");
        __builder.AddAttribute(14, "class", "settings-card community-create-form");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "profile-editor-row");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "community-profile-avatar large");
        // The preview uses newCommunityAvatarSource whenever it is non-blank. Otherwise it shows
        // the initial of the name typed so far.
        if (!string.IsNullOrWhiteSpace(newCommunityAvatarSource))
        {
            __builder.OpenElement(19, "img");
            __builder.AddAttribute(20, "src", newCommunityAvatarSource);
            __builder.AddAttribute(21, "alt", newCommunityTitle);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(22, "span");
            __builder.AddContent(23, CommunityInitial(newCommunityTitle));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n                    ");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "profile-editor-actions");
        __builder.OpenElement(27, "button");
        __builder.AddAttribute(28, "class", "secondary");
        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickNewCommunityAvatar));
        __builder.AddMarkupContent(30, "Bild auswählen");
        __builder.CloseElement();
        // The capture button is rendered only on platforms where MediaCapture reports native
        // capture support. Picking an image is always offered.
        if (MediaCapture.SupportsNativeCapture)
        {
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "secondary");
            __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureNewCommunityAvatar));
            __builder.AddContent(34, "Foto aufnehmen");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n                ");
        __builder.OpenElement(36, "input");
        __builder.AddAttribute(37, "class", "event-input");
        __builder.AddAttribute(38, "placeholder", "Community-Name");
        __builder.AddAttribute(39, "value", BindConverter.FormatValue(newCommunityTitle));
        // The value is written to newCommunityTitle on the change event, when the field commits,
        // not on every keystroke. The disabled state of the create button below therefore updates
        // only after a commit.
        __builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => newCommunityTitle = value, newCommunityTitle));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\n                ");
        __builder.OpenElement(42, "textarea");
        __builder.AddAttribute(43, "class", "event-input");
        __builder.AddAttribute(44, "placeholder", "Beschreibung");
        __builder.AddAttribute(45, "value", BindConverter.FormatValue(newCommunityDescription));
        // The description uses the same commit-on-change binding as the name.
        __builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => newCommunityDescription = value, newCommunityDescription));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n                ");
        __builder.OpenElement(48, "label");
        __builder.AddAttribute(49, "class", "event-label");
        __builder.AddMarkupContent(50, "\n                    Sichtbarkeit\n                    ");
        __builder.OpenElement(51, "select");
        __builder.AddAttribute(52, "class", "event-input");
        __builder.AddAttribute(53, "value", BindConverter.FormatValue(newCommunityVisibility));
        // The binder converts the selected option's value string back into
        // newCommunityVisibility's type. The option values below must therefore be values that
        // this conversion accepts.
        __builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, value => newCommunityVisibility = value, newCommunityVisibility));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(55, "option");
        // The option order here sets the display order only. The initial selection follows
        // newCommunityVisibility through the value attribute above.
        __builder.AddAttribute(56, "value", CommunityVisibility.LinkOnly);
        __builder.AddContent(57, "Per Link");
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\n                        ");
        __builder.OpenElement(59, "option");
        __builder.AddAttribute(60, "value", CommunityVisibility.Private);
        __builder.AddContent(61, "Privat");
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n                        ");
        __builder.OpenElement(63, "option");
        __builder.AddAttribute(64, "value", CommunityVisibility.Public);
        __builder.AddMarkupContent(65, "Öffentlich");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\n\n                ");

        __builder.OpenElement(67, "input");
        __builder.AddAttribute(68, "class", "event-input");
        // In the browser, the input event fires before keyup. communityContactSearch already holds
        // the new text when SearchCommunityContacts runs on keyup.
        __builder.AddAttribute(69, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchCommunityContacts));
        __builder.AddAttribute(70, "placeholder", "Kontakte hinzufügen");
        __builder.AddAttribute(71, "value", BindConverter.FormatValue(communityContactSearch));
        // This binding uses oninput, so the search text updates on every keystroke, unlike the
        // commit-on-change name field.
        __builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, value => communityContactSearch = value, communityContactSearch));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        // The results block is omitted entirely when communityContactResults is empty.
        if (communityContactResults.Count > 0)
        {
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "event-contact-list");
            foreach (var contact in communityContactResults)
            {
                __builder.OpenElement(75, "label");
                __builder.AddAttribute(76, "class", "event-contact");
                // Contact images are looked up by ProfileImageId in the same
                // communityAvatarSources cache. A contact without a cached source falls back to
                // the initial of its display name.
                if (contact.ProfileImageId is { } contactImageId && communityAvatarSources.TryGetValue(contactImageId, out var contactSource))
                {
                    __builder.OpenElement(77, "img");
                    __builder.AddAttribute(78, "class", "avatar small avatar-image");
                    __builder.AddAttribute(79, "src", contactSource);
                    __builder.AddAttribute(80, "alt", contact.DisplayName);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(81, "div");
                    __builder.AddAttribute(82, "class", "avatar small");
                    __builder.AddContent(83, CommunityInitial(contact.DisplayName));
                    __builder.CloseElement();
                }
                __builder.OpenElement(84, "span");
                __builder.AddContent(85, contact.DisplayName);
                __builder.CloseElement();
                __builder.AddMarkupContent(86, "\n                                ");
                __builder.OpenElement(87, "input");
                __builder.AddAttribute(88, "type", "checkbox");
                // The checkbox state comes from selectedCommunityMembers keyed by UserId. A
                // contact stays ticked across searches as long as its id remains in that set.
                __builder.AddAttribute(89, "checked", selectedCommunityMembers.Contains(contact.UserId));
                // Checkbox change events carry a boolean value. The cast passes the new ticked
                // state, together with the whole contact, to ToggleCommunityMember.
                __builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleCommunityMember(contact, (bool)e.Value!)));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // The guard counts selectedCommunityMembers, but the chips are built from
        // selectedCommunityMemberNames. Both collections need to change together for the chips to
        // match the ticked contacts.
        if (selectedCommunityMembers.Count > 0)
        {
            __builder.OpenElement(91, "div");
            __builder.AddAttribute(92, "class", "selected-contact-chips");
            // Chips are sorted by display name (Value). Removing one passes its key to
            // RemoveCommunityMember.
            foreach (var contact in selectedCommunityMemberNames.OrderBy(x => x.Value))
            {
                __builder.OpenElement(93, "button");
                __builder.AddAttribute(94, "title", "Entfernen");
                __builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCommunityMember(contact.Key)));
                __builder.AddContent(96, contact.Value);
                __builder.AddContent(97, " ");
                __builder.AddMarkupContent(98, "<span>×</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(99, "button");
        __builder.AddAttribute(100, "class", "primary");
        // Disabled while the name is null, empty or whitespace only. For example, a name of three
        // spaces keeps the button disabled.
        __builder.AddAttribute(101, "disabled", string.IsNullOrWhiteSpace(newCommunityTitle));
        __builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCommunity));
        __builder.AddMarkupContent(103, "\n                    Community erstellen\n                ");
        __builder.CloseElement();
        __builder.CloseElement();

        // After a successful create, createdCommunityId is set and the invite card and open button
        // appear below the form. The form itself stays visible.
        if (createdCommunityId is not null)
        {
            // InviteShareCard receives the active community invite title, link, QR SVG and message
            // fields as they stand at render time.
            __builder.AddContent(104, InviteShareCard(activeCommunityInviteTitle, activeCommunityInviteLink, activeCommunityQrSvg, communityInviteMessage));
            __builder.OpenElement(105, "button");
            __builder.AddAttribute(106, "class", "primary");
            __builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCommunity(createdCommunityId.Value)));
            __builder.AddMarkupContent(108, "Community öffnen");
            __builder.CloseElement();
        }
        // The two closing calls end the create panel div and then the outer section, in that
        // order.
        __builder.CloseElement();
        __builder.CloseElement();
    };
}
