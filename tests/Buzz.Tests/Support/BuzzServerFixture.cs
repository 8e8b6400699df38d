/*
 * Hosts the real server in process on a loopback port chosen by the OS and builds clients that
 * talk to it over HTTP. Each test class shares one server through IClassFixture. InitializeAsync
 * must run before BaseAddress, State or any device helper is used. SignedInUserAsync chains
 * registration, verification with the code read from the outbox, and login. TestDevice wires each
 * client to in-memory storage.
 */
using System.Text.RegularExpressions;
using Buzz.Crypto;
using Buzz.Server;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Buzz.Tests.Support;

/// <summary>The server stand-in on a free loopback port, shared by the tests of a class.</summary>
public class BuzzServerFixture : IAsyncLifetime
{
    private WebApplication app = null!;

    /// <summary>Settings the stand-in is started with, beside its address.</summary>
    protected virtual string[] Settings => [];

    public Uri BaseAddress { get; private set; } = null!;

    public ServerState State => app.Services.GetRequiredService<ServerState>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; subclasses append their settings after the address.
        app = BuzzServerHost.Build(["--urls", "http://127.0.0.1:0", .. Settings]);
        await app.StartAsync();
        // The bound address is read back from the server features after start; the trailing slash
        // keeps relative request paths under the base.
        BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// <summary>The newest six-digit code mailed to the address.</summary>
    public string LastCode(string email)
    {
        lock (State.Sync)
        {
            // The last matching mail wins, so the newest code is returned. Last throws if no mail
            // went to the address, and the value is empty if the mail has no standalone six-digit
            // number.
            return State.Outbox.Where(x => x.Address == email).Select(x => Regex.Match(x.Text, @"\b\d{6}\b").Value).Last();
        }
    }

    /// <summary>A client as the app builds it, on its own device storage.</summary>
    public TestDevice NewDevice(MemoryStore? store = null) => new(BaseAddress, store ?? new MemoryStore());

    /// <summary>Registers, verifies and signs in a new user on a new device.</summary>
    public async Task<TestDevice> SignedInUserAsync(string name)
    {
        var device = NewDevice();
        // A random suffix keeps the addresses unique among tests that share one server.
        var email = $"{name.ToLowerInvariant()}-{Guid.NewGuid():N}@example.org";
        await device.Client.InitializeAsync();
        await device.Client.RegisterAsync(name, email, "passwort123", null);
        await device.Client.VerifyEmailAsync(email, LastCode(email));
        await device.Client.LoginAsync(email, "passwort123");
        // Stored so tests can sign in other devices or search for this user.
        device.Email = email;
        return device;
    }
}

public sealed class TestDevice : IAsyncDisposable
{
    public TestDevice(Uri baseAddress, MemoryStore store)
    {
        Store = store;
        Messages = new EncryptedLocalMessageStore(store);
        Http = new HttpClient { BaseAddress = baseAddress };
        // Each device gets its own crypto and its own session, message and key stores, all backed
        // by the one memory store passed in.
        Client = new BuzzClient(
            Http,
            store,
            new RatchetSessionCrypto(),
            new RatchetSessionStore(store),
            Messages,
            new DeviceSigningKeyStore(store),
            new NullPlatformNotifications(),
            new LocalWipeService(store));
    }

    public MemoryStore Store { get; }
    /// <summary>The HttpClient the client shares with services such as EncryptedWorkspaceService.</summary>
    public HttpClient Http { get; }
    public EncryptedLocalMessageStore Messages { get; }
    public BuzzClient Client { get; }
    public string Email { get; set; } = "";

    public ValueTask DisposeAsync() => Client.DisposeAsync();
}

public sealed class MemoryStore : ILocalStore
{
    /// <summary>
    /// Every access locks the dictionary itself, so calls from the client and from tests don't
    /// interleave.
    /// </summary>
    private readonly Dictionary<string, string> values = new();

    public Task<string?> GetAsync(string key)
    {
        // A missing key yields null.
        lock (values) return Task.FromResult(values.GetValueOrDefault(key));
    }

    public Task SetAsync(string key, string value)
    {
        lock (values) values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key)
    {
        lock (values) values.Remove(key);
        return Task.CompletedTask;
    }
}
