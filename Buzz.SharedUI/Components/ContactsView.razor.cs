/*
 * A Blazor component, built by hand with a RenderTreeBuilder, that shows the contact list returned
 * by ContactSync in two groups: contacts on Buzz and contacts to invite. On start it asks
 * ContactBook whether permission is already granted and syncs if so. Until permissionRequested
 * becomes true it shows a card instead of the lists. Clicking a Buzz contact creates a
 * conversation through Client and passes its id to OnOpenChat. A per-contact menu toggles
 * blocking, and the invite button shares a link created by Client through ShareInvite.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Buzz.Contracts;
using Buzz.SharedUI.Services;

namespace Buzz.SharedUI.Components;

public class ContactsView : ComponentBase
{
    [Inject] private IShareInviteService ShareInvite { get; set; } = default!;
        [Inject] private BuzzClient Client { get; set; } = default!;
        [Inject] private ContactSyncService ContactSync { get; set; } = default!;
        [Inject] private IContactBookService ContactBook { get; set; } = default!;

        /// <summary>
        /// Receives the Guid returned by CreateConversationAsync; the parent decides what opening
        /// the chat means.
        /// </summary>
        [Parameter] public EventCallback<Guid> OnOpenChat { get; set; }

        /// <summary>
        /// Empty or whitespace means no filtering; it is updated from the search input's change
        /// event through the binder below.
        /// </summary>
        private string filter = "";
        /// <summary>
        /// Replaced as a whole on each Sync; until then both sections render only their headings.
        /// </summary>
        private IReadOnlyList<BuzzContactDto> contacts = Array.Empty<BuzzContactDto>();
        /// <summary>
        /// True hides the permission card. It is set by granted permission, by any completed Sync,
        /// or by "Nicht jetzt", which syncs nothing.
        /// </summary>
        private bool permissionRequested;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "content");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-head");
            builder.AddMarkupContent(4, "<div><h1>Kontakte</h1>\n            <p>Menschen aus deinem Telefonbuch.</p></div>\n        ");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "icon-button dark");
            // The refresh button calls Sync without checking permission, and Sync also sets
            // permissionRequested, so a completed refresh dismisses the card too.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sync));
            builder.AddMarkupContent(8, "↻");
            builder.CloseElement();
            builder.CloseElement();

            if (!permissionRequested)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "contact-permission-card");
                builder.AddMarkupContent(11, "<img src=\"_content/Buzz.SharedUI/brand/buddybee-phone.png\" alt=\"Buzz\">\n            ");
                builder.AddMarkupContent(12, "<h2>Finde deine Kontakte auf Buzz</h2>\n            ");
                builder.AddMarkupContent(13, "<p>Buzz gleicht Telefonnummern aus deinem Telefonbuch ab. Namen aus deinem Telefonbuch werden nicht an den Server gesendet.</p>\n            ");
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "class", "primary");
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AllowContacts));
                builder.AddContent(17, "Kontakte freigeben");
                builder.CloseElement();
                builder.AddMarkupContent(18, "\n            ");
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "class", "secondary");
                // Only hides the card; contacts keep whatever they held, which is empty if no sync
                // has run.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { permissionRequested = true; }));
                builder.AddContent(22, "Nicht jetzt");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "search");
                builder.AddMarkupContent(25, "\n            ⌕\n            ");
                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "placeholder", "Kontakte suchen");
                builder.AddAttribute(28, "value", BindConverter.FormatValue(filter));
                // The binder writes the input's committed value into filter, and the re-render
                // after the event reapplies Filtered.
                builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filter = value, filter));
                // Lets the renderer treat the change event as updating "value", so the field and
                // filter stay in step.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(30, "<h3 class=\"contact-section-title\">AUF BUZZ</h3>");
                // Filtered is a lazy query, so it is evaluated once per section on every render.
                foreach (var contact in Filtered.Where(x => x.IsOnBuzz))
                {
                    // Checked against Client on each render; a contact without BuzzUserId is never
                    // shown as blocked.
                    var blocked = contact.BuzzUserId.HasValue && Client.IsUserBlocked(contact.BuzzUserId.Value);

                    builder.OpenElement(31, "article");
                    builder.AddAttribute(32, "class", "chat " + (blocked ? "blocked" : ""));
                    // Each handler captures its own contact because the foreach variable is fresh
                    // per iteration.
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenContact(contact)));

                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "avatar");
                    // Assumes LocalDisplayName has at least one character; Substring(0, 1) throws
                    // ArgumentOutOfRangeException on an empty string.
                    builder.AddContent(36, contact.LocalDisplayName.Substring(0, 1).ToUpperInvariant());
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "\n                ");

                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "chat-main");
                    builder.OpenElement(40, "strong");
                    // The bold line prefers the Buzz name, and the line under it shows the local
                    // name unless the user is blocked.
                    builder.AddContent(41, contact.BuzzDisplayName ?? contact.LocalDisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "\n                    ");
                    builder.OpenElement(43, "span");
                    builder.AddContent(44, blocked ? "Blockiert" : contact.LocalDisplayName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\n                ");
                    builder.AddMarkupContent(46, "<span class=\"buzz-pill\">Buzz</span>\n                ");

                    builder.OpenElement(47, "button");
                    builder.AddAttribute(48, "class", "chat-menu-button");
                    builder.AddAttribute(49, "title", "Kontaktmenü");
                    builder.AddAttribute(50, "aria-label", "Kontaktmenü");
                    // Stops the click from reaching the article, which would otherwise also run
                    // OpenContact.
                    builder.AddEventStopPropagationAttribute(51, "onclick", true);
                    builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ToggleContactMenu(contact.BuzzUserId); }));
                    builder.AddMarkupContent(53, "<span class=\"line-icon more\"></span>");
                    builder.CloseElement();

                    // The menu renders under every contact whose BuzzUserId equals the stored id.
                    if (openContactMenuUserId == contact.BuzzUserId)
                    {
                        builder.OpenElement(54, "div");
                        builder.AddAttribute(55, "class", "context-menu chat-context-menu");
                        // Keeps clicks inside the menu from bubbling up to the article and opening
                        // the chat.
                        builder.AddEventStopPropagationAttribute(56, "onclick", true);
                        builder.OpenElement(57, "button");
                        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleContactBlock(contact.BuzzUserId!.Value)));
                        builder.AddContent(59, blocked ? "Blockierung aufheben" : "Kontakt blockieren");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.AddMarkupContent(60, "<h3 class=\"contact-section-title\">EINLADEN</h3>");
                // Non-Buzz contacts get no article click handler; only the invite button acts.
                foreach (var contact in Filtered.Where(x => !x.IsOnBuzz))
                {
                    builder.OpenElement(61, "article");
                    builder.AddAttribute(62, "class", "chat");

                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "avatar");
                    builder.AddContent(65, contact.LocalDisplayName.Substring(0, 1).ToUpperInvariant());
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n                ");

                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "chat-main");
                    builder.OpenElement(69, "strong");
                    builder.AddContent(70, contact.LocalDisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\n                    ");
                    builder.AddMarkupContent(72, "<span>Nicht auf Buzz</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(73, "\n                ");

                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "class", "invite-button");
                    builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invite(contact)));
                    builder.AddContent(77, "Einladen");
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // The stored permission state decides whether the first render shows the card or the
            // lists.
            permissionRequested = await ContactBook.HasPermissionAsync();
            if (permissionRequested) await Sync();
        }

        /// <summary>
        /// Case-insensitive substring match on either name; a null BuzzDisplayName counts as no
        /// match. Example: filter "an" keeps a contact with LocalDisplayName "Anna" even when its
        /// Buzz name is "Ann B.".
        /// </summary>
        private IEnumerable<BuzzContactDto> Filtered =>
            contacts.Where(x => string.IsNullOrWhiteSpace(filter)
                || x.LocalDisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || (x.BuzzDisplayName?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false));

        private async Task AllowContacts()
        {
            // If the user denies, the flag stays false and the card remains so the user can try
            // again.
            permissionRequested = await ContactBook.RequestPermissionAsync();
            if (permissionRequested) await Sync();
        }

        /// <summary>
        /// If SyncAsync throws, contacts and permissionRequested keep their previous values.
        /// </summary>
        private async Task Sync()
        {
            contacts = await ContactSync.SyncAsync();
            permissionRequested = true;
            // Requests a re-render so the new list and the hidden card show.
            StateHasChanged();
        }

        private async Task OpenContact(BuzzContactDto contact)
        {
            // Clicks on contacts without a Buzz id, or on blocked users, do nothing.
            if (!contact.BuzzUserId.HasValue) return;
            if (Client.IsUserBlocked(contact.BuzzUserId.Value)) return;
            var id = await Client.CreateConversationAsync(contact.BuzzUserId.Value);
            await OnOpenChat.InvokeAsync(id);
        }

        private Guid? openContactMenuUserId;

        /// <summary>
        /// Clicking the same contact's button again closes its menu, while a different contact's
        /// button moves the menu there.
        /// </summary>
        private void ToggleContactMenu(Guid? userId) => openContactMenuUserId = openContactMenuUserId == userId ? null : userId;

        private async Task ToggleContactBlock(Guid userId)
        {
            // The menu is closed before the await, so the re-render after the handler shows it
            // closed.
            openContactMenuUserId = null;
            // Passes the inverse of the current block state, so the same menu entry both blocks
            // and unblocks.
            await Client.BlockUserAsync(userId, !Client.IsUserBlocked(userId));
        }

        private async Task Invite(BuzzContactDto contact)
        {
            // The invite is requested with the normalized phone number only; the local name goes
            // just to the share call on the next line, together with the returned URL.
            var invite = await Client.CreateInviteAsync(contact.NormalizedPhoneNumber);
            await ShareInvite.ShareInviteAsync(contact.LocalDisplayName, invite.Url);
        }
}
