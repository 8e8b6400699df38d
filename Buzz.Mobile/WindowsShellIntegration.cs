namespace Buzz.Mobile;

/// <summary>
/// The app in the Windows shell: the unread count for the taskbar and the cue of a new notification.
/// There is no Windows shell here, so the count is kept and the cue is written to the console.
/// </summary>
public static class WindowsShellIntegration
{
    private static int unread;

    public static void SetUnread(int count) => unread = count;

    public static void ShowNotification(string title, string body) =>
        Console.WriteLine($"SHELL {title}: {body} ({unread} ungelesen)");
}
