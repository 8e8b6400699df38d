using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Buzz.Contracts;
using Buzz.Crypto;
using Microsoft.AspNetCore.SignalR.Client;

namespace Buzz.SharedUI.Services;

/// <summary>
/// Client of the Buzz server: session, conversations, end-to-end encrypted messages and media,
/// communities, events, news, pairing and devices. One instance per app; the state it exposes is
/// replaced as a whole on every change, never mutated in place.
/// </summary>
public sealed partial class BuzzClient : IAsyncDisposable
{
    private readonly HttpClient http;
    private readonly ILocalStore store;
    private readonly IRatchetSessionCrypto ratchet;
    private readonly IRatchetSessionStore sessions;
    private readonly ILocalMessageStore localMessages;
    private readonly IDeviceSigningKeyStore signingKeys;
    private readonly IPlatformNotifications platform;
    private readonly ILocalWipeService wipe;
    private HubConnection? hub;

    public BuzzClient(
        HttpClient http,
        ILocalStore store,
        IRatchetSessionCrypto ratchet,
        IRatchetSessionStore sessions,
        ILocalMessageStore localMessages,
        IDeviceSigningKeyStore signingKeys,
        IPlatformNotifications platform,
        ILocalWipeService wipe)
    {
        this.http = http;
        this.store = store;
        this.ratchet = ratchet;
        this.sessions = sessions;
        this.localMessages = localMessages;
        this.signingKeys = signingKeys;
        this.platform = platform;
        this.wipe = wipe;
    }

    /// <summary>Raised whenever the shared state below changes.</summary>
    public event Action? Changed;

    /// <summary>Raised with the conversation id after new messages were decrypted and stored.</summary>
    public event Func<Guid, Task>? MessageAvailable;

    public event Func<CallSignalEvent, Task>? CallSignalReceived;

    /// <summary>Raised with true once the session of an approved device has started, with false when a session ends.</summary>
    public event Func<bool, Task>? SessionChanged;

    /// <summary>
    /// Raised after an action of this device that the account's other devices learn of by sync: its
    /// type, ids and payload, for the sync coordinator to sign and record. The payload is plain and
    /// holds only what the ids do not say, never message content: no key of the other devices could
    /// open an encrypted one, and they read only the ids.
    /// </summary>
    public event Func<SyncEvent, Task>? LocalSyncEvent;

    public AuthResponse? Auth { get; private set; }
    public RatchetIdentity? Identity { get; private set; }
    public PublicProfileDto? Profile { get; private set; }
    public IReadOnlyList<ConversationDto> Conversations { get; private set; } = [];
    public IReadOnlyList<CommunityDto> Communities { get; private set; } = [];
    public IReadOnlySet<Guid> UnreadConversationIds { get; private set; } = new HashSet<Guid>();
    public ClientCompatibilityResponse? Compatibility { get; private set; }

    public bool IsNativeClient => platform.Platform != "web";
    public bool IsAndroidClient => platform.Platform == "android";
    public bool IsWindowsClient => platform.Platform == "windows";
    public string ClientVersionLabel => platform.ClientVersionLabel;
    public string DownloadPageUrl => Compatibility?.UpdateUrl ?? new Uri(http.BaseAddress!, "downloads").ToString();

    /// <summary>
    /// Start of the app, and its retry: restores identity and session, checks compatibility and,
    /// when signed in, starts the session. Runs without a session too (guest links).
    /// </summary>
    public async Task InitializeAsync()
    {
        Identity ??= await LoadOrCreateIdentityAsync();
        if (Auth is null && await store.GetAsync("auth") is { Length: > 0 } json)
        {
            await SetSessionAsync(JsonSerializer.Deserialize<AuthResponse>(json));
        }

        await LoadLocalStateAsync();
        try
        {
            Compatibility = await PostAsync<ClientCompatibilityResponse>("api/client/compatibility", new ClientCompatibilityRequest(
                "Buzz", platform.Platform, platform.ClientVersion, 0, 1, Auth?.DeviceId ?? Guid.Empty));
        }
        catch (HttpRequestException)
        {
            // The compatibility check is best effort; the app starts without it.
        }

        if (Auth is not null)
        {
            try { await StartSessionAsync(); }
            catch (BuzzApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized) { }
        }

        RaiseChanged();
    }

