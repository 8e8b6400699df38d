/*
 * Renders the communities page for the Blazor component as a render fragment built directly on the
 * RenderTreeBuilder. The activeCommunity field picks one of three layouts: a detail view for the
 * open community, an empty-state card when Client.Communities has no items, or a grid of all
 * communities sorted by name. Click handlers such as OpenCommunity, CloseCommunity,
 * ToggleCommunityMenu and CreateCommunityRoom change the component's fields, and the next render
 * draws the new state. Text inputs write back into fields like communityEditName and
 * newCommunityRoomTitle, which the enclosing class shares with those handlers. Avatar images
 * appear only when communityAvatarSources already holds a source for a media id; otherwise a text
 * fallback is drawn.
 */
using System;
using System.Linq;
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    /// <summary>
    /// Returns a delegate rather than markup, so the tree is rebuilt from the current field values
    /// each time the fragment is rendered. Each numeric first argument is a sequence number the
    /// Blazor diff uses to match frames between renders. Every source position keeps a fixed
    /// number, and inside loops the same numbers repeat for each item. New frames therefore need
    /// their own numbers, and existing positions must not be renumbered.
    /// </summary>
    RenderFragment CommunitiesView() => __builder =>
    {
        // The outer section is opened here and closed only by the last CloseElement at the end of
        // the fragment, so every branch below must leave the open and close calls balanced.
        __builder.OpenElement(423, "section");
        __builder.AddAttribute(424, "class", "content communities-page");

        __builder.OpenElement(425, "div");
        __builder.AddAttribute(426, "class", "page-head");
        __builder.OpenElement(427, "div");
        __builder.OpenElement(428, "h1");
        // The heading falls back to the plain title when no community is open, because the
        // null-conditional yields null and ?? supplies the literal.
        __builder.AddContent(429, activeCommunity?.Community.Name ?? "Communities");
        __builder.CloseElement();
        __builder.AddMarkupContent(430, "\n                ");
        __builder.OpenElement(431, "p");
        // The subtitle is German UI text and switches between a list-page description and a
        // detail-page description on the same null test as the heading.
        __builder.AddContent(432, activeCommunity is null ? "Communities, Channels, interne Gruppen und Events." : "Channels, Gruppen, Mitglieder und Events.");
        __builder.CloseElement();
        __builder.CloseElement();
        // The create button is only offered on the list layout; inside a community the header
        // shows Back and the actions instead.
        if (activeCommunity is null)
        {
            __builder.OpenElement(433, "button");
            __builder.AddAttribute(434, "class", "hex-button");
            __builder.AddAttribute(435, "title", "Community erstellen");
            // The callback is created with this as receiver, so after OpenCreateCommunity runs the
            // component re-renders and the new state becomes visible.
            __builder.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateCommunity));
            __builder.AddContent(437, "+");
            __builder.CloseElement();
        }
        // This closes the page-head div opened above, after the optional button, so the button
        // sits beside the title block inside the same head.
        __builder.CloseElement();

        // The property pattern both tests activeCommunity for null and copies it into detail.
        // Every lambda below captures that local, so handlers act on the community that was open
        // when the tree was built.
        if (activeCommunity is { } detail)
        {
            __builder.OpenElement(438, "section");
            __builder.AddAttribute(439, "class", "community-detail");

            __builder.OpenElement(440, "header");
            __builder.AddAttribute(441, "class", "settings-card community-detail-head");
            __builder.OpenElement(442, "button");
            __builder.AddAttribute(443, "class", "secondary");
            // CloseCommunity is expected to clear activeCommunity, which makes the next render
            // fall through to the list or empty-state branch.
            __builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCommunity));
            __builder.AddMarkupContent(445, "Zurück");
            __builder.CloseElement();
            __builder.AddMarkupContent(446, "\n                    ");
            __builder.OpenElement(447, "div");
            __builder.AddAttribute(448, "class", "community-profile-avatar");
            // The header avatar reads communityEditAvatarSource rather than the community's own
            // media id, so it shows whatever image source the settings editor currently holds. A
            // null, empty or whitespace source falls back to the CommunityInitial text of the
            // community name.
            if (!string.IsNullOrWhiteSpace(communityEditAvatarSource))
            {
                __builder.OpenElement(449, "img");
                __builder.AddAttribute(450, "src", communityEditAvatarSource);
                __builder.AddAttribute(451, "alt", detail.Community.Name);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(452, "span");
                __builder.AddContent(453, CommunityInitial(detail.Community.Name));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(454, "\n                    ");
            __builder.OpenElement(455, "div");
            __builder.OpenElement(456, "h2");
            __builder.AddContent(457, detail.Community.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(458, "\n                        ");
            __builder.OpenElement(459, "p");
            __builder.AddContent(460, detail.Community.Description ?? "Community");
            __builder.CloseElement();
            __builder.AddMarkupContent(461, "\n                        ");
            __builder.OpenElement(462, "small");
            // The counts and the role label are written as separate content frames, so a count of
            // 0 still renders as 0 followed by the German labels.
            __builder.AddContent(463, detail.Community.MemberCount);
            __builder.AddContent(464, " Mitglieder - ");
            __builder.AddContent(465, detail.Community.ConversationCount);
            __builder.AddMarkupContent(466, " Räume - ");
            __builder.AddContent(467, CommunityRoleLabel(detail.Community.Role));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(468, "\n                    ");
            __builder.OpenElement(469, "div");
            __builder.AddAttribute(470, "class", "community-actions");
            __builder.OpenElement(471, "button");
            __builder.AddAttribute(472, "class", "secondary");
            // Both the header button here and the menu entry further down call ShowCommunityInvite
            // with the same community, so they lead to the same invite state.
            __builder.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCommunityInvite(detail.Community)));
            __builder.AddContent(474, "Einladen");
            __builder.CloseElement();
            __builder.AddMarkupContent(475, "\n                        ");
            __builder.OpenElement(476, "button");
            __builder.AddAttribute(477, "class", "primary");
            __builder.AddAttribute(478, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCommunityEvent(detail.Community.Id)));
            __builder.AddContent(479, "Event starten");
            __builder.CloseElement();
            __builder.AddMarkupContent(480, "\n                        ");
            __builder.OpenElement(481, "div");
            __builder.AddAttribute(482, "class", "community-menu-host");
            __builder.OpenElement(483, "button");
            __builder.AddAttribute(484, "class", "icon-button");
            __builder.AddAttribute(485, "title", "Community-Menü");
            __builder.AddAttribute(486, "aria-label", "Community-Menü");
            // ToggleCommunityMenu flips communityMenuOpen. The context menu below is drawn only
            // while that flag is true, and it sits inside community-menu-host so it can be
            // positioned against the button.
            __builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCommunityMenu));
            __builder.AddMarkupContent(488, "<span class=\"line-icon more\"></span>");
            __builder.CloseElement();
            if (communityMenuOpen)
            {
                __builder.OpenElement(489, "div");
                __builder.AddAttribute(490, "class", "context-menu community-context-menu");
                // Settings and room creation are offered only when CanManageCommunity accepts the
                // caller's role. Invite link and event creation stay visible for every role.
                if (CanManageCommunity(detail.Community.Role))
                {
                    __builder.OpenElement(491, "button");
                    __builder.AddAttribute(492, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunitySettings));
                    __builder.AddContent(493, "Einstellungen");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(494, "\n                                        ");
                    __builder.OpenElement(495, "button");
                    __builder.AddAttribute(496, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunityRoomCreator));
                    __builder.AddContent(497, "Channel oder Gruppe erstellen");
                    __builder.CloseElement();
                }
                // This entry repeats the header's invite action inside the menu and captures the
                // same detail.Community.
                __builder.OpenElement(498, "button");
                __builder.AddAttribute(499, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCommunityInvite(detail.Community)));
                __builder.AddContent(500, "Einladungslink");
                __builder.CloseElement();
                __builder.AddMarkupContent(501, "\n                                    ");
                __builder.OpenElement(502, "button");
                __builder.AddAttribute(503, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCommunityEvent(detail.Community.Id)));
                __builder.AddContent(504, "Event erstellen");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // The invite card is drawn whenever an invite id is set, whether it was opened from
            // this header or from the list grid. It is placed between the header and the forms.
            if (activeCommunityInviteId is not null)
            {
                // InviteShareCard returns a fragment, and AddContent with a fragment nests that
                // subtree at this position. Title, link, QR SVG and message are all read from
                // fields set by the invite handlers.
                __builder.AddContent(505, InviteShareCard(activeCommunityInviteTitle, activeCommunityInviteLink, activeCommunityQrSvg, communityInviteMessage));
            }

            // The role check is repeated alongside the open flag. If communitySettingsOpen stays
            // true while the role no longer allows management, the form is still hidden.
            if (CanManageCommunity(detail.Community.Role) && communitySettingsOpen)
            {
                __builder.OpenElement(506, "section");
                __builder.AddAttribute(507, "class", "settings-card community-settings-form");
                __builder.OpenElement(508, "div");
                __builder.AddAttribute(509, "class", "settings-card-head");
                __builder.AddMarkupContent(510, "<h3>Community-Einstellungen</h3>\n                            ");
                __builder.OpenElement(511, "button");
                __builder.AddAttribute(512, "class", "icon-button");
                __builder.AddAttribute(513, "title", "Schließen");
                __builder.AddAttribute(514, "aria-label", "Einstellungen schließen");
                __builder.AddAttribute(515, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCommunitySettings));
                __builder.AddMarkupContent(516, "×");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(517, "\n                        ");
                __builder.OpenElement(518, "div");
                __builder.AddAttribute(519, "class", "profile-editor-row");
                __builder.OpenElement(520, "div");
                __builder.AddAttribute(521, "class", "community-profile-avatar large");
                // This preview uses communityEditName for both alt text and the initial, so
                // editing the name input changes the fallback letter after the change event
                // re-renders.
                if (!string.IsNullOrWhiteSpace(communityEditAvatarSource))
                {
                    __builder.OpenElement(522, "img");
                    __builder.AddAttribute(523, "src", communityEditAvatarSource);
                    __builder.AddAttribute(524, "alt", communityEditName);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(525, "span");
                    __builder.AddContent(526, CommunityInitial(communityEditName));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(527, "\n                            ");
                __builder.OpenElement(528, "div");
                __builder.AddAttribute(529, "class", "profile-editor-actions");
                __builder.OpenElement(530, "button");
                __builder.AddAttribute(531, "class", "secondary");
                __builder.AddAttribute(532, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickCommunityAvatar));
                __builder.AddMarkupContent(533, "Bild auswählen");
                __builder.CloseElement();
                // The capture button is added only when MediaCapture reports native capture
                // support. On other platforms picking a file is the only way to set the avatar.
                if (MediaCapture.SupportsNativeCapture)
                {
                    __builder.OpenElement(534, "button");
                    __builder.AddAttribute(535, "class", "secondary");
                    __builder.AddAttribute(536, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureCommunityAvatar));
                    __builder.AddContent(537, "Foto aufnehmen");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(538, "\n                        ");
                __builder.OpenElement(539, "input");
                __builder.AddAttribute(540, "class", "event-input");
                __builder.AddAttribute(541, "placeholder", "Community-Name");
                // BindConverter.FormatValue turns the field into the string written to the value
                // attribute. A null name leaves the input empty.
                __builder.AddAttribute(542, "value", BindConverter.FormatValue(communityEditName));
                // CreateBinder assigns the typed value to communityEditName on the change event,
                // which fires when the input loses focus or Enter is pressed, not on every
                // keystroke.
                __builder.AddAttribute(543, "onchange", EventCallback.Factory.CreateBinder(this, value => communityEditName = value, communityEditName));
                // This tells the renderer that the onchange binder updates the value attribute, so
                // the diff keeps the DOM value and the field in step after the user types.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(544, "\n                        ");
                __builder.OpenElement(545, "textarea");
                __builder.AddAttribute(546, "class", "event-input");
                __builder.AddAttribute(547, "placeholder", "Beschreibung");
                __builder.AddAttribute(548, "value", BindConverter.FormatValue(communityEditDescription));
                __builder.AddAttribute(549, "onchange", EventCallback.Factory.CreateBinder(this, value => communityEditDescription = value, communityEditDescription));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(550, "\n                        ");
                __builder.OpenElement(551, "button");
                __builder.AddAttribute(552, "class", "primary");
                // The disabled attribute is bound to a bool, and Blazor leaves it out of the DOM
                // when false. Saving is blocked while the name is null, empty or only whitespace.
                __builder.AddAttribute(553, "disabled", string.IsNullOrWhiteSpace(communityEditName));
                __builder.AddAttribute(554, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCommunitySettings));
                __builder.AddContent(555, "Speichern");
                __builder.CloseElement();
                // The status line appears only when communityEditMessage has visible text, so
                // clearing it to null or whitespace hides it.
                if (!string.IsNullOrWhiteSpace(communityEditMessage))
                {
                    __builder.OpenElement(556, "small");
                    __builder.AddContent(557, communityEditMessage);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // The room creator has the same double gate as the settings form: manage rights plus
            // communityRoomCreatorOpen.
            if (CanManageCommunity(detail.Community.Role) && communityRoomCreatorOpen)
            {
                __builder.OpenElement(558, "section");
                __builder.AddAttribute(559, "class", "settings-card community-room-form");
                __builder.OpenElement(560, "div");
                __builder.AddAttribute(561, "class", "settings-card-head");
                __builder.AddMarkupContent(562, "<h3>Channel oder interne Gruppe erstellen</h3>\n                            ");
                __builder.OpenElement(563, "button");
                __builder.AddAttribute(564, "class", "icon-button");
                __builder.AddAttribute(565, "title", "Schließen");
                __builder.AddAttribute(566, "aria-label", "Erstellen schließen");
                __builder.AddAttribute(567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCommunityRoomCreator));
                __builder.AddMarkupContent(568, "×");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(569, "\n                        ");
                __builder.OpenElement(570, "input");
                __builder.AddAttribute(571, "class", "event-input");
                __builder.AddAttribute(572, "placeholder", "Name");
                __builder.AddAttribute(573, "value", BindConverter.FormatValue(newCommunityRoomTitle));
                __builder.AddAttribute(574, "onchange", EventCallback.Factory.CreateBinder(this, value => newCommunityRoomTitle = value, newCommunityRoomTitle));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(575, "\n                        ");
                __builder.OpenElement(576, "div");
                __builder.AddAttribute(577, "class", "profile-editor-row");
                __builder.OpenElement(578, "div");
                __builder.AddAttribute(579, "class", "community-profile-avatar");
                // The new room's avatar preview falls back to the initial of newCommunityRoomTitle
                // until newCommunityRoomAvatarSource holds a non-blank source.
                if (!string.IsNullOrWhiteSpace(newCommunityRoomAvatarSource))
                {
                    __builder.OpenElement(580, "img");
                    __builder.AddAttribute(581, "src", newCommunityRoomAvatarSource);
                    __builder.AddAttribute(582, "alt", newCommunityRoomTitle);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(583, "span");
                    __builder.AddContent(584, CommunityInitial(newCommunityRoomTitle));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(585, "\n                            ");
                __builder.OpenElement(586, "div");
                __builder.AddAttribute(587, "class", "profile-editor-actions");
                __builder.OpenElement(588, "button");
                __builder.AddAttribute(589, "class", "secondary");
                __builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickNewCommunityRoomAvatar));
                __builder.AddMarkupContent(591, "Profilbild auswählen");
                __builder.CloseElement();
                if (MediaCapture.SupportsNativeCapture)
                {
                    __builder.OpenElement(592, "button");
                    __builder.AddAttribute(593, "class", "secondary");
                    __builder.AddAttribute(594, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureNewCommunityRoomAvatar));
                    __builder.AddContent(595, "Foto aufnehmen");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(596, "\n                        ");
                __builder.OpenElement(597, "div");
                __builder.AddAttribute(598, "class", "list-tabs");
                __builder.OpenElement(599, "button");
                // The two buttons act as tabs. Each compares newCommunityRoomKind with its own
                // kind and gets the active class only on a match, so exactly one is marked when
                // the field holds one of these two kinds.
                __builder.AddAttribute(600, "class", newCommunityRoomKind == ConversationKind.CommunityChannel ? "active" : "");
                // The lambda only assigns the field. Because this component is the receiver, the
                // following re-render moves the active class to the clicked tab.
                __builder.AddAttribute(601, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { newCommunityRoomKind = ConversationKind.CommunityChannel; }));
                __builder.AddContent(602, "Channel");
                __builder.CloseElement();
                __builder.AddMarkupContent(603, "\n                            ");
                __builder.OpenElement(604, "button");
                __builder.AddAttribute(605, "class", newCommunityRoomKind == ConversationKind.CommunityGroup ? "active" : "");
                __builder.AddAttribute(606, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { newCommunityRoomKind = ConversationKind.CommunityGroup; }));
                __builder.AddContent(607, "Interne Gruppe");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(608, "\n                        ");
                __builder.OpenElement(609, "div");
                __builder.AddAttribute(610, "class", "community-member-picker");
                // The picker lists members whose SuspendedUtc has no value and whose UserId
                // differs from the signed-in user's id. A member is excluded by the second test
                // only when the ids are equal.
                foreach (var member in detail.Members.Where(x => !x.SuspendedUtc.HasValue && x.UserId != Client.Auth?.UserId))
                {
                    __builder.OpenElement(611, "label");
                    __builder.AddAttribute(612, "class", "event-contact");
                    // The pattern needs both a non-null ProfileImageId and an entry in
                    // communityAvatarSources. If either is missing, the initial-letter fallback is
                    // drawn instead of an img.
                    if (member.ProfileImageId is { } profileMediaId && communityAvatarSources.TryGetValue(profileMediaId, out var memberAvatarSource))
                    {
                        __builder.OpenElement(613, "img");
                        __builder.AddAttribute(614, "class", "avatar small avatar-image");
                        __builder.AddAttribute(615, "src", memberAvatarSource);
                        __builder.AddAttribute(616, "alt", member.DisplayName);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(617, "div");
                        __builder.AddAttribute(618, "class", "avatar small");
                        __builder.AddContent(619, CommunityInitial(member.DisplayName));
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(620, "span");
                    __builder.AddContent(621, member.DisplayName);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(622, "\n                                    ");
                    __builder.OpenElement(623, "input");
                    __builder.AddAttribute(624, "type", "checkbox");
                    // The checked state is derived from selectedCommunityRoomMembers on each
                    // render, so the set, not the DOM, decides which boxes are ticked.
                    __builder.AddAttribute(625, "checked", selectedCommunityRoomMembers.Contains(member.UserId));
                    // The checkbox change event carries a bool in Value, which is cast and handed
                    // to ToggleCommunityRoomMember with the member captured for this loop
                    // iteration.
                    __builder.AddAttribute(626, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleCommunityRoomMember(member, (bool)e.Value!)));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The test reads the count of selectedCommunityRoomMembers, but the chips are
                // built from selectedCommunityRoomMemberNames. The two must hold the same ids for
                // the chips to match the ticked boxes.
                if (selectedCommunityRoomMembers.Count > 0)
                {
                    __builder.OpenElement(627, "div");
                    __builder.AddAttribute(628, "class", "selected-contact-chips");
                    // Chips are sorted by display name, the dictionary value, while removal uses
                    // the key. For example, names Bea and Anna render as Anna then Bea, each
                    // button removing its own user id.
                    foreach (var member in selectedCommunityRoomMemberNames.OrderBy(x => x.Value))
                    {
                        __builder.OpenElement(629, "button");
                        __builder.AddAttribute(630, "title", "Entfernen");
                        // Each chip captures its own key-value pair from this iteration, so
                        // clicking a chip removes exactly that member.
                        __builder.AddAttribute(631, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCommunityRoomMember(member.Key)));
                        __builder.AddContent(632, member.Value);
                        __builder.AddContent(633, " ");
                        __builder.AddMarkupContent(634, "<span>×</span>");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else
                {
                    // With no selection the hint tells the user, in German, that the room will
                    // include all community members.
                    __builder.AddMarkupContent(635, "<small>Keine Auswahl: alle Communitymitglieder.</small>");
                }
                __builder.OpenElement(636, "button");
                __builder.AddAttribute(637, "class", "primary");
                // Creation is blocked while the title is blank. Selected members and room kind do
                // not affect whether the button is enabled.
                __builder.AddAttribute(638, "disabled", string.IsNullOrWhiteSpace(newCommunityRoomTitle));
                __builder.AddAttribute(639, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCommunityRoom));
                __builder.AddContent(640, "Erstellen");
                __builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(communityMessage))
                {
                    __builder.OpenElement(641, "small");
                    __builder.AddContent(642, communityMessage);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.AddMarkupContent(643, "<div class=\"community-section-title\">Channels und Gruppen</div>\n                ");
            __builder.OpenElement(644, "div");
            __builder.AddAttribute(645, "class", "community-grid");
            // Every conversation of the open community becomes a clickable tile, kept in the order
            // detail.Conversations already has.
            foreach (var conversation in detail.Conversations)
            {
                __builder.OpenElement(646, "article");
                __builder.AddAttribute(647, "class", "community-tile");
                // Clicking anywhere on the tile opens that conversation by id. The Meet button
                // inside stops this click from reaching the tile.
                __builder.AddAttribute(648, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCommunityConversation(conversation.Id)));
                // Tile avatars follow the same rule as member avatars: an image only when the
                // media id is present and already in communityAvatarSources, otherwise the title's
                // initial.
                if (conversation.AvatarMediaId is { } avatarId && communityAvatarSources.TryGetValue(avatarId, out var avatarSource))
                {
                    __builder.OpenElement(649, "img");
                    __builder.AddAttribute(650, "class", "community-tile-avatar");
                    __builder.AddAttribute(651, "src", avatarSource);
                    __builder.AddAttribute(652, "alt", conversation.Title);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(653, "span");
                    __builder.AddContent(654, CommunityInitial(conversation.Title));
                    __builder.CloseElement();
                }
                __builder.OpenElement(655, "strong");
                __builder.AddContent(656, conversation.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(657, "\n                            ");
                __builder.OpenElement(658, "small");
                __builder.AddContent(659, ConversationKindLabel(conversation.Kind));
                __builder.CloseElement();
                __builder.AddMarkupContent(660, "\n                            ");
                __builder.OpenElement(661, "button");
                // Stopping propagation keeps the click on Meet from bubbling to the article, which
                // would otherwise also run OpenCommunityConversation.
                __builder.AddEventStopPropagationAttribute(662, "onclick", true);
                __builder.AddAttribute(663, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMeet(conversation.Id)));
                __builder.AddContent(664, "Meet");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(665, "\n\n                ");

            // The member section lists all members, suspended ones included, unlike the picker
            // above.
            __builder.AddMarkupContent(666, "<div class=\"community-section-title\">Mitglieder</div>\n                ");
            __builder.OpenElement(667, "section");
            __builder.AddAttribute(668, "class", "settings-card community-members");
            // Each row shows avatar or initial, display name and the role through
            // CommunityRoleLabel.
            foreach (var member in detail.Members)
            {
                __builder.OpenElement(669, "div");
                __builder.AddAttribute(670, "class", "participant-row");
                if (member.ProfileImageId is { } profileMediaId && communityAvatarSources.TryGetValue(profileMediaId, out var memberAvatarSource))
                {
                    __builder.OpenElement(671, "img");
                    __builder.AddAttribute(672, "class", "avatar small avatar-image");
                    __builder.AddAttribute(673, "src", memberAvatarSource);
                    __builder.AddAttribute(674, "alt", member.DisplayName);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(675, "div");
                    __builder.AddAttribute(676, "class", "avatar small");
                    __builder.AddContent(677, CommunityInitial(member.DisplayName));
                    __builder.CloseElement();
                }
                __builder.OpenElement(678, "div");
                __builder.OpenElement(679, "strong");
                __builder.AddContent(680, member.DisplayName);
                __builder.CloseElement();
                __builder.AddMarkupContent(681, "\n                                ");
                __builder.OpenElement(682, "span");
                __builder.AddContent(683, CommunityRoleLabel(member.Role));
                __builder.CloseElement();
                __builder.CloseElement();
                // The add-to-contacts button is left off the row whose UserId equals the signed-in
                // user's id, so nobody is offered themself as a contact.
                if (member.UserId != Client.Auth?.UserId)
                {
                    __builder.OpenElement(684, "button");
                    __builder.AddAttribute(685, "class", "secondary");
                    __builder.AddAttribute(686, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddCommunityMemberAsContact(member.UserId)));
                    __builder.AddContent(687, "Zu Kontakten");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // This closes the community-detail section opened at the start of the detail branch.
            __builder.CloseElement();
        }
        else if (!Client.Communities.Any())
        {
            // Reached only when no community is open and Client.Communities yields no items. The
            // static German card prompts the user to found a community.
            __builder.AddMarkupContent(688, "<section class=\"settings-card community-empty\"><strong>Noch keine Communities</strong>\n                <p>Gründe eine Community, um Channels, interne Gruppen, Events und Einladungen zu bündeln.</p></section>");
        }
        else
        {
            __builder.OpenElement(689, "div");
            __builder.AddAttribute(690, "class", "community-grid");
            // OrderBy sorts by Name with the default string comparer, so the grid order does not
            // depend on the order in Client.Communities.
            foreach (var community in Client.Communities.OrderBy(x => x.Name))
            {
                __builder.OpenElement(691, "article");
                __builder.AddAttribute(692, "class", "community-tile");
                // The tile click calls OpenCommunity with this community's id, which is expected
                // to fill activeCommunity so the next render takes the detail branch.
                __builder.AddAttribute(693, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCommunity(community.Id)));
                // The list tile uses the community's own AvatarMediaId, unlike the detail header,
                // which reads the editor's avatar source.
                if (community.AvatarMediaId is { } communityAvatarId && communityAvatarSources.TryGetValue(communityAvatarId, out var communityAvatarSource))
                {
                    __builder.OpenElement(694, "img");
                    __builder.AddAttribute(695, "class", "community-tile-avatar");
                    __builder.AddAttribute(696, "src", communityAvatarSource);
                    __builder.AddAttribute(697, "alt", community.Name);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(698, "span");
                    __builder.AddContent(699, CommunityInitial(community.Name));
                    __builder.CloseElement();
                }
                __builder.OpenElement(700, "strong");
                __builder.AddContent(701, community.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(702, "\n                        ");
                __builder.OpenElement(703, "small");
                __builder.AddContent(704, community.MemberCount);
                __builder.AddContent(705, " Mitglieder - ");
                __builder.AddContent(706, community.ConversationCount);
                __builder.AddMarkupContent(707, " Räume");
                __builder.CloseElement();
                __builder.AddMarkupContent(708, "\n                        ");
                __builder.OpenElement(709, "button");
                // Propagation is stopped so that Einladen (invite) only shows the invite card and
                // does not also open the community through the tile's handler.
                __builder.AddEventStopPropagationAttribute(710, "onclick", true);
                __builder.AddAttribute(711, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowCommunityInvite(community)));
                __builder.AddContent(712, "Einladen");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // In the list layout the invite card is placed after the grid, and it uses the same
            // fields as the detail layout.
            if (activeCommunityInviteId is not null)
            {
                __builder.AddContent(713, InviteShareCard(activeCommunityInviteTitle, activeCommunityInviteLink, activeCommunityQrSvg, communityInviteMessage));
            }
        }

        // This closes the outer communities-page section opened at the top, once the chosen branch
        // has finished.
        __builder.CloseElement();
    };
}
