// Stand-in of the MAUI Essentials application APIs: the app version, the launcher, permissions,
// contacts and sharing. Permissions answer what was last requested (a request grants), kept in the
// data folder; contacts are read from contacts.json there; opening a file and sharing write a line to
// the console.
using System.Reflection;
using System.Text.Json;
using Buzz.HostStandIn;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel
{
    public interface IAppInfo
    {
        string VersionString { get; }
    }

    public static class AppInfo
    {
        public static IAppInfo Current { get; } = new EntryAssemblyInfo();

        private sealed class EntryAssemblyInfo : IAppInfo
        {
            public string VersionString => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
        }
    }

    public class OpenFileRequest(string title, ReadOnlyFile file)
    {
        public string Title { get; } = title;
        public ReadOnlyFile File { get; } = file;
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new ConsoleLauncher();

        private sealed class ConsoleLauncher : ILauncher
        {
            /// <summary>
            /// Unlike MAUI, which hands the file to the system's default app, nothing is opened
            /// here, and the result is always true, so callers never see a failed launch.
            /// </summary>
            public Task<bool> OpenAsync(OpenFileRequest request)
            {
                Console.WriteLine($"OPEN {request.Title}: {request.File.FullPath} ({request.File.ContentType})");
                return Task.FromResult(true);
            }
        }
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Granted = 3,
    }

    public static class Permissions
    {
        private static readonly JsonFileStore File = new("permissions.json");

        public abstract class BasePermission;

        public sealed class ContactsRead : BasePermission;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(File.Get(typeof(TPermission).Name) is { } status ? Enum.Parse<PermissionStatus>(status) : PermissionStatus.Unknown);

        /// <summary>
        /// Unlike MAUI, where a request can show the user a prompt and may come back denied, this
        /// stub never prompts and always returns Granted, even for a permission that was never
        /// checked before.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            File.Set(typeof(TPermission).Name, nameof(PermissionStatus.Granted));
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.Communication
{
    public class ContactPhone
    {
        public string PhoneNumber { get; set; } = "";
    }

    public class Contact
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public List<ContactPhone> Phones { get; set; } = [];
    }

    public interface IContacts
    {
        Task<IEnumerable<Contact>> GetAllAsync(CancellationToken cancellationToken = default);
    }

    public static class Contacts
    {
        public static IContacts Default { get; } = new FileContacts();

        /// <summary>Reads contacts.json: [{ "id", "displayName", "phones": [{ "phoneNumber" }] }].</summary>
        private sealed class FileContacts : IContacts
        {
            public async Task<IEnumerable<Contact>> GetAllAsync(CancellationToken cancellationToken = default)
            {
                var path = DataFolder.PathOf("contacts.json");
                if (!System.IO.File.Exists(path)) return [];
                await using var file = System.IO.File.OpenRead(path);
                return await JsonSerializer.DeserializeAsync<List<Contact>>(file, JsonSerializerOptions.Web, cancellationToken) ?? [];
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public class ShareTextRequest
    {
        public string? Title { get; set; }
        public string? Text { get; set; }
    }

    public interface IShare
    {
        Task RequestAsync(ShareTextRequest request);
    }

    public static class Share
    {
        public static IShare Default { get; } = new ConsoleShare();

        private sealed class ConsoleShare : IShare
        {
            public Task RequestAsync(ShareTextRequest request)
            {
                Console.WriteLine($"SHARE {request.Title}: {request.Text}");
                return Task.CompletedTask;
            }
        }
    }
}