    /// <summary>Reloads profile, conversations, communities and blocks from the server.</summary>
    public async Task RefreshAsync()
    {
        if (Auth is null) return;
        Profile = await GetAsync<PublicProfileDto>("api/profile");
        Conversations = await GetAsync<List<ConversationDto>>("api/conversations");
        Communities = await GetAsync<List<CommunityDto>>("api/communities");
        await RefreshBlocksAsync();
        await RefreshPendingPairingApprovalCountAsync();
        await platform.SetUnreadAsync(Conversations.Sum(x => x.UnreadCount));
        RaiseChanged();
    }

    /// <summary>
    /// After sign-in or restore: a revoked device is wiped, an unapproved one waits for pairing,
    /// an approved one loads its state, connects the hub and fetches what arrived meanwhile.
    /// </summary>
    private async Task StartSessionAsync()
    {
        var status = await GetAsync<DeviceRevocationStatusDto>("api/devices/current/status");
        if (status.Revoked)
        {
            await WipeAsync("device-revoked");
            return;
        }

        if (!status.PairingApproved)
        {
            PairingRequired = true;
            PairingPayload ??= await CreatePairingSessionAsync();
            RaiseChanged();
            return;
        }

        PairingRequired = false;
        PairingPayload = null;
        await RefreshAsync();
        await StartHubAsync();
        await DrainPendingAsync();
        if (await platform.GetPushTokenAsync() is { } pushToken)
        {
            await PostAsync("api/devices/current/push-token", new PushTokenRequest(platform.Platform, pushToken));
        }

        await RaiseAsync(SessionChanged, true);
    }

    private async Task<RatchetIdentity> LoadOrCreateIdentityAsync()
    {
        if (await store.GetAsync("identity") is { Length: > 0 } json && JsonSerializer.Deserialize<RatchetIdentity>(json) is { } stored)
        {
            return stored;
        }

        var identity = ratchet.CreateIdentity();
        await store.SetAsync("identity", JsonSerializer.Serialize(identity));
        return identity;
    }

    /// <summary>The device's signing public key as sent to the server; only real ECDSA keys are sent.</summary>
    private async Task<string?> SigningPublicKeyAsync()
    {
        var key = await signingKeys.GetOrCreatePublicKeyAsync(CancellationToken.None);
        return key.Algorithm == "ECDSA-P256-SHA256" ? Convert.ToBase64String(key.KeyMaterial) : null;
    }

    private string DeviceName => $"Buzz {platform.Platform}";

    /// <summary>Sets kept only on this device: archived conversations and acknowledged news.</summary>
    private async Task LoadLocalStateAsync()
    {
        archivedConversationIds = await LoadSetAsync<Guid>("buzz.conversations.archived");
        AcknowledgedNewsKeys = await LoadSetAsync<string>("buzz.news.acknowledged");
    }

    private async Task<HashSet<T>> LoadSetAsync<T>(string key) =>
        await store.GetAsync(key) is { Length: > 0 } json ? JsonSerializer.Deserialize<HashSet<T>>(json) ?? [] : [];

    private Task SaveSetAsync<T>(string key, IReadOnlySet<T> set) => store.SetAsync(key, JsonSerializer.Serialize(set));

