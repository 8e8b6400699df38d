/*
 * Turns launch at sign-in on or off through the current user's Run registry key, storing the
 * quoted executable path under the value name "Buzz".
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Buzz.SharedUI.Services;
using Microsoft.Win32;

namespace Buzz.Mobile.Services;

public sealed class MauiStartupLaunchService : IStartupLaunchService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Buzz";

    public bool IsSupported => true;

    public Task<bool> IsEnabledAsync()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var value = key?.GetValue(ValueName) as string;
        // Counts as enabled only when the stored path contains this install's base directory,
        // compared case-insensitively, so an entry for another install reads as disabled.
        return Task.FromResult(value is not null && value.Contains(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase));
    }

    public Task SetEnabledAsync(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        if (enabled)
        {
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Buzz.Mobile.exe");
            // Quotes the path so a path containing spaces is read as one command.
            key.SetValue(ValueName, $"\"{exe}\"");
        }
        else
        {
            // Deleting a missing value is not an error.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        return Task.CompletedTask;
    }
}
