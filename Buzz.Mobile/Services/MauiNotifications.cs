/*
 * Reports the platform as "windows" and builds a version label from it. Stores the unread count
 * and shows toast notifications through the Windows app notification API.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Buzz.SharedUI.Services;

namespace Buzz.Mobile.Services;

public sealed class MauiNotifications : IPlatformNotifications
{
    public string Platform => "windows";
    /// <summary>
    /// Uses the four-part entry assembly version, falling back to AppInfo's version string when
    /// none is available.
    /// </summary>
    public string ClientVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4) ?? AppInfo.Current.VersionString;
    public string ClientVersionLabel => $"{ClientCode} {ClientVersion}";
    private string ClientCode => Platform switch
    {
        "android" => "AND",
        "ios" => "IOS",
        "windows" => "WIN",
        "macos" => "MAC",
        _ => "DESK"
    };

    public Task SetUnreadAsync(int count)
    {
        // The count is persisted under "buzz_unread" before being passed to the shell integration.
        Preferences.Default.Set("buzz_unread", count);
        WindowsShellIntegration.SetUnread(count);
        return Task.CompletedTask;
    }

    public Task ShowAsync(string title, string body)
    {
        try
        {
            WindowsShellIntegration.ShowNotification(title, body);
            AppNotificationManager.Default.Show(new AppNotificationBuilder()
                .AddText(title)
                .AddText(body)
                .BuildNotification());
        }
        catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always completes with null; no push token is supplied here.
    /// </summary>
    public Task<string?> GetPushTokenAsync()
        => Task.FromResult<string?>(null);
}