    private async Task StartHubAsync()
    {
        if (hub is not null) return;
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(http.BaseAddress!, "buzzHub"), o => o.AccessTokenProvider = () => Task.FromResult(Auth?.Token))
            .WithAutomaticReconnect()
            .Build();
        connection.On<MessageAvailableEvent>(BuzzEvents.MessageAvailable, _ => DrainPendingAsync());
        connection.On<CallSignalEvent>(BuzzEvents.CallSignal, async signal =>
        {
            // As for messages, a call in a conversation not known yet (a meet just created) reloads the list first.
            if (Conversations.All(x => x.Id != signal.ConversationId)) await RefreshAsync();
            await RaiseAsync(CallSignalReceived, signal);
        });
        connection.On<DeliveryChangedEvent>(BuzzEvents.DeliveryChanged, OnDeliveryChangedAsync);
        connection.On(BuzzEvents.ProfileChanged, RefreshAsync);
        connection.On<DeviceRevokedNotice>(BuzzEvents.DeviceRevoked, async notice =>
        {
            if (notice.RevokedDeviceId == Auth?.DeviceId) await WipeAsync("device-revoked");
        });
        connection.Reconnected += async _ =>
        {
            await DrainPendingAsync();
            await RefreshAsync();
        };
        hub = connection;
        await connection.StartAsync();
    }

    private async Task StopHubAsync()
    {
        var connection = hub;
        hub = null;
        if (connection is not null) await connection.DisposeAsync();
    }

    /// <summary>Removes everything this device keeps (revocation, account deletion) and ends the session.</summary>
    private async Task WipeAsync(string reason)
    {
        await StopHubAsync();
        await wipe.SecureWipeAsync(reason, CancellationToken.None);
        Identity = null;
        await ClearSessionAsync();
        Identity = await LoadOrCreateIdentityAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (hub is not null) await hub.DisposeAsync();
    }

    private void RaiseChanged() => Changed?.Invoke();

    private async Task RaiseAsync<T>(Func<T, Task>? handlers, T argument)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            try { await handler(argument); }
            catch { /* One failing subscriber must not stop the others or the hub loop. */ }
        }
    }

    private Task RecordAsync(SyncEventType type, Guid? conversationId, Guid? entityId, Guid? correlationId = null, byte[]? payload = null) =>
        RaiseAsync(LocalSyncEvent, new SyncEvent
        {
            EventType = type, ConversationId = conversationId, EntityId = entityId, CorrelationId = correlationId, EncryptedPayload = payload ?? []
        });

    private Task<T> GetAsync<T>(string url) => SendAsync<T>(HttpMethod.Get, url);

    /// <summary>A 404 answers null instead of throwing.</summary>
    private async Task<T?> GetOrNullAsync<T>(string url) where T : class
    {
        try { return await GetAsync<T>(url); }
        catch (BuzzApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    private Task<T> PostAsync<T>(string url, object? body = null) => SendAsync<T>(HttpMethod.Post, url, body);

    private Task PostAsync(string url, object? body = null) => SendAsync(HttpMethod.Post, url, body);

    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null)
    {
        using var response = await SendAsync(method, url, body);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Sends with the bearer token that the session set on the shared HttpClient, a body as JSON unless it is HttpContent already.
    /// A failure throws BuzzApiException carrying the server's text and the status; a 401 also ends the session on this device.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = body as HttpContent ?? JsonContent.Create(body, body.GetType());
        var response = await http.SendAsync(request);
        if (response.IsSuccessStatusCode) return response;
        var text = (await response.Content.ReadAsStringAsync()).Trim().Trim('"').Trim();
        response.Dispose();
        if (response.StatusCode == HttpStatusCode.Unauthorized && Auth is not null) await ClearSessionAsync();
        throw new BuzzApiException(
            $"{(text.Length > 0 ? text : response.ReasonPhrase)} ({(int)response.StatusCode} {response.StatusCode})",
            response.StatusCode);
    }

    /// <summary>
    /// Sets or clears the session: Auth, the stored "auth" and "token" keys and the bearer header of
    /// the shared HttpClient, which EncryptedWorkspaceService and the sync relay use too.
    /// </summary>
    private async Task SetSessionAsync(AuthResponse? auth)
    {
        Auth = auth;
        http.DefaultRequestHeaders.Authorization = auth is null ? null : new AuthenticationHeaderValue("Bearer", auth.Token);
        if (auth is null)
        {
            await store.RemoveAsync("auth");
            await store.RemoveAsync("token");
        }
        else
        {
            await store.SetAsync("auth", JsonSerializer.Serialize(auth));
            await store.SetAsync("token", auth.Token);
        }
    }

    /// <summary>
    /// Ends the session on this device (logout, 401, deactivation) and raises Changed. Identity,
    /// ratchet sessions and local history stay, so signing in again can still read them.
    /// </summary>
    private async Task ClearSessionAsync()
    {
        await StopHubAsync();
        await RaiseAsync(SessionChanged, false);
        await SetSessionAsync(null);
        Profile = null;
        Conversations = [];
        Communities = [];
        UnreadConversationIds = new HashSet<Guid>();
        PairingRequired = false;
        PairingPayload = null;
        PendingPairingApprovalCount = 0;
        RaiseChanged();
    }
}

/// <summary>An error answer of the server: its text and status code.</summary>
public sealed class BuzzApiException(string message, HttpStatusCode statusCode) : HttpRequestException(message, null, statusCode);
