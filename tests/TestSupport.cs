/*
 * Provides the fakes and helpers the tests share. These are a synchronization context that runs
 * posts inline, an in-memory token store, a fake account server, a self-deleting temp directory,
 * and builders for a preview app model and a shared-desk snapshot. Test parallelization is turned
 * off for the assembly because tests change shared state such as the L10n language and a file in
 * the app directory. The fake server records every request first and then answers it by path and
 * query through Standard or through a test's own Answer.
 */
using System.Net.Http;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameLia.Tests;

/// <summary>Runs what the model posts at once, on the calling thread.</summary>
internal sealed class ImmediateContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => d(state);
}

internal sealed class MemoryTokenStore : IAccountTokenStore
{
    /// <summary>
    /// Null until the first Save and again after Clear.
    /// </summary>
    private byte[]? value;

    // Callers zero what they load and save, so the store keeps and hands out copies.
    public byte[]? Load() => value?.ToArray();

    public void Save(byte[] data) => value = data.ToArray();

    public void Clear() => value = null;

    /// <summary>
    /// The element is cloned so it stays usable apart from its parsed document; tests read the
    /// stored vault through it.
    /// </summary>
    internal JsonElement? Json => value is null ? null : JsonDocument.Parse(value).RootElement.Clone();
}

internal sealed record ServerRequest(string Method, string Target, JsonElement? Body, string? Bearer, string? ApiKey);

/// <summary>Plays the account and licence server: answers by request path and records every request.</summary>
internal sealed class FakeAccountServer : IAccountTransport
{
    internal const string Origin = "https://auth.example.test";
    internal const string Issuer = Origin + "/functions/v1/entitlements";
    internal static readonly SupabaseAuthConfig Config = new() { supabaseUrl = Origin, publishableKey = "sb_publishable_" + new string('k', 20) };

    internal List<ServerRequest> Requests { get; } = [];
    /// <summary>
    /// Tests replace this to answer specific paths differently and usually call Standard for the
    /// rest.
    /// </summary>
    internal Func<ServerRequest, (object? Json, int Status)> Answer { get; set; } = Standard;

    internal static object Session(string access, string refresh, string user = "u1") => new
    {
        access_token = access, refresh_token = refresh, token_type = "bearer", expires_in = 3600,
        user = new { id = user, email = "ala@example.test" },
    };

    /// <summary>
    /// Password sign-in succeeds only with the password secret, giving tokens a1 and r1. Unknown
    /// paths answer 404 with no body.
    /// </summary>
    internal static (object? Json, int Status) Standard(ServerRequest request) => request.Target switch
    {
        "/auth/v1/token?grant_type=password" => request.Body?.GetProperty("password").GetString() == "secret"
            ? (Session("a1", "r1"), 200) : (new { error = "invalid_grant" }, 400),
        "/auth/v1/token?grant_type=refresh_token" => (Session("a2", "r2"), 200),
        "/auth/v1/logout?scope=local" => (null, 204),
        "/functions/v1/billing/status" => (new { subscriptions = Array.Empty<object>() }, 200),
        "/functions/v1/entitlements/challenge" => (new { account_id = "u1", issuer = Issuer, nonce = "nonce-1" }, 200),
        "/functions/v1/entitlements/issue" => (new { entitlement = new { payload = "e30", signature = "00" } }, 200),
        _ => (null, 404),
    };

    public async Task<(byte[] Body, int Status)> SendAsync(HttpRequestMessage request)
    {
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync();
        var body = text is null ? (JsonElement?)null : JsonDocument.Parse(text).RootElement.Clone();
        // Single throws if the apikey header has more than one value.
        var apiKey = request.Headers.TryGetValues("apikey", out var keys) ? keys.Single() : null;
        var recorded = new ServerRequest(request.Method.Method, request.RequestUri!.PathAndQuery, body, request.Headers.Authorization?.Parameter, apiKey);
        Requests.Add(recorded);
        var (json, status) = Answer(recorded);
        // A null answer becomes an empty body, as with the 204 logout.
        return (json is null ? [] : JsonSerializer.SerializeToUtf8Bytes(json), status);
    }
}

internal sealed class TempDirectory : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh, uniquely named folder under the system temp directory, which
    /// Dispose removes with its contents.
    /// </summary>
    internal string Path { get; } = Directory.CreateTempSubdirectory("quamelia-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, true);
}

internal static class Preview
{
    /// <summary>A preview model that records a copy of every settings save; accept decides whether the save succeeds.</summary>
    internal static WindowsAppModel Model(List<NativeSettings> saved, Func<bool>? accept = null) =>
        new(new ImmediateContext(), preview: true, persistForTest: settings =>
        {
            // The settings are recorded as a copy, so the list keeps the values as they were at
            // save time.
            saved.Add(settings with { });
            // Without accept, every save succeeds.
            return accept?.Invoke() ?? true;
        });

    /// <summary>The two-way shared desk of the UI self-test, in the given link state.</summary>
    internal static ReceiverSnapshot Session(WindowsAppModel model, string state = "authenticated")
    {
        var peer = new string('A', 64);
        // The local monitor, 1920 wide, sits at the origin, and the peer's 1440x900 screen starts
        // at x 1920, directly to its right.
        var config = new DeskConfiguration(1, [new(new(model.PublicID, "preview-monitor"), 0, 0, 1920, 1080),
            new(new(peer, "preview-mac"), 1920, 0, 1440, 900)], "natural", 1000);
        return new ReceiverSnapshot(state, model.Displays, "preview-monitor", 134, 0.08, "", true,
            new SharedDesk(1, 1, 1, config), [new(model.PublicID, "preview-monitor", "Windows display", 1920, 1080, 1000),
                new(peer, "preview-mac", "MacBook Pro", 1440, 900, 2000)], true, 1.2, 0.04,
            new(800, 20, 45, 120), 2, 0.01, 0.03, "Brak aktywnego połączenia");
    }
}
