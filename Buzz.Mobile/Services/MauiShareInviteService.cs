/*
 * Opens the platform share sheet with a fixed German title and invite text ending in the given
 * invite URL, so the user picks the target app.
 */
using Buzz.SharedUI.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Buzz.Mobile.Services;

public sealed class MauiShareInviteService : IShareInviteService
{
    public Task ShareInviteAsync(string contactDisplayName, string inviteUrl)
    {
        return Share.Default.RequestAsync(new ShareTextRequest
        {
            Title = "Buzz Einladung",
            Text = $"Hey, ich nutze Buzz für Nachrichten und Events. Hol dir Buzz by SeldaRel: {inviteUrl}"
        });
    }
}
