/*
 * Renders the whole app frame of the BuzzApp component: one root element whose content is picked
 * from an ordered chain of states. The chain runs from a guest meeting view through startup,
 * startup failure, login and device pairing to the full messenger shell. The shell puts a
 * navigation rail, a side pane and a workspace pane side by side, and the page field plus several
 * selection fields decide which child components each pane gets. Click handlers wired here either
 * set page directly or call methods of the same partial class. Each callback is created with this
 * component as receiver, so the component re-renders after every handled click. Incoming-call
 * prompts are built after the state chain, so they appear whichever state is showing.
 */
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    /// <summary>
    /// Each numeric first argument is a sequence number the renderer uses to match frames between
    /// renders. Every one must stay unique and unchanged for its place in this method, and each
    /// Open call must be closed in the right order. Otherwise the diff reuses or replaces the wrong
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The class list is plain concatenation, so flags that are not set leave blank gaps, which
        // browsers ignore. For example, a mode named Dark on a native Android client yields
        // "app-root dark native-client native-android " with a trailing space. A browser client
        // with a mode named Light gets "app-root light   ". The mode part is the enum name
        // lowercased, so renaming an enum member changes the CSS class.
        __builder.AddAttribute(1, "class", "app-root " + Theme.Current.Mode.ToString().ToLowerInvariant() + " " + (Client.IsNativeClient ? "native-client" : string.Empty) + " " + (Client.IsAndroidClient ? "native-android" : string.Empty) + " " + (Client.IsWindowsClient ? "native-windows" : string.Empty));
        // Theme.Variables is written verbatim as the inline style of the root, so whatever it
        // holds applies to the root and everything rendered inside it.
        __builder.AddAttribute(2, "style", Theme.Variables);
        // This is checked first, before initializing and before Client.Auth. A guest meeting
        // conversation id therefore renders the guest view even while startup is still running and
        // without any login.
        if (GuestBuzzMeetsConversationId is { } conversationId)
        {
            // Only the conversation id is passed. No shell, navigation or pairing UI is rendered
            // in this state.
            __builder.OpenComponent<GuestBuzzMeetView>(3);
            __builder.AddComponentParameter(4, "ConversationId", conversationId);
            __builder.CloseComponent();
        }
        else if (initializing)
        {
            // Fixed markup inserted as one block. Nothing in it depends on state, so it is
            // identical on every render while initializing is true.
            __builder.AddMarkupContent(5, "<section class=\"app-startup\"><img src=\"buzz-bee-logo.png\" alt=\"Buzz\">\n            <h1>Buzz</h1>\n            <span class=\"buzz-spinner\"></span></section>");
        }
        else if (!string.IsNullOrWhiteSpace(initializationError))
        {
            // Reached only once initializing is false and initializationError holds non-blank
            // text. Whitespace-only text falls through to the login, pairing and shell checks.
            __builder.OpenElement(6, "section");
            __builder.AddAttribute(7, "class", "login-page");
            __builder.AddMarkupContent(8, "<div class=\"login-hero\"><img class=\"login-bee\" src=\"buzz-bee-logo.png\" alt=\"Buzz\"></div>\n            ");
            __builder.AddMarkupContent(9, "<h1>Buzz konnte nicht gestartet werden</h1>\n            ");
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "class", "error");
            // AddContent writes the message as text, so any markup inside the error string is
            // shown escaped rather than interpreted.
            __builder.AddContent(12, initializationError);
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n            ");
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "class", "primary");
            // The retry button calls InitializeAppAsync directly. Because the callback's receiver
            // is this component, it re-renders when the handler finishes. The branch shown next is
            // then picked again from initializing and initializationError.
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InitializeAppAsync));
            __builder.AddContent(17, "Erneut versuchen");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (Client.Auth == null)
        {
            // When no Auth object exists the login view is rendered without any parameters.
            // Pairing and the shell stay unreachable until Auth is set.
            __builder.OpenComponent<LoginView>(18);
            __builder.CloseComponent();
        }
        else if (Client.PairingRequired)
        {
            // Pairing screen for a client that has Auth but whose PairingRequired flag is set. It
            // offers approval from another device through the QR code or a copied payload, plus a
            // separate email code path.
            __builder.OpenElement(19, "section");
            __builder.AddAttribute(20, "class", "login-page pairing-wait-page");
            __builder.AddMarkupContent(21, "<div class=\"login-hero\"><img class=\"login-bee\" src=\"buzz-bee-logo.png\" alt=\"Buzz\"></div>\n            ");
            __builder.AddMarkupContent(22, "<h1>Gerät freigeben</h1>\n            ");
            __builder.AddMarkupContent(23, "<p>Scanne diesen QR-Code auf einem bereits angemeldeten Buzz-Gerät unter Sicherheit → Neues Gerät koppeln.</p>");
            // Read once into a local, so the null check and every later use in this render refer
            // to the same object.
            PairingQrPayload pairingPayload = Client.PairingPayload;
            // Without a payload the QR code, copy button, manual code and validity note are all
            // left out. Only the check button and the email recovery card remain.
            if (pairingPayload is not null)
            {
                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "pairing-qr pairing-qr-code");
                // The payload is serialized with default System.Text.Json options, so property
                // names keep their C# spelling and renaming a property changes the encoded text.
                // The string returned by Qr.CreateSvg is cast to MarkupString, which makes the
                // renderer insert it as raw markup instead of escaped text.
                __builder.AddContent(26, (MarkupString)Qr.CreateSvg(JsonSerializer.Serialize(pairingPayload)));
                __builder.CloseElement();
                __builder.AddMarkupContent(27, "\n                ");
                __builder.AddMarkupContent(28, "<p>Alternativ den Freigabe-Payload kopieren und im angemeldeten Webclient unter Sicherheit einfügen.</p>\n                ");
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "type", "button");
                __builder.AddAttribute(31, "class", "secondary");
                __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPairingPayload));
                __builder.AddContent(33, "Freigabe-Payload kopieren");
                __builder.CloseElement();
                // A blank or whitespace-only ManualPairingCode hides the whole typed-code hint. A
                // payload can therefore carry QR data without offering manual entry.
                if (!string.IsNullOrWhiteSpace(pairingPayload.ManualPairingCode))
                {
                    __builder.AddMarkupContent(34, "<p>Oder diesen einmaligen Code auf einem bereits angemeldeten Gerät unter Sicherheit eingeben:</p>\n                    ");
                    __builder.OpenElement(35, "strong");
                    __builder.AddAttribute(36, "class", "pairing-manual-code");
                    __builder.AddContent(37, pairingPayload.ManualPairingCode);
                    __builder.CloseElement();
                }
                // The ten-minute note is fixed text. It is not computed from the payload.
                __builder.AddMarkupContent(38, "<p class=\"pairing-status\">Die Freigabe ist zehn Minuten gültig.</p>");
            }
            __builder.OpenElement(39, "button");
            __builder.AddAttribute(40, "type", "button");
            __builder.AddAttribute(41, "class", "primary");
            // CheckPairingApproval is rendered whether or not a payload exists, so it is the one
            // action always present on this screen besides the email card.
            __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckPairingApproval));
            __builder.AddMarkupContent(43, "Freigabe prüfen");
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n            ");
            __builder.OpenElement(45, "section");
            __builder.AddAttribute(46, "class", "settings-card pairing-email-recovery");
            __builder.AddMarkupContent(47, "<h2>Ohne anderes Gerät freigeben</h2>\n                ");
            __builder.AddMarkupContent(48, "<p>Fordere einen einmaligen Code an deine zuvor verifizierte E-Mail-Adresse an. Damit wird nur dieses angemeldete Gerät freigegeben.</p>\n                ");
            __builder.OpenElement(49, "input");
            __builder.AddAttribute(50, "type", "email");
            __builder.AddAttribute(51, "autocomplete", "email");
            __builder.AddAttribute(52, "placeholder", "Verifizierte E-Mail-Adresse");
            // Two-way binding: value shows recoveryEmail, and the onchange binder writes the
            // field's text back. SetUpdatesAttributeName tells the renderer that the browser
            // changes value itself. Because the binding uses onchange, recoveryEmail is updated
            // when the field commits (typically on blur or Enter), not on each keystroke. The
            // request button's disabled state therefore changes only at that point.
            __builder.AddAttribute(53, "value", BindConverter.FormatValue(recoveryEmail));
            __builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, delegate(string? __value)
            {
                recoveryEmail = __value;
            }, recoveryEmail));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            // recoveryCodeRequested switches the card between two stages. Before it is set, only
            // the request button follows the email field. After it is set, the code field and
            // confirm button replace that button, while the email field stays visible in both
            // stages.
            if (recoveryCodeRequested)
            {
                __builder.OpenElement(55, "input");
                __builder.AddAttribute(56, "type", "text");
                __builder.AddAttribute(57, "inputmode", "numeric");
                __builder.AddAttribute(58, "autocomplete", "one-time-code");
                __builder.AddAttribute(59, "placeholder", "6-stelliger Code");
                // The code field is disabled while recoveryBusy is true, so its value cannot be
                // edited during a running check.
                __builder.AddAttribute(60, "disabled", recoveryBusy);
                __builder.AddAttribute(61, "value", BindConverter.FormatValue(recoveryCode));
                __builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, delegate(string? __value)
                {
                    recoveryCode = __value;
                }, recoveryCode));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(63, "\n                    ");
                __builder.OpenElement(64, "button");
                __builder.AddAttribute(65, "type", "button");
                __builder.AddAttribute(66, "class", "primary");
                __builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmEmailRecovery));
                // Confirm is disabled while busy or while recoveryCode is blank. The same onchange
                // timing applies, so a typed code enables the button only after the field commits.
                __builder.AddAttribute(68, "disabled", recoveryBusy || string.IsNullOrWhiteSpace(recoveryCode));
                // The label follows recoveryBusy, e.g. "Code wird überprüft …" while a
                // confirmation is in progress and "Gerät per E-Mail freigeben" otherwise.
                __builder.AddContent(69, recoveryBusy ? "Code wird überprüft …" : "Gerät per E-Mail freigeben");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(70, "button");
                __builder.AddAttribute(71, "type", "button");
                __builder.AddAttribute(72, "class", "secondary");
                __builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestEmailRecovery));
                // Requesting is blocked while busy or while the committed email is blank. The
                // address format is not checked here.
                __builder.AddAttribute(74, "disabled", recoveryBusy || string.IsNullOrWhiteSpace(recoveryEmail));
                __builder.AddContent(75, recoveryBusy ? "Code wird angefordert …" : "Code per E-Mail anfordern");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Any non-blank pairingMessage is rendered with the error class. role status lets
            // screen readers announce the text when it changes.
            if (!string.IsNullOrWhiteSpace(pairingMessage))
            {
                __builder.OpenElement(76, "p");
                __builder.AddAttribute(77, "class", "error");
                __builder.AddAttribute(78, "role", "status");
                __builder.AddContent(79, pairingMessage);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            // Full messenger shell, reached only when initialization succeeded, Auth exists and no
            // pairing is required. It holds the alerts, the rail, the side pane and the workspace
            // pane as siblings.
            __builder.OpenElement(80, "div");
            __builder.AddAttribute(81, "class", "messenger-shell " + ShellPageClass);
            // The pattern copies CurrentNewsAlert into the local alert, and the click lambda below
            // captures that local. Öffnen therefore opens the item shown in this render, even if
            // the property refers to another item later.
            if (CurrentNewsAlert is { } alert)
            {
                __builder.OpenElement(82, "section");
                // The priority's enum name, lowercased, becomes a CSS class next to news-alert, so
                // styling depends on the member names. NewsPriorityLabel supplies the visible text
                // instead.
                __builder.AddAttribute(83, "class", "news-alert " + alert.Priority.ToString().ToLowerInvariant());
                __builder.OpenElement(84, "div");
                __builder.OpenElement(85, "span");
                __builder.AddContent(86, NewsPriorityLabel(alert.Priority));
                __builder.CloseElement();
                __builder.AddMarkupContent(87, "\n                        ");
                __builder.OpenElement(88, "strong");
                __builder.AddContent(89, alert.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(90, "\n                        ");
                __builder.OpenElement(91, "p");
                __builder.AddContent(92, alert.Summary);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(93, "\n                    ");
                __builder.OpenElement(94, "button");
                __builder.AddAttribute(95, "class", "primary");
                __builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNewsItem(alert)));
                __builder.AddMarkupContent(97, "Öffnen");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The update banner appears only when Compatibility exists and its requirement is
            // anything other than None. The requirement name is lowercased into a class in the
            // same way as the news priority.
            if (Client.Compatibility is { } compatibility && compatibility.UpdateRequirement != ClientUpdateRequirement.None)
            {
                __builder.OpenElement(98, "section");
                __builder.AddAttribute(99, "class", "update-alert " + compatibility.UpdateRequirement.ToString().ToLowerInvariant());
                __builder.OpenElement(100, "div");
                __builder.OpenElement(101, "span");
                __builder.AddContent(102, UpdateRequirementLabel(compatibility.UpdateRequirement));
                __builder.CloseElement();
                __builder.AddMarkupContent(103, "\n                        ");
                __builder.OpenElement(104, "strong");
                __builder.AddContent(105, compatibility.Message);
                __builder.CloseElement();
                __builder.AddMarkupContent(106, "\n                        ");
                __builder.OpenElement(107, "p");
                // Both version values are written as text around the fixed labels, so any markup
                // in them is escaped.
                __builder.AddContent(108, "Aktuell: ");
                __builder.AddContent(109, compatibility.CurrentVersion);
                __builder.AddMarkupContent(110, " · Mindestversion: ");
                __builder.AddContent(111, compatibility.MinimumSupportedVersion);
                __builder.CloseElement();
                __builder.CloseElement();
                // The Update link is rendered only for a non-blank UpdateUrl. It opens in a new
                // tab, and rel noopener keeps the opened page from reaching this window through
                // window.opener.
                if (!string.IsNullOrWhiteSpace(compatibility.UpdateUrl))
                {
                    __builder.OpenElement(112, "a");
                    __builder.AddAttribute(113, "class", "primary");
                    __builder.AddAttribute(114, "href", compatibility.UpdateUrl);
                    __builder.AddAttribute(115, "target", "_blank");
                    __builder.AddAttribute(116, "rel", "noopener");
                    __builder.AddContent(117, "Update");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(118, "nav");
            __builder.AddAttribute(119, "class", "nav-rail");
            __builder.AddMarkupContent(120, "<img class=\"rail-logo\" src=\"buzz-bee-logo.png\" alt=\"Buzz\">\n                ");
            __builder.OpenElement(121, "button");
            // The Chats button is highlighted both for the list and for an open chat. Its click
            // only sets page, leaving selectedConversation as it was.
            __builder.AddAttribute(122, "class", (page is Page.Chats or Page.Chat) ? "active" : "");
            __builder.AddAttribute(123, "title", "Chats");
            __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Chats;
            }));
            __builder.AddMarkupContent(125, "<span class=\"line-icon chats\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\n                ");
            __builder.OpenElement(127, "button");
            __builder.AddAttribute(128, "class", (page == Page.Contacts) ? "active" : "");
            __builder.AddAttribute(129, "title", "Kontakte");
            __builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Contacts;
            }));
            __builder.AddMarkupContent(131, "<span class=\"line-icon contacts\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(132, "\n                ");
            __builder.OpenElement(133, "button");
            __builder.AddAttribute(134, "class", (page == Page.Events) ? "active" : "");
            __builder.AddAttribute(135, "title", "Events");
            __builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Events;
            }));
            __builder.AddMarkupContent(137, "<span class=\"line-icon events\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(138, "\n                ");
            __builder.OpenElement(139, "button");
            // Highlighted for Meet and MeetRoom. Clicking always goes to the Meet calendar page,
            // whichever meet page was open.
            __builder.AddAttribute(140, "class", (page == Page.Meet || page == Page.MeetRoom) ? "active" : "");
            __builder.AddAttribute(141, "title", "BuzzMeets");
            __builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Meet;
            }));
            __builder.AddMarkupContent(143, "<span class=\"line-icon meet\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(144, "\n                ");
            __builder.OpenElement(145, "button");
            __builder.AddAttribute(146, "class", (page == Page.Communities) ? "active" : "");
            __builder.AddAttribute(147, "title", "Communities");
            // Unlike most rail buttons, Communities calls OpenCommunities instead of setting page
            // in a lambda. Whatever that method does runs on every entry from the rail and from
            // the mobile settings list alike.
            __builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunities));
            __builder.AddMarkupContent(149, "<span class=\"line-icon communities\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(150, "\n                ");
            __builder.OpenElement(151, "div");
            __builder.AddAttribute(152, "class", "rail-create-host");
            __builder.OpenElement(153, "button");
            // The active class mirrors createMenuOpen. The menu below is rendered inside the same
            // host element only while that flag is true.
            __builder.AddAttribute(154, "class", createMenuOpen ? "active" : "");
            __builder.AddAttribute(155, "title", "Erstellen");
            __builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCreateMenu));
            __builder.AddMarkupContent(157, "<span class=\"line-icon plus\"></span>");
            __builder.CloseElement();
            // Each menu entry calls its own Open method. Nothing here resets createMenuOpen, so
            // whether the menu closes after a choice depends on those methods.
            if (createMenuOpen)
            {
                __builder.OpenElement(158, "div");
                __builder.AddAttribute(159, "class", "rail-create-menu");
                __builder.OpenElement(160, "button");
                __builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateChat));
                __builder.AddContent(162, "Privater Chat");
                __builder.CloseElement();
                __builder.AddMarkupContent(163, "\n                            ");
                __builder.OpenElement(164, "button");
                __builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateGroup));
                __builder.AddContent(166, "Gruppe");
                __builder.CloseElement();
                __builder.AddMarkupContent(167, "\n                            ");
                __builder.OpenElement(168, "button");
                __builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateCommunity));
                __builder.AddContent(170, "Community");
                __builder.CloseElement();
                __builder.AddMarkupContent(171, "\n                            ");
                __builder.OpenElement(172, "button");
                __builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateEvent));
                __builder.AddContent(174, "Event");
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\n                            ");
                __builder.OpenElement(176, "button");
                __builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateMeet));
                __builder.AddContent(178, "BuzzMeet");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The spacer markup sits between the create host and the news button and splits the
            // rail into a top group and a bottom group.
            __builder.AddMarkupContent(179, "\n                <span class=\"rail-spacer\"></span>\n                ");
            __builder.OpenElement(180, "button");
            __builder.AddAttribute(181, "class", (page == Page.News) ? "active" : "");
            __builder.AddAttribute(182, "title", "Mitteilungen");
            __builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNews));
            __builder.AddMarkupContent(184, "<span class=\"line-icon news\"></span>");
            __builder.CloseElement();
            // Downloads is rendered only when IsNativeClient is false. Native clients never see
            // this button.
            if (!Client.IsNativeClient)
            {
                __builder.OpenElement(185, "button");
                __builder.AddAttribute(186, "title", "Downloads");
                __builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownloads));
                __builder.AddMarkupContent(188, "<span class=\"line-icon download\"></span>");
                __builder.CloseElement();
            }
            __builder.OpenElement(189, "button");
            // The security button always carries security-nav-button, with active prepended only
            // on the Security page, e.g. "active security-nav-button" or " security-nav-button".
            __builder.AddAttribute(190, "class", ((page == Page.Security) ? "active" : "") + " security-nav-button");
            __builder.AddAttribute(191, "title", "Sicherheit");
            __builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Security;
            }));
            __builder.AddMarkupContent(193, "<span class=\"line-icon security\"></span>");
            // The badge appears only for a positive count. For example, 3 pending approvals render
            // "3" with aria-label "3 ausstehende Gerätefreigaben", while zero renders nothing.
            if (Client.PendingPairingApprovalCount > 0)
            {
                __builder.OpenElement(194, "span");
                __builder.AddAttribute(195, "class", "nav-badge");
                __builder.AddAttribute(196, "aria-label", $"{Client.PendingPairingApprovalCount} ausstehende Gerätefreigaben");
                __builder.AddContent(197, Client.PendingPairingApprovalCount);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(198, "\n                ");
            __builder.OpenElement(199, "button");
            __builder.AddAttribute(200, "class", (page == Page.Profile) ? "active" : "");
            __builder.AddAttribute(201, "title", "Profil");
            __builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Profile;
            }));
            __builder.AddMarkupContent(203, "<span class=\"line-icon profile\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(204, "\n                ");
            __builder.OpenElement(205, "button");
            __builder.AddAttribute(206, "class", (page == Page.Theme) ? "active" : "");
            __builder.AddAttribute(207, "title", "Theme");
            __builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                page = Page.Theme;
            }));
            __builder.AddMarkupContent(209, "<span class=\"line-icon theme\"></span>");
            __builder.CloseElement();
            // The gear button is rendered for native clients that are not Windows. Browser and
            // Windows clients reach these pages through the rail buttons only.
            if (Client.IsNativeClient && !Client.IsWindowsClient)
            {
                __builder.OpenElement(210, "button");
                __builder.AddAttribute(211, "class", "mobile-settings-nav " + ((page == Page.MobileSettings) ? "active" : ""));
                __builder.AddAttribute(212, "title", "Einstellungen");
                __builder.AddAttribute(213, "aria-label", "Einstellungen");
                __builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    page = Page.MobileSettings;
                }));
                // The gear is an HTML character entity and is hidden from screen readers, because
                // the button already carries an aria-label.
                __builder.AddMarkupContent(215, "<span class=\"settings-gear\" aria-hidden=\"true\">&#9881;</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(216, "\n\n            ");
            __builder.OpenElement(217, "aside");
            __builder.AddAttribute(218, "class", "conversation-pane");
            // The side pane branches are checked in order. Any page not matched, such as Chat,
            // Contacts, Security or MeetChat, falls back to the chat list.
            if (page == Page.NewChat)
            {
                __builder.OpenComponent<NewChatView>(219);
                __builder.AddComponentParameter(220, "OnBack", EventCallback.Factory.Create(this, BackToChats));
                // A new chat or group reports its id through OnCreated, which is routed to
                // OpenChat, the same handler the chat list and contacts view use.
                __builder.AddComponentParameter(221, "OnCreated", EventCallback.Factory.Create<Guid>(this, OpenChat));
                __builder.CloseComponent();
            }
            else if (page == Page.NewGroup)
            {
                __builder.OpenComponent<GroupChatView>(222);
                __builder.AddComponentParameter(223, "OnBack", EventCallback.Factory.Create(this, BackToChats));
                __builder.AddComponentParameter(224, "OnCreated", EventCallback.Factory.Create<Guid>(this, OpenChat));
                __builder.CloseComponent();
            }
            else if (page == Page.Events)
            {
                // EventSideList and CommunitySideList are methods of this component whose results
                // are inserted as content. They are not child components with their own
                // parameters.
                __builder.AddContent(225, EventSideList());
            }
            else if (page is Page.Communities or Page.CommunityChat)
            {
                __builder.AddContent(226, CommunitySideList());
            }
            else if (page == Page.Meet || page == Page.MeetRoom)
            {
                __builder.OpenComponent<MeetList>(227);
                // The meet list gets selectedMeetConversation, which is separate from the
                // selectedConversation used by the chat list, so each list keeps its own
                // selection. Its three callbacks map to OpenMeet, OpenMeetChat and
                // OpenMeetParticipants.
                __builder.AddComponentParameter(228, "SelectedConversationId", selectedMeetConversation);
                __builder.AddComponentParameter(229, "CreateRequestId", meetCreateRequestId);
                __builder.AddComponentParameter(230, "OnStartMeet", EventCallback.Factory.Create<Guid>(this, OpenMeet));
                __builder.AddComponentParameter(231, "OnOpenChat", EventCallback.Factory.Create<Guid>(this, OpenMeetChat));
                __builder.AddComponentParameter(232, "OnOpenParticipants", EventCallback.Factory.Create<Guid>(this, OpenMeetParticipants));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<ChatList>(233);
                __builder.AddComponentParameter(234, "SelectedConversationId", selectedConversation);
                // selectedConversation and highlightedConversationIds are handed to the chat list
                // on each render of this component. The list sees new values only after this
                // component re-renders.
                __builder.AddComponentParameter(235, "HighlightedConversationIds", highlightedConversationIds);
                __builder.AddComponentParameter(236, "OnOpenChat", EventCallback.Factory.Create<Guid>(this, OpenChat));
                __builder.AddComponentParameter(237, "OnNewChat", EventCallback.Factory.Create(this, () =>
                {
                    // Starting a new chat from the list only switches page. The side pane then
                    // shows NewChatView while the workspace shows the empty state.
                    page = Page.NewChat;
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(238, "\n\n            ");
            __builder.OpenElement(239, "main");
            __builder.AddAttribute(240, "class", "workspace-pane");
            // The workspace content is chosen from page alone. A page value without a case here
            // leaves the main element empty.
            switch (page)
            {
                case Page.Chats:
                case Page.NewChat:
                case Page.NewGroup:
                    // While a chat or group is being created, the form lives in the side pane, so
                    // the workspace shows the same empty state as the plain chat list.
                    __builder.AddContent(241, EmptyChatState());
                    break;
                case Page.Chat:
                    // Chat and CommunityChat render the same ChatView type under different
                    // sequence numbers. Switching between them therefore makes the renderer drop
                    // one instance and create another rather than reuse it. Apart from that they
                    // differ only in OnBack, which returns to Chats here and calls BackToCommunity
                    // below.
                    __builder.OpenComponent<ChatView>(242);
                    __builder.AddComponentParameter(243, "ConversationId", selectedConversation);
                    __builder.AddComponentParameter(244, "OnBack", EventCallback.Factory.Create(this, () =>
                    {
                        page = Page.Chats;
                    }));
                    __builder.AddComponentParameter(245, "OnOpenMeet", EventCallback.Factory.Create<Guid>(this, OpenMeet));
                    __builder.AddComponentParameter(246, "OnOpenCommunity", EventCallback.Factory.Create<Guid>(this, OpenCommunity));
                    // acceptedIncomingCall is passed as the starting call signal. The same field
                    // goes to CommunityChat and MeetRoom, but not to MeetChat.
                    __builder.AddComponentParameter(247, "InitialCallSignal", acceptedIncomingCall);
                    __builder.CloseComponent();
                    break;
                case Page.Contacts:
                    __builder.OpenComponent<ContactsView>(248);
                    __builder.AddComponentParameter(249, "OnOpenChat", EventCallback.Factory.Create<Guid>(this, OpenChat));
                    __builder.CloseComponent();
                    break;
                case Page.Communities:
                    __builder.AddContent(250, CommunitiesView());
                    break;
                case Page.CommunityChat:
                    __builder.OpenComponent<ChatView>(251);
                    __builder.AddComponentParameter(252, "ConversationId", selectedConversation);
                    __builder.AddComponentParameter(253, "OnBack", EventCallback.Factory.Create(this, BackToCommunity));
                    __builder.AddComponentParameter(254, "OnOpenMeet", EventCallback.Factory.Create<Guid>(this, OpenMeet));
                    __builder.AddComponentParameter(255, "OnOpenCommunity", EventCallback.Factory.Create<Guid>(this, OpenCommunity));
                    __builder.AddComponentParameter(256, "InitialCallSignal", acceptedIncomingCall);
                    __builder.CloseComponent();
                    break;
                case Page.Events:
                    __builder.OpenComponent<EventPlannerView>(257);
                    // The planner receives the create request id, selected event and community as
                    // plain values. OnEventsChanged is routed to RefreshSideEvents, and since the
                    // callback's receiver is this component, it re-renders afterwards and redraws
                    // EventSideList in the side pane.
                    __builder.AddComponentParameter(258, "CreateRequestId", eventCreateRequestId);
                    __builder.AddComponentParameter(259, "OpenEventId", selectedEventId);
                    __builder.AddComponentParameter(260, "CommunityId", eventCommunityId);
                    __builder.AddComponentParameter(261, "OnOpenChat", EventCallback.Factory.Create<Guid>(this, OpenChat));
                    __builder.AddComponentParameter(262, "OnOpenMeet", EventCallback.Factory.Create<Guid>(this, OpenMeet));
                    __builder.AddComponentParameter(263, "OnEventsChanged", EventCallback.Factory.Create(this, RefreshSideEvents));
                    __builder.CloseComponent();
                    break;
                case Page.NewCommunity:
                    __builder.AddContent(264, CommunityCreateState());
                    break;
                case Page.Meet:
                    __builder.OpenComponent<MeetCalendarView>(265);
                    __builder.AddComponentParameter(266, "OnStartMeet", EventCallback.Factory.Create<Guid>(this, OpenMeet));
                    __builder.CloseComponent();
                    break;
                case Page.MeetChat:
                    __builder.OpenComponent<ChatView>(267);
                    __builder.AddComponentParameter(268, "ConversationId", selectedMeetConversation);
                    // MeetChat opens the meet conversation in meet mode with the
                    // participants-panel state and its request id. SetKey on
                    // selectedMeetConversation makes the renderer create a fresh ChatView whenever
                    // that id changes, instead of updating the old one with new parameters.
                    __builder.AddComponentParameter(269, "MeetMode", value: true);
                    __builder.AddComponentParameter(270, "InitialParticipantsOpen", meetParticipantsOpen);
                    __builder.AddComponentParameter(271, "ParticipantsOpenRequestId", meetParticipantsOpenRequestId);
                    __builder.AddComponentParameter(272, "OnBack", EventCallback.Factory.Create(this, CloseMeetWorkspace));
                    __builder.SetKey(selectedMeetConversation);
                    __builder.CloseComponent();
                    break;
                case Page.MeetRoom:
                    __builder.OpenComponent<ChatView>(273);
                    __builder.AddComponentParameter(274, "ConversationId", selectedMeetConversation);
                    __builder.AddComponentParameter(275, "MeetMode", value: true);
                    // MeetRoom uses the same conversation and key but passes autoStartMeetRoom and
                    // the accepted call instead of the participant values. Both meet pages leave
                    // through CloseMeetWorkspace.
                    __builder.AddComponentParameter(276, "AutoStartMeet", autoStartMeetRoom);
                    __builder.AddComponentParameter(277, "InitialCallSignal", acceptedIncomingCall);
                    __builder.AddComponentParameter(278, "OnBack", EventCallback.Factory.Create(this, CloseMeetWorkspace));
                    __builder.SetKey(selectedMeetConversation);
                    __builder.CloseComponent();
                    break;
                case Page.Security:
                    __builder.OpenComponent<SecurityView>(279);
                    __builder.CloseComponent();
                    break;
                case Page.Profile:
                    __builder.OpenComponent<ProfileView>(280);
                    __builder.CloseComponent();
                    break;
                case Page.Theme:
                    __builder.OpenComponent<ThemeSettingsPanel>(281);
                    // Closing the theme panel always returns to the chat list, whatever page was
                    // shown before it.
                    __builder.AddComponentParameter(282, "OnClose", EventCallback.Factory.Create(this, () =>
                    {
                        page = Page.Chats;
                    }));
                    __builder.CloseComponent();
                    break;
                case Page.MobileSettings:
                    __builder.OpenElement(283, "section");
                    __builder.AddAttribute(284, "class", "content mobile-settings-page");
                    // Mobile settings is a fixed list of buttons that mirrors the rail. Each one
                    // sets page directly, except Communities and News, which call OpenCommunities
                    // and OpenNews just as the rail does.
                    __builder.AddMarkupContent(285, "<div class=\"page-head\"><h1>Einstellungen</h1><p>Bereiche und persönliche Optionen</p></div>\n                            ");
                    __builder.OpenElement(286, "div");
                    __builder.AddAttribute(287, "class", "mobile-settings-links");
                    __builder.OpenElement(288, "button");
                    __builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Contacts;
                    }));
                    __builder.AddMarkupContent(290, "<span class=\"line-icon contacts\"></span>");
                    __builder.AddMarkupContent(291, "<span><strong>Kontakte</strong><small>Personen und Einladungen</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(292, "\n                                ");
                    __builder.OpenElement(293, "button");
                    __builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Events;
                    }));
                    __builder.AddMarkupContent(295, "<span class=\"line-icon events\"></span>");
                    __builder.AddMarkupContent(296, "<span><strong>Events</strong><small>Planung und Termine</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(297, "\n                                ");
                    __builder.OpenElement(298, "button");
                    __builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Meet;
                    }));
                    __builder.AddMarkupContent(300, "<span class=\"line-icon meet\"></span>");
                    __builder.AddMarkupContent(301, "<span><strong>BuzzMeets</strong><small>Meetings und Räume</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(302, "\n                                ");
                    __builder.OpenElement(303, "button");
                    __builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCommunities));
                    __builder.AddMarkupContent(305, "<span class=\"line-icon communities\"></span>");
                    __builder.AddMarkupContent(306, "<span><strong>Communities</strong><small>Gruppen und Kanäle</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(307, "\n                                ");
                    __builder.OpenElement(308, "button");
                    __builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNews));
                    __builder.AddMarkupContent(310, "<span class=\"line-icon news\"></span>");
                    __builder.AddMarkupContent(311, "<span><strong>Mitteilungen</strong><small>Neuigkeiten und Hinweise</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(312, "\n                                ");
                    __builder.OpenElement(313, "button");
                    __builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Security;
                    }));
                    __builder.AddMarkupContent(315, "<span class=\"line-icon security\"></span>");
                    __builder.AddMarkupContent(316, "<span><strong>Sicherheit</strong><small>Geräte und Verschlüsselung</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(317, "\n                                ");
                    __builder.OpenElement(318, "button");
                    __builder.AddAttribute(319, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Profile;
                    }));
                    __builder.AddMarkupContent(320, "<span class=\"line-icon profile\"></span>");
                    __builder.AddMarkupContent(321, "<span><strong>Profil</strong><small>Kontodaten bearbeiten</small></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(322, "\n                                ");
                    __builder.OpenElement(323, "button");
                    __builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        page = Page.Theme;
                    }));
                    __builder.AddMarkupContent(325, "<span class=\"line-icon theme\"></span>");
                    __builder.AddMarkupContent(326, "<span><strong>Darstellung</strong><small>Theme und Design</small></span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    break;
                case Page.News:
                    // News inserts the result of NewsView as content, like the events and
                    // communities fragments above.
                    __builder.AddContent(327, NewsView());
                    break;
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Call prompts are built after the state chain but still inside the root element, so they
        // show in every state, including login and pairing. Kind is compared with ordinal,
        // case-sensitive equality: exactly "BuzzMeets" gets the toast, while any other kind, e.g.
        // "buzzmeets", gets the full overlay.
        if (incomingCall is not null && incomingCall.Kind == "BuzzMeets")
        {
            __builder.OpenElement(328, "div");
            __builder.AddAttribute(329, "class", "meet-invite-toast");
            __builder.OpenElement(330, "section");
            __builder.OpenElement(331, "span");
            // The kind string itself is the small label, so in this branch it always reads
            // BuzzMeets.
            __builder.AddContent(332, incomingCall.Kind);
            __builder.CloseElement();
            __builder.AddMarkupContent(333, "\n                ");
            __builder.OpenElement(334, "strong");
            __builder.AddContent(335, incomingCall.Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(336, "\n                ");
            __builder.OpenElement(337, "p");
            __builder.AddContent(338, incomingCall.CallerName);
            __builder.AddContent(339, " hat BuzzMeets gestartet.");
            __builder.CloseElement();
            __builder.AddMarkupContent(340, "\n                ");
            __builder.OpenElement(341, "div");
            __builder.OpenElement(342, "button");
            __builder.AddAttribute(343, "class", "secondary");
            // Toast and overlay share DeclineIncomingCall and AcceptIncomingCall. Only the accept
            // wording and the surrounding layout differ.
            __builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineIncomingCall));
            __builder.AddContent(345, "Ablehnen");
            __builder.CloseElement();
            __builder.AddMarkupContent(346, "\n                    ");
            __builder.OpenElement(347, "button");
            __builder.AddAttribute(348, "class", "primary");
            __builder.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptIncomingCall));
            __builder.AddContent(350, "Teilnehmen");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (incomingCall is not null)
        {
            // Any other non-null call shows the overlay card, with the caller name followed by
            // "ruft an".
            __builder.OpenElement(351, "div");
            __builder.AddAttribute(352, "class", "incoming-call-overlay");
            __builder.OpenElement(353, "section");
            __builder.AddAttribute(354, "class", "incoming-call-card");
            __builder.OpenElement(355, "span");
            __builder.AddContent(356, incomingCall.Kind);
            __builder.CloseElement();
            __builder.AddMarkupContent(357, "\n                ");
            __builder.OpenElement(358, "strong");
            __builder.AddContent(359, incomingCall.Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(360, "\n                ");
            __builder.OpenElement(361, "p");
            __builder.AddContent(362, incomingCall.CallerName);
            __builder.AddContent(363, " ruft an");
            __builder.CloseElement();
            __builder.AddMarkupContent(364, "\n                ");
            __builder.OpenElement(365, "div");
            __builder.OpenElement(366, "button");
            __builder.AddAttribute(367, "class", "secondary");
            __builder.AddAttribute(368, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineIncomingCall));
            __builder.AddContent(369, "Ablehnen");
            __builder.CloseElement();
            __builder.AddMarkupContent(370, "\n                    ");
            __builder.OpenElement(371, "button");
            __builder.AddAttribute(372, "class", "primary");
            __builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptIncomingCall));
            __builder.AddContent(374, "Annehmen");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Closes the app-root element opened at the start. It must stay the last call so that
        // every state branch and both call prompts remain inside the root.
        __builder.CloseElement();
    }
}
