/*
 * Turns news priorities and client update requirements into German display labels, and builds two
 * fixed placeholder views for when no chat or BuzzMeets channel is open. Each label helper gives a
 * default label to any value it does not list.
 */
using System;
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    /// <summary>
    /// Every value other than Important and Critical gets "Info".
    /// </summary>
    private static string NewsPriorityLabel(BuzzNewsPriority priority)
        => priority switch
        {
            BuzzNewsPriority.Important => "Wichtig",
            BuzzNewsPriority.Critical => "Kritisch",
            _ => "Info"
        };

    /// <summary>
    /// Every value other than the three listed gets "Aktuell".
    /// </summary>
    private static string UpdateRequirementLabel(ClientUpdateRequirement requirement)
        => requirement switch
        {
            ClientUpdateRequirement.Blocked => "Gesperrt",
            ClientUpdateRequirement.Required => "Update erforderlich",
            ClientUpdateRequirement.Available => "Update verfügbar",
            _ => "Aktuell"
        };

    private RenderFragment EmptyChatState() => __builder =>
    {
        // The markup is added as one static block, and 421 is the sequence number Blazor uses to
        // match it between renders.
        __builder.AddMarkupContent(421, "<section class=\"empty-chat-state\"><img src=\"buzz-bee-logo.png\" alt=\"Buzz\">\n        <h2>Wähle einen Chat</h2>\n        <p>Links findest du deine Unterhaltungen. Starte einen neuen Buzz oder öffne einen bestehenden Chat.</p></section>");
    };

    private RenderFragment EmptyMeetState() => __builder =>
    {
        // This uses sequence 422 and the same empty-chat-state class, so both placeholders share
        // styling.
        __builder.AddMarkupContent(422, "<section class=\"empty-chat-state\"><img src=\"buzz-bee-logo.png\" alt=\"Buzz\">\n        <h2>Wähle BuzzMeets</h2>\n        <p>Links findest du BuzzMeets-Kanäle. Starte BuzzMeets aus einem Event oder einem bestehenden Kanal.</p></section>");
    };
}
