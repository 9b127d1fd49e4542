/*
 * Keeps one account session for a desktop app: it signs in by password or through a browser
 * handoff to a loopback listener, refreshes and restores tokens, signs out, and makes authorized
 * backend calls. TelroZoAuth holds the in-memory tokens, the persisted copy in the token store and
 * the flags verified, signedOut and stopped, and each async operation runs alone under one
 * semaphore. Every server response that becomes a session goes through Decode and then Commit,
 * which either saves it or wipes all state. AccountModel drives TelroZoAuth from the UI thread,
 * restores at start and every 30 seconds, and discards results that a newer call or Stop has
 * superseded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrossInput.Platform;

/// <summary>
/// Holds a single session in memory and mirrors it in the token store. The async entry points wait
/// on one gate, so their state changes never interleave. Dispose runs without the gate and sets
/// stopped, which later checks turn into failures or null results.
/// </summary>
internal sealed class TelroZoAuth : IDisposable
{
    private readonly SupabaseAuthConfig config;
    private readonly IAccountTokenStore store;
    private readonly IAccountTransport transport;
    /// <summary>
    /// Returns Unix seconds; it feeds the native parser and every expiry comparison.
    /// </summary>
    private readonly Func<ulong> clock;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Null when there is no session or the store has not been read yet; RestoreOrRefreshAsync
    /// loads it lazily.
    /// </summary>
    private AccountTokens tokens;
    /// <summary>
    /// verified becomes true only after Commit accepts a server response in this process; signedOut
    /// blocks reading the store until a later Commit succeeds; stopped is set by Dispose.
    /// </summary>
    private bool verified, stopped, signedOut;
    /// <summary>
    /// Native parser: it takes raw bytes, the current time and a kind (0 for a server response, 1
    /// for the stored copy, as used below), writes a JSON form into output and returns its length,
    /// or zero on rejection.
    /// </summary>
    [DllImport("crossinput_core")] private static extern nuint ci_auth_session_parse(byte[] input, nuint length, ulong now, byte kind, byte[] output, nuint capacity);
    /// <summary>
    /// Asked by RestoreOrRefreshAsync whether cached tokens must be refreshed before they are
    /// reused.
    /// </summary>
    [DllImport("crossinput_core")][return: MarshalAs(UnmanagedType.I1)] private static extern bool ci_auth_refresh_needed(ulong expiry, ulong now);

    internal TelroZoAuth(SupabaseAuthConfig config, IAccountTokenStore store, IAccountTransport transport = null, Func<ulong> clock = null)
    {
        // Dereferencing config makes a null argument throw here rather than on the first request.
        _ = config.Origin;
        this.config = config;
        this.store = store;
        this.transport = transport ?? new SupabaseTransport();
        // The checked conversion throws OverflowException for a clock set before 1970 instead of
        // wrapping to a huge value.
        this.clock = clock ?? (() => checked((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    /// <summary>
    /// Rejects empty input or input over 64 KiB before the native call, so output always has room
    /// for any input size accepted. It returns a trimmed copy that the caller must zero. The
    /// scratch buffer is zeroed on every path; for example, a count of 500 yields a 500-byte copy
    /// and wipes all 65536 scratch bytes.
    /// </summary>
    private (AccountTokens Tokens, byte[] Bytes) Decode(byte[] bytes, byte kind)
    {
        if (bytes.Length > 65536 || bytes.Length == 0) throw new AccountFailure(AccountFailure.Kind.Response);
        var output = new byte[65536];
        try
        {
            // A count beyond int range throws OverflowException instead of becoming a negative
            // length.
            int count = checked((int)ci_auth_session_parse(bytes, (nuint)bytes.Length, clock(), kind, output, (nuint)output.Length));
            if (count == 0) throw new AccountFailure(AccountFailure.Kind.Response);
            var durable = output.AsSpan(0, count).ToArray();
            // A JSON literal null deserializes to null and is treated as a bad response.
            return (JsonSerializer.Deserialize<AccountTokens>(durable) ?? throw new AccountFailure(AccountFailure.Kind.Response), durable);
        }
        finally { CryptographicOperations.ZeroMemory(output); }
    }

    /// <summary>
    /// POSTs to the auth API under /auth/v1/. The path may carry a query string such as grant_type.
    /// It returns the raw body and status without interpreting them; each caller maps statuses
    /// itself and zeroes the body.
    /// </summary>
    private async Task<(byte[] Body, int Status)> Request(string path, Dictionary<string, string> body = null, string bearer = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(config.Origin, "/auth/v1/" + path));
        request.Headers.Add("apikey", config.publishableKey);
        if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return await transport.SendAsync(request);
    }

    /// <summary>
    /// The only place that persists a session and sets verified. It saves to the store before
    /// assigning memory, so memory never holds a session the store lacks. On any failure it wipes
    /// memory and store, marks signedOut and rethrows the original exception, unless the clear
    /// itself fails, which surfaces as a Storage failure instead.
    /// </summary>
    private AccountInfo Commit(byte[] response, string expectedUser = null)
    {
        // Dispose may have run while the request was in flight; nothing is persisted after that.
        if (stopped) throw new AccountFailure(AccountFailure.Kind.Network);
        byte[] durable = null;
        try
        {
            var decoded = Decode(response, 0);
            var decoded_tokens = decoded.Tokens;
            durable = decoded.Bytes;
            // Refresh passes the previous user id; a response for another user is rejected and,
            // through the catch below, signs out completely.
            if (expectedUser != null && expectedUser != decoded_tokens.user_id) throw new AccountFailure(AccountFailure.Kind.Response);
            try { store.Save(durable); }
            catch { throw new AccountFailure(AccountFailure.Kind.Storage); }
            tokens = decoded_tokens; verified = true; signedOut = false;
            return new AccountInfo(decoded_tokens.user_id, decoded_tokens.email);
        }
        catch
        {
            tokens = null; verified = false; signedOut = true;
            try { store.Clear(); } catch { throw new AccountFailure(AccountFailure.Kind.Storage); }
            throw;
        }
        finally { if (durable != null) CryptographicOperations.ZeroMemory(durable); }
    }

    /// <summary>
    /// Rejects an empty email or password, an email over 320 characters and a password over 4096
    /// before any network use. The old session is wiped first, so a failed attempt leaves the
    /// account signed out. Status 400, 401 or 422 maps to Credentials; any other non-200 status
    /// maps to Network.
    /// </summary>
    internal async Task<AccountInfo> SignInAsync(string email, string password)
    {
        await gate.WaitAsync();
        try
        {
        if (stopped) throw new AccountFailure(AccountFailure.Kind.Network);
        if (email.Length > 320 || email.Length == 0 || password.Length > 4096 || password.Length == 0) throw new AccountFailure(AccountFailure.Kind.Credentials);
        tokens = null; verified = false; signedOut = true;
        try { store.Clear(); } catch { throw new AccountFailure(AccountFailure.Kind.Storage); }
        var (bytes, status) = await Request("token?grant_type=password", new() { ["email"] = email, ["password"] = password });
        try
        {
            if (status != 200) throw new AccountFailure(status is 400 or 401 or 422 ? AccountFailure.Kind.Credentials : AccountFailure.Kind.Network);
            return Commit(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Browser sign-in with a PKCE verifier and challenge. It opens the account web page for the
    /// configured host, then accepts loopback connections until one carries a valid callback for
    /// this attempt, or until three minutes pass. A callback code is either a GUID auth code, which
    /// is exchanged with the verifier, or an email_ payload holding an encrypted refresh token.
    /// </summary>
    internal async Task<AccountInfo> BrowserSignInAsync()
    {
        await gate.WaitAsync();
        try
        {
        if (stopped) throw new AccountFailure(AccountFailure.Kind.Network);
        // 32 random bytes become 64 uppercase hex characters, used as the PKCE verifier.
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Base64url form of the SHA-256 digest: the 44 base64 characters lose their single '='
        // padding, which leaves 43 characters.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var attempt = Guid.NewGuid().ToString();
        // Only two known auth hosts map to a web host; any other origin fails as Configuration
        // before a port is opened.
        var web = config.Origin.Host switch
        {
            "auth-main.example" => "account.example",
            "auth-preview.example" => "preview-pages.example",
            _ => throw new AccountFailure(AccountFailure.Kind.Configuration)
        };
        // ExclusiveAddressUse keeps other sockets off the port, which must match the Host value
        // that DesktopCallbackCode requires.
        using var listener = new TcpListener(IPAddress.Loopback, 49178) { ExclusiveAddressUse = true };
        listener.Start(4);
        // Hex of SHA-256 over a fixed label plus the verifier; the same digest, as raw bytes, is
        // the AES-GCM key for an email_ callback.
        var emailHandoff = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("GCMesh email handoff " + verifier)));
        // The parameters sit after '#', so the browser does not send them in its request for the
        // page.
        Process.Start(new ProcessStartInfo($"https://{web}/gcmesh/account/desktop/#platform=win&attempt={attempt}&challenge={challenge}&lang={L10n.Language}&handoff={emailHandoff}") { UseShellExecute = true });
        // When this fires, AcceptTcpClientAsync throws OperationCanceledException out of the
        // method, and AccountModel.Run reports it as a connection problem.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        while (!stopped)
        {
            using var connection = await listener.AcceptTcpClientAsync(timeout.Token);
            using var stream = connection.GetStream();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            // Each connection gets three seconds for its headers, and the overall timeout still
            // applies.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            // Reads until the blank line that ends the headers, until 8192 bytes, or until the
            // peer closes.
            var header = new byte[8192]; var used = 0; var raw = "";
            try
            {
                while (used < header.Length && !raw.Contains("\r\n\r\n", StringComparison.Ordinal))
                {
                    var read = await stream.ReadAsync(header.AsMemory(used), deadline.Token);
                    if (read == 0) break;
                    used += read; raw = Encoding.ASCII.GetString(header, 0, used);
                }
            }
            // A stalled local request is ignored without holding the port.
            catch (OperationCanceledException) when (!timeout.IsCancellationRequested) { continue; }
            catch (IOException) { continue; }
            // Truncated headers without the blank line fail parsing, get a 400 reply and leave the
            // loop waiting.
            var callback = DesktopCallbackCode(raw, attempt);
            var code = callback?.Code;
            var message = code == null ? "Invalid callback" : L10n.T("Wróć do aplikacji GCMesh.");
            // Every connection gets a reply, so the browser shows success or failure; only a valid
            // code leaves the loop.
            var reply = Encoding.UTF8.GetBytes("HTTP/1.1 " + (code == null ? "400 Bad Request" : "200 OK") +
                "\r\nCache-Control: no-store\r\nContent-Type: text/plain; charset=utf-8\r\nConnection: close\r\n\r\n" + message);
            // A failed write is ignored because the code is already in hand.
            try { await stream.WriteAsync(reply, deadline.Token); }
            catch (IOException) { }
            if (code == null) continue;
            if (code.StartsWith("email_", StringComparison.Ordinal))
            {
                // Turns base64url back into base64 and pads to a multiple of four; for example, 22
                // characters become 24 with two '='.
                var encoded = code["email_".Length..].Replace('-', '+').Replace('_', '/');
                // The layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag; 60
                // bytes, for example, give a 32-byte plaintext.
                var ciphertext = Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '='));
                if (ciphertext.Length <= 12 + 16) throw new AccountFailure(AccountFailure.Kind.Response);
                var key = SHA256.HashData(Encoding.UTF8.GetBytes("GCMesh email handoff " + verifier));
                var plaintext = new byte[ciphertext.Length - 12 - 16];
                try
                {
                    using var cipher = new AesGcm(key, 16);
                    // A tag that does not verify throws a cryptographic exception, which ends the
                    // sign-in.
                    cipher.Decrypt(ciphertext.AsSpan(0, 12), ciphertext.AsSpan(12, plaintext.Length), ciphertext.AsSpan(ciphertext.Length - 16), plaintext);
                    // The decrypted refresh token is exchanged for a session, which Commit stores
                    // without a user check.
                    var emailSession = await Request("token?grant_type=refresh_token", new() { ["refresh_token"] = Encoding.UTF8.GetString(plaintext) });
                    try { if (emailSession.Status != 200) throw new AccountFailure(AccountFailure.Kind.Response); return Commit(emailSession.Body); }
                    finally { CryptographicOperations.ZeroMemory(emailSession.Body); }
                }
                finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plaintext); }
            }
            // The server checks the verifier against the challenge sent in the browser URL.
            var exchange = await Request("token?grant_type=pkce", new() { ["auth_code"] = code, ["code_verifier"] = verifier });
            var bytes = exchange.Body; var status = exchange.Status;
            try
            {
                if (status != 200) throw new AccountFailure(AccountFailure.Kind.Response);
                // Decoded only to obtain the access token for the consent call; Commit decodes the
                // same bytes again later.
                var decoded = Decode(bytes, 0);
                var session = decoded.Tokens;
                CryptographicOperations.ZeroMemory(decoded.Bytes);
                // A leaked resolved link is useless without the per-attempt verifier.
                using var consent = new HttpRequestMessage(HttpMethod.Put, new Uri(config.Origin, "/auth/v1/user"));
                consent.Headers.Add("apikey", config.publishableKey);
                consent.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.access_token);
                consent.Content = new StringContent(JsonSerializer.Serialize(new { data = new {
                    ownershipConsent = callback.Value.Consent,
                    ownershipConfirmedAt = DateTime.UtcNow.ToString("O") } }), Encoding.UTF8, "application/json");
                try
                {
                    var confirmed = await transport.SendAsync(consent);
                    CryptographicOperations.ZeroMemory(confirmed.Body);
                    // Any status outside 2xx counts as failure.
                    if (confirmed.Status is < 200 or >= 300) throw new AccountFailure(AccountFailure.Kind.Response);
                }
                catch
                {
                    // Best-effort local logout so the fresh session is not left usable. Its own
                    // errors are swallowed so the original exception is the one rethrown.
                    try { var cleanup = await Request("logout?scope=local", bearer: session.access_token); CryptographicOperations.ZeroMemory(cleanup.Body); }
                    catch { }
                    throw;
                }
                return Commit(bytes);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        // Reached only after Dispose sets stopped.
        throw new AccountFailure(AccountFailure.Kind.Network);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Parses raw request headers strictly. It needs complete headers, exactly one Host header
    /// naming the loopback listener, and a request line that starts with the attempt-specific
    /// prefix and ends in HTTP/1.1. For example, "GET /gcmesh/login/?attempt=A&amp;code=C&amp;v=yes
    /// HTTP/1.1" yields ("C", "yes") when A is the attempt.
    /// </summary>
    internal static (string Code, string Consent)? DesktopCallbackCode(string headers, string attempt)
    {
        if (!headers.Contains("\r\n\r\n", StringComparison.Ordinal)) return null;
        var lines = headers.Split("\r\n");
        var hostHeaders = lines.Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
        // [5..] drops "Host:", and Trim removes the space after it.
        if (hostHeaders.Length != 1 || hostHeaders[0][5..].Trim() != "127.0.0.1:49178") return null;
        var prefix = "GET /gcmesh/login/?attempt=" + attempt + "&code=";
        if (!lines[0].StartsWith(prefix, StringComparison.Ordinal) || !lines[0].EndsWith(" HTTP/1.1", StringComparison.Ordinal)) return null;
        // The slice between prefix and protocol must split on "&v=" into exactly two parts; a
        // second "&v=" gives three parts and rejection.
        var values = lines[0][prefix.Length..^" HTTP/1.1".Length].Split("&v=");
        // The code is either a hyphenated GUID or "email_" plus 1 to 5994 base64url characters.
        // The consent value has 1 to 64 characters. \A and \z anchor the whole string, so no
        // trailing newline slips through.
        if (values.Length != 2 || (!Guid.TryParseExact(values[0], "D", out _) &&
            !Regex.IsMatch(values[0], @"\Aemail_[A-Za-z0-9_-]{1,5994}\z")) ||
            !Regex.IsMatch(values[1], @"\A[A-Za-z0-9._-]{1,64}\z")) return null;
        return (values[0], values[1]);
    }

    /// <summary>
    /// Returns null when stopped, signed out or when the store holds nothing. Tokens that this
    /// process has not verified are always refreshed; verified tokens are refreshed only when the
    /// native check asks for it. Otherwise cached info is returned with no network call.
    /// </summary>
    internal async Task<AccountInfo> RestoreOrRefreshAsync()
    {
        await gate.WaitAsync();
        try
        {
        if (stopped || signedOut) return null;
        // Captured before loading, so tokens read from the store are always refreshed once.
        bool confirm = !verified;
        if (tokens == null)
        {
            byte[] raw = null;
            try
            {
                raw = store.Load();
                if (raw == null) return null;
                var decoded = Decode(raw, 1);
                var cached = decoded.Tokens;
                CryptographicOperations.ZeroMemory(decoded.Bytes);
                tokens = cached;
            }
            catch { throw new AccountFailure(AccountFailure.Kind.Storage); }
            finally { if (raw != null) CryptographicOperations.ZeroMemory(raw); }
        }
        var previous = tokens;
        if (!confirm && !ci_auth_refresh_needed(previous.expires_at, clock()))
            return new AccountInfo(previous.user_id, previous.email);
        var refreshed = await Request("token?grant_type=refresh_token", new() { ["refresh_token"] = previous.refresh_token });
        var bytes = refreshed.Body;
        var status = refreshed.Status;
        try
        {
            // The server rejected the refresh token, so the session is wiped locally and a new
            // sign-in is required.
            if (status is 400 or 401 or 403) { tokens = null; verified = false; signedOut = true; try { store.Clear(); } catch { throw new AccountFailure(AccountFailure.Kind.Storage); } throw new AccountFailure(AccountFailure.Kind.Credentials); }
            // Other failures keep the tokens, so the next timer tick retries.
            if (status != 200) throw new AccountFailure(AccountFailure.Kind.Network);
            return Commit(bytes, previous.user_id);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Clears memory and store before contacting the server, so local sign-out holds even when the
    /// remote call fails. If no tokens were loaded, no remote call is made. Every remote failure,
    /// including a non-2xx status, becomes SignOutRemote.
    /// </summary>
    internal async Task SignOutAsync()
    {
        await gate.WaitAsync();
        try
        {
        var current = tokens;
        tokens = null; verified = false; signedOut = true;
        try { store.Clear(); } catch { throw new AccountFailure(AccountFailure.Kind.Storage); }
        if (current == null) return;
        try
        {
            var response = await Request("logout?scope=local", bearer: current.access_token);
            CryptographicOperations.ZeroMemory(response.Body);
            if (response.Status is < 200 or >= 300) throw new AccountFailure(AccountFailure.Kind.SignOutRemote);
        }
        catch { throw new AccountFailure(AccountFailure.Kind.SignOutRemote); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the user id with no network call, from memory or else from the store, without
    /// loading tokens into memory. Load or decode errors propagate unwrapped.
    /// </summary>
    internal async Task<string> OfflineSubjectAsync()
    {
        await gate.WaitAsync();
        try
        {
        if (stopped || signedOut) return null;
        if (tokens != null) return tokens.user_id;
        var raw = store.Load();
        if (raw == null) return null;
        try
        {
            var decoded = Decode(raw, 1);
            var cached = decoded.Tokens;
            CryptographicOperations.ZeroMemory(decoded.Bytes);
            return cached.user_id;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Calls the functions API only for a verified, unexpired session belonging to the given user
    /// and only for the six listed paths; anything else fails as Credentials. The gate stays held
    /// across the request. The caller owns the returned bytes.
    /// </summary>
    internal async Task<byte[]> BackendAsync(string path, string method, byte[] body, string user)
    {
        await gate.WaitAsync();
        try
        {
        // The expiry check is inclusive: expires_at 1000 at clock 1000 is rejected.
        if (stopped || signedOut || !verified || tokens == null || tokens.user_id != user ||
            tokens.expires_at <= clock() || Array.IndexOf(new[]{"billing/status","billing/checkout","billing/portal",
                "entitlements/devices","entitlements/challenge","entitlements/issue"},path) < 0)
            throw new AccountFailure(AccountFailure.Kind.Credentials);
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(config.Origin, "/functions/v1/" + path));
        request.Headers.Add("apikey", config.publishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.access_token);
        if (body != null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        var response = await transport.SendAsync(request);
        var bytes = response.Body;
        var status = response.Status;
        // Dispose ran during the request, so the response is dropped.
        if (stopped) { CryptographicOperations.ZeroMemory(bytes); throw new AccountFailure(AccountFailure.Kind.Network); }
        if (status is < 200 or >= 300)
        {
            try
            {
                if (status == 409)
                {
                    // For a 409, the body's "error" string becomes the failure code; a body that
                    // is not JSON makes Parse throw instead.
                    using var document = JsonDocument.Parse(bytes);
                    if (document.RootElement.TryGetProperty("error", out var code)) throw new LicenseFailure(status, code.GetString());
                }
                throw new LicenseFailure(status);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        return bytes;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs without the gate; in-flight operations see stopped at their next check.
    /// </summary>
    public void Dispose()
    {
        stopped = true; tokens = null; verified = false;
        if (transport is IDisposable disposable) disposable.Dispose();
        if (store is IDisposable storeDisposable) storeDisposable.Dispose();
    }
}

/// <summary>
/// UI-facing state for the account. Start creates the client, restores once and refreshes every 30
/// seconds. Run tags each call with a revision so only the newest result updates Info, Issue and
/// Busy, and Changed tells the UI to redraw.
/// </summary>
internal sealed class AccountModel
{
    internal event Action Changed;
    internal AccountInfo Info { get; private set; }
    internal bool Busy { get; private set; }
    internal bool Configured { get; private set; }
    internal LicenseModel License { get; } = new LicenseModel();
    internal string Issue { get; private set; } = "";
    private TelroZoAuth client;
    private readonly SynchronizationContext ui;
    private Timer timer;
    private bool stopped;
    /// <summary>
    /// Increments for each Run and on Stop; results carrying an older ticket are ignored.
    /// </summary>
    private long revision;
    internal AccountModel(SynchronizationContext ui) { this.ui = ui; License.Changed += () => Changed?.Invoke(); }
    internal void Start(bool preview)
    {
        // Preview mode creates no client; SetPreview supplies the state instead.
        if (preview) return;
        SupabaseAuthConfig config;
        try { config = SupabaseAuthConfig.Configured(); }
        catch { Issue = L10n.T("Nieprawidłowa konfiguracja konta TelroZo."); return; }
        // A null config means no account is configured: Configured stays false and no issue is
        // shown.
        if (config == null) return;
        try
        {
            // The store is keyed by the origin's scheme, host and port.
            client = new TelroZoAuth(config, new WindowsAuthTokenStore(config.Origin.GetLeftPart(UriPartial.Authority), null, "auth"));
            Configured = true;
            License.Start(client, config.Origin.GetLeftPart(UriPartial.Authority));
            _ = Run(c => c.RestoreOrRefreshAsync());
            // The timer fires on a pool thread, so the callback posts to the UI context before
            // touching state. A tick during a busy call is dropped by Run.
            timer = new Timer(_ => ui.Post(_ => { if (!stopped) { _ = Run(c => c.RestoreOrRefreshAsync()); _ = License.CheckLocalAsync(); } }, null), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        catch { Issue = L10n.T("Magazyn tokenów jest niedostępny. Sprawdź ochronę konta systemowego."); }
    }
    internal Task BrowserSignInAsync() => Run(async c => await c.BrowserSignInAsync(), true);
    internal Task SignInAsync(string email, string password) => Run(async c => await c.SignInAsync(email, password), true);
    /// <summary>
    /// License sign-out is awaited first. The account sign-out then runs even while Busy and takes
    /// a new ticket, so an earlier call's result is discarded.
    /// </summary>
    internal async Task SignOutAsync()
    {
        await License.SignOutAsync();
        await Run(async c => { await c.SignOutAsync(); return null; }, signOut: true);
    }
    private async Task Run(Func<TelroZoAuth, Task<AccountInfo>> operation, bool interactive = false, bool signOut = false)
    {
        // Overlapping calls are dropped rather than queued. A timer tick during a sign-in does
        // nothing. A sign-out is never dropped: it waits for the running call and then wins.
        if ((Busy && !signOut) || stopped || client == null) return;
        // The ticket identifies this call; a later call or Stop makes it stale.
        Busy = true; var ticket = ++revision; Changed?.Invoke();
        try
        {
            var value = await operation(client);
            // A null result, when no session exists, clears Info without notifying the license
            // model.
            if (ticket == revision && !stopped) { Info = value; Issue = ""; if (value != null) License.SignedInAsync(value.UserID, interactive); }
        }
        catch (AccountFailure exception)
        {
            // Failures from superseded calls change nothing.
            if (ticket == revision && !stopped)
            {
                // Credentials invalidated by the auth server cannot authorize a future license read.
                if (exception.Reason == AccountFailure.Kind.Credentials) _ = License.SignOutAsync();
                else if (exception.Reason == AccountFailure.Kind.Storage) License.Access.Replace(null);
                Info = null;
                Issue = L10n.T(exception.Reason switch
                {
                    AccountFailure.Kind.Credentials => "Zaloguj się ponownie. Sprawdź e-mail i hasło.",
                    AccountFailure.Kind.SignOutRemote => "Sesja lokalna została usunięta. Nie potwierdzono wylogowania na serwerze.",
                    AccountFailure.Kind.Storage => "Magazyn tokenów jest niedostępny. Sprawdź ochronę konta systemowego.",
                    _ => "Nie można połączyć z kontem TelroZo. Spróbuj ponownie."
                });
            }
        }
        catch { if (ticket == revision && !stopped) { Info = null; Issue = L10n.T("Nie można połączyć z kontem TelroZo. Spróbuj ponownie."); } }
        finally { if (ticket == revision && !stopped) { Busy = false; Changed?.Invoke(); } }
    }
    /// <summary>
    /// Ignored once a real client exists; non-signed-out scenarios show a fixed demo identity.
    /// </summary>
    internal void SetPreview(string scenario) { if (client != null) return; Configured = scenario != "unconfigured"; Info = scenario is "signedOut" or "unconfigured" ? null : new AccountInfo("11111111-1111-4111-8111-111111111111", "demo@example.invalid"); License.SetPreview(scenario); }
    /// <summary>
    /// Bumping revision makes in-flight calls skip their updates, including resetting Busy, before
    /// the client is disposed.
    /// </summary>
    internal void Stop() { License.Stop(); stopped = true; revision++; timer?.Dispose(); timer = null; client?.Dispose(); }
}

/// <summary>
/// Carries the HTTP status and an optional server error code; both default to 0 and null.
/// </summary>
internal sealed class LicenseFailure(int status = 0, string code = null) : Exception("License operation failed")
{
    internal int Status { get; } = status;
    internal string Code { get; } = code;
}
