namespace Buzz.SharedUI.Services;

// Back navigation bubbles up from every pushed page. The app shell registers a
// handler that pops within whichever view is open, so a message's detail page
// steps back to the list instead of exiting the application. With nothing
// pushed the handler declines and the shell falls through to the platform's
// default.
public sealed class AppBackNavigation
{
    public Func<Task<bool>>? Handler { get; set; }

    /// <summary>
    /// True whenever a handler is registered, even if that handler would decline; only
    /// TryGoBackAsync reports whether a step back happened.
    /// </summary>
    public bool CanGoBack => Handler is not null;

    /// <summary>
    /// Without a handler this returns false, which tells the shell to fall through to the platform
    /// default.
    /// </summary>
    public Task<bool> TryGoBackAsync() => Handler?.Invoke() ?? Task.FromResult(false);
}

public sealed class NullPlatformNotifications : IPlatformNotifications
{
    public string Platform => "web";
    public string ClientVersion => "0.0.0";
    public string ClientVersionLabel => $"WC {ClientVersion}";
    public Task SetUnreadAsync(int count) => Task.CompletedTask;
    public Task ShowAsync(string title, string body) => Task.CompletedTask;
    public Task<string?> GetPushTokenAsync() => Task.FromResult<string?>(null);
}

public sealed class NullStartupLaunchService : IStartupLaunchService
{
    /// <summary>
    /// Reports start-up launch as unsupported; enabling it is silently ignored.
    /// </summary>
    public bool IsSupported => false;
    public Task<bool> IsEnabledAsync() => Task.FromResult(false);
    public Task SetEnabledAsync(bool enabled) => Task.CompletedTask;
}
