/*
 * Loads account settings from environment variables or a JSON file beside the executable,
 * validates the service URL and publishable key before either is used, and sends HTTP requests
 * whose responses are size- and time-bounded. Every failure the code recognises is reported as
 * AccountFailure carrying a Kind, so callers branch on Reason rather than on exception types or
 * messages.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CrossInput;

/// <summary>
/// The message is fixed for every failure; only Reason tells the cases apart.
/// </summary>
internal sealed class AccountFailure(AccountFailure.Kind reason) : Exception("TelroZo account operation failed")
{
    internal enum Kind { Configuration, Credentials, Network, Response, Storage, SignOutRemote }
    internal Kind Reason { get; } = reason;
}

internal sealed class SupabaseAuthConfig
{
    /// <summary>
    /// Lower-case property names match the JSON keys exactly, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    public string supabaseUrl { get; set; } = "";
    public string publishableKey { get; set; } = "";
    internal Uri Origin
    {
        get
        {
            if (!Uri.TryCreate(supabaseUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != "https" || uri.Port != 443
                || uri.UserInfo.Length != 0 || uri.Query.Length != 0
                || uri.Fragment.Length != 0 || uri.AbsolutePath != "/"
                || !PublicKey(publishableKey))
            {
                throw new AccountFailure(AccountFailure.Kind.Configuration);
            }
            return new Uri(uri.GetLeftPart(UriPartial.Authority));
        }
    }

    /// <summary>
    /// Rejects keys over 4096 chars or containing anything outside printable ASCII '!'..'~', which
    /// also excludes spaces. It then accepts either a "sb_publishable_" key longer than 20 chars,
    /// or a three-part dotted token whose middle part decodes to JSON with role "anon". An empty
    /// string has no prefix and splits into one part, so it is rejected.
    /// </summary>
    internal static bool PublicKey(string value)
    {
        if (value.Length > 4096 || value.Any(c => c is < '!' or > '~'))
        {
            return false;
        }
        if (value.StartsWith("sb_publishable_", StringComparison.Ordinal))
        {
            // The prefix is not a secret; this is only a type/shape gate.
            return value.Length > 20 && value.All(c => c is >= '!' and <= '~');
        }
        try
        {
            var parts = value.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }
            // Converts base64url to the standard alphabet and pads to a multiple of 4, e.g. a
            // 10-char payload is padded to 12 with two '='.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
            return json.RootElement.GetProperty("role").GetString() == "anon";
        }
        catch
        {
            // Bad base64, bad JSON, a missing role or a non-string role all end here as a
            // rejection.
            return false;
        }
    }

    /// <summary>
    /// Environment variables win: if either is set the file is ignored, and an unset partner
    /// becomes "" and then fails validation. Returns null only when neither variable is set and the
    /// file is absent or has both fields empty.
    /// </summary>
    internal static SupabaseAuthConfig? Configured()
    {
        var envUrl = Environment.GetEnvironmentVariable("TELROZO_SUPABASE_URL");
        var envKey = Environment.GetEnvironmentVariable("TELROZO_SUPABASE_PUBLISHABLE_KEY");
        SupabaseAuthConfig config;
        if (envUrl != null || envKey != null)
        {
            config = new SupabaseAuthConfig { supabaseUrl = envUrl ?? "", publishableKey = envKey ?? "" };
        }
        else
        {
            var path = Path.Combine(AppContext.BaseDirectory, "telrozo-auth.json");
            if (!File.Exists(path))
            {
                return null;
            }
            // Size is checked before reading so an oversized file is never loaded.
            if (new FileInfo(path).Length > 8 * 1024)
            {
                throw new AccountFailure(AccountFailure.Kind.Configuration);
            }
            // A literal JSON null yields null here; malformed JSON surfaces as the serializer's
            // own exception rather than AccountFailure.
            var loaded = JsonSerializer.Deserialize<SupabaseAuthConfig>(File.ReadAllBytes(path));
            if (loaded == null)
            {
                throw new AccountFailure(AccountFailure.Kind.Configuration);
            }
            if (loaded.supabaseUrl.Length == 0 && loaded.publishableKey.Length == 0)
            {
                return null; // empty settings file: no account configuration
            }
            config = loaded;
        }
        // The getter throws on invalid settings, so reaching the return means the config passed
        // validation.
        _ = config.Origin; // full validation
        return config;
    }
}

internal sealed class AccountTokens
{
    /// <summary>
    /// Snake-case names match the JSON keys used for serialization.
    /// </summary>
    public string access_token { get; set; } = "";
    public string refresh_token { get; set; } = "";
    public string user_id { get; set; } = "";
    public ulong expires_at { get; set; }
    public string? email { get; set; }
}

internal sealed record AccountInfo(string UserID, string? Email);

/// HTTP transport with a timeout and bounded responses.
internal sealed class SupabaseTransport : IAccountTransport
{
    private readonly HttpClient http;

    public SupabaseTransport()
    {
        // Redirects and cookies are disabled, and the client carries its own 20-second timeout.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// Reads headers first, rejects a declared length over 64 KiB, then copies in 4096-byte blocks
    /// so bodies without a declared length are capped at 65536 bytes too. Any status code is
    /// returned as-is; it is not checked here.
    /// </summary>
    public async Task<(byte[] Body, int Status)> SendAsync(HttpRequestMessage request)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.Content.Headers.ContentLength > 64 * 1024)
            {
                throw new AccountFailure(AccountFailure.Kind.Response);
            }
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var block = new byte[4096];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(block, timeout.Token)) != 0)
                {
                    if (output.Length + count > 64 * 1024)
                    {
                        throw new AccountFailure(AccountFailure.Kind.Response);
                    }
                    output.Write(block, 0, count);
                }
                return (output.ToArray(), (int)response.StatusCode);
            }
            finally
            {
                // Runs on success and failure alike; it wipes the scratch block and the stream's
                // internal buffer, while the array returned by ToArray is a separate copy.
                CryptographicOperations.ZeroMemory(block);
                if (output.TryGetBuffer(out var bytes))
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
        }
        catch (AccountFailure)
        {
            // Rethrown unchanged so a Response failure is not relabelled as Network.
            throw;
        }
        catch
        {
            // Timeouts, cancellation and HTTP errors all become Network.
            throw new AccountFailure(AccountFailure.Kind.Network);
        }
    }

    public void Dispose() => http.Dispose();
}
