/*
 * A Blazor component that lets the user search for a person and start a conversation with them.
 * Each keystroke updates query through a binder, submitting the form runs Search, which replaces
 * the result list, and the next render draws one clickable card per returned profile. Clicking a
 * card asks the client to create a conversation with that user and passes the new conversation id
 * to the parent through OnCreated, while the back button only raises OnBack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public class NewChatView : ComponentBase
{
    /// <summary>
    /// Filled in by dependency injection; null! only silences the nullable warning until then.
    /// </summary>
    [Inject] private BuzzClient Client { get; set; } = null!;
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public EventCallback<Guid> OnCreated { get; set; }

    /// <summary>
    /// Kept in step with the input by the oninput binder, so Search reads the text as currently
    /// typed.
    /// </summary>
    private string query = "";
    private List<PublicProfileDto> users = new();
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "content chat-list-panel");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "page-head");
        __builder.OpenElement(4, "button");
        __builder.AddAttribute(5, "class", "icon-button dark");
        __builder.AddAttribute(6, "title", "Zurück");
        __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        __builder.AddMarkupContent(8, "←");
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n        ");
        __builder.AddMarkupContent(10, "<div><h1>Neuer Buzz</h1>\n            <p>Person suchen</p></div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n\n    ");
        __builder.OpenElement(12, "form");
        __builder.AddAttribute(13, "class", "search");
        __builder.AddAttribute(14, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Search));
        // Stops the browser's own form submission so the page does not reload and only Search
        // handles the submit.
        __builder.AddEventPreventDefaultAttribute(15, "onsubmit", true);
        __builder.AddMarkupContent(16, "<span>⌕</span>\n        ");
        __builder.OpenElement(17, "input");
        __builder.AddAttribute(18, "placeholder", "Name oder E-Mail");
        __builder.AddAttribute(19, "value", BindConverter.FormatValue(query, CultureInfo.InvariantCulture));
        __builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, __value => query = __value, query, CultureInfo.InvariantCulture));
        // Tells the renderer that the oninput handler updates the value attribute, so diffing
        // treats the browser's current text as the bound value.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n        ");
        __builder.AddMarkupContent(22, "<button type=\"submit\" class=\"search-submit\">Suchen</button>");
        __builder.CloseElement();

        // Every card reuses sequence numbers 23 to 36, so the renderer matches cards by their
        // position in the list.
        foreach (var u in users)
        {
            __builder.OpenElement(23, "article");
            __builder.AddAttribute(24, "class", "chat");
            // The lambda captures u from this iteration, so each card creates a conversation with
            // its own UserId.
            __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Create(u.UserId)));
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "avatar");
            __builder.AddContent(28, Initial(u.DisplayName));
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n            ");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "chat-main");
            __builder.OpenElement(32, "strong");
            __builder.AddContent(33, u.DisplayName);
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n                ");
            __builder.OpenElement(35, "span");
            __builder.AddContent(36, u.StatusText ?? "Buzz");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// FirstOrDefault yields '\0' for an empty trimmed name, and the default check turns that into
    /// "B", as it does for null; "  anna" gives "A".
    /// </summary>
    private static string Initial(string value) => value?.Trim().FirstOrDefault() is { } c && c != default ? char.ToUpperInvariant(c).ToString() : "B";
    private async Task Search()
    {
        // Fewer than two non-space characters clears the results without calling the client; " a "
        // trims to length 1 and empties the list, while the untrimmed query is what gets sent.
        if (query.Trim().Length < 2)
        {
            users = new();
            return;
        }
        users = await Client.SearchUsersAsync(query);
    }

    private async Task Create(Guid id)
    {
        // If this call throws, OnCreated is never raised.
        var conversationId = await Client.CreateConversationAsync(id);
        await OnCreated.InvokeAsync(conversationId);
    }
}
