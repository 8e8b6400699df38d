/*
 * Maps the key-value store interface onto MAUI SecureStorage; removal is synchronous and wrapped
 * in a completed task.
 */
using Microsoft.Maui.Storage;
using Buzz.SharedUI.Services;

namespace Buzz.Mobile.Services;

public sealed class MauiStore : ILocalStore
{
    public Task<string?> GetAsync(string key) => SecureStorage.Default.GetAsync(key);
    public Task SetAsync(string key, string value) => SecureStorage.Default.SetAsync(key, value);
    public Task RemoveAsync(string key) { SecureStorage.Default.Remove(key); return Task.CompletedTask; }
}
