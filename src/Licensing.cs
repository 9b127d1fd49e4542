/*
 * Loads an optional pinned-issuer config and keeps a device key vault in an account token store,
 * while key generation, proof signing and entitlement verification run in a native library through
 * JSON. DesktopLicenseClient lets only one call at a time touch the vault, using a one-slot
 * semaphore. Load creates or reads the vault lazily, and Save persists each change. A revision
 * counter is bumped by binding, sign-out and disposal, so update and verify calls that were
 * awaiting can see that the account changed and drop their result. UpdateAsync gets a backend
 * challenge, signs it natively, asks for an entitlement, then verifies it through Local with
 * online set.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using CrossInput.Platform;

/// <summary>Issuer signing key pinned for the native verifier.</summary>
internal sealed record LicensePin(string key_id, string public_key_hex);

/// <summary>Build-supplied verifier setup.</summary>
internal sealed class DesktopLicenseConfig {
    /// <summary>Exact entitlement issuer for this build.</summary>
    public string issuer { get; set; } = "";

    /// <summary>Distinct issuer keys, one to eight.</summary>
    public LicensePin[] keys { get; set; } = Array.Empty<LicensePin>();

    /// <summary>Distinct plan tokens, at most ten.</summary>
    public string[] plans { get; set; } = Array.Empty<string>();

    /// <summary>Reads the optional config beside the executable and rejects anything malformed.</summary>
    internal static DesktopLicenseConfig Load(string origin) {
        // A missing file gives null rather than an error, and so does a file whose three fields
        // are all empty.
        var sourceFile = Path.Combine(AppContext.BaseDirectory, "telrozo-license.json");
        if (!File.Exists(sourceFile)) return null;
        var data = File.ReadAllBytes(sourceFile);
        // The 8192-byte cap is checked before any JSON parsing happens.
        if (data.Length > 8192) throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
        var cfg = JsonSerializer.Deserialize<DesktopLicenseConfig>(data) ?? throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
        if (cfg.issuer.Length == 0 && cfg.keys.Length == 0 && cfg.plans.Length == 0) return null;
        // The issuer must equal origin plus the entitlements path exactly. There must be one to
        // eight keys with distinct ids of 1 to 64 characters, and each key must be 64 lowercase
        // hex characters. Plans are optional, at most ten and distinct, and each is 1 to 40
        // characters starting with a lowercase letter.
        if (cfg.issuer != origin + "/functions/v1/entitlements" || cfg.keys.Length is < 1 or > 8
            || cfg.keys.Select(k => k.key_id).Distinct().Count() != cfg.keys.Length
            || cfg.keys.Any(k => !Regex.IsMatch(k.key_id, "^[a-zA-Z0-9_-]{1,64}$")
                || !Regex.IsMatch(k.public_key_hex, "^[0-9a-f]{64}$")) || cfg.plans.Length > 10
            || cfg.plans.Distinct().Count() != cfg.plans.Length
            || cfg.plans.Any(p => !Regex.IsMatch(p, "^[a-z][a-z0-9_-]{0,39}$")))
            throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
        return cfg;
    }
}

/// <summary>License status reported by the native verifier.</summary>
internal sealed record DesktopLicenseState(
    string Status = "noLicense", ulong Expires = 0, bool Sharing = false, bool Clipboard = false,
    string DeviceKey = "");

/// <summary>Unverified device hint.</summary>
internal sealed class LicensedDevice { public string device_key { get; set; } = ""; public ulong reserved_until { get; set; } public string status { get; set; } = ""; }

/// <summary>Calls the native entitlement operation with JSON in and out.</summary>
internal static class LicenseNative {
    [DllImport("crossinput_core", CallingConvention = CallingConvention.Cdecl)]
    static extern nuint ci_entitlement_operation(byte[] input, nuint length, byte[] output, nuint capacity);

    internal static JsonObject Call(object input) {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(input);
        // The native call writes at most 64 KiB and returns the byte count, with zero meaning
        // failure.
        var output = new byte[64 * 1024];
        try {
            // The checked cast throws if the native count does not fit an int. AsSpan throws if
            // the count exceeds the buffer.
            var produced = checked((int)ci_entitlement_operation(bytes, (nuint)bytes.Length, output, (nuint)output.Length));
            if (produced == 0) throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
            return JsonNode.Parse(output.AsSpan(0, produced))?.AsObject() ?? throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
        } finally { CryptographicOperations.ZeroMemory(bytes); CryptographicOperations.ZeroMemory(output); }
    }
}

/// <summary>Keeps the device key vault and entitlement checkpoint in the token store.</summary>
internal sealed class DesktopLicenseClient : IDisposable {
    readonly TelroZoAuth auth;
    readonly DesktopLicenseConfig config;
    readonly IAccountTokenStore store;
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// This wall-clock reading at construction pairs with the monotonic timestamp below to give the
    /// time floor used in Local.
    /// </summary>
    readonly ulong initialUTC = checked((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    readonly long initialTick = Stopwatch.GetTimestamp();
    /// <summary>
    /// Null until Load succeeds. Holds version, public_key_hex, private_key_hex, account_id,
    /// signed_out, entitlement and checkpoint.
    /// </summary>
    JsonObject vault;
    /// <summary>
    /// Bumped by BindAsync, SignOutAsync and Dispose so that in-flight Local and UpdateAsync calls
    /// can detect a change made while they awaited.
    /// </summary>
    long revision;
    bool stopped;

    internal DesktopLicenseClient(TelroZoAuth auth, DesktopLicenseConfig config, IAccountTokenStore store) {
        this.auth = auth; this.config = config; this.store = store;
    }

    void Load() {
        if (vault != null) return;
        var data = store.Load();
        try {
            // With nothing stored, the native generate operation supplies the key pair. The vault
            // is stamped version 1 and saved at once so the device key stays stable.
            if (data == null) { vault = LicenseNative.Call(new { operation = "generate" }); vault["version"] = 1; Save(); }
            else {
                vault = JsonNode.Parse(data)?.AsObject() ?? throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
                if (vault["version"]?.GetValue<int>() != 1) throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
            }
        } catch { vault = null; throw; }
        finally { if (data != null) CryptographicOperations.ZeroMemory(data); }
    }
    void Save() {
        var data = JsonSerializer.SerializeToUtf8Bytes(vault);
        try { store.Save(data); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    internal async Task BindAsync(string user) {
        // Incremented before waiting on the gate, so a verify or update already holding it sees
        // the mismatch once it resumes.
        Interlocked.Increment(ref revision);
        await gate.WaitAsync();
        try {
            Load();
            // Only a different account clears the entitlement and checkpoint and resets
            // signed_out. Rebinding the same account changes nothing.
            if (vault["account_id"]?.GetValue<string>() != user) { vault.Remove("entitlement"); vault.Remove("checkpoint"); vault["account_id"] = user; vault["signed_out"] = false; Save(); }
        } finally { gate.Release(); }
    }
    internal async Task SignOutAsync() {
        Interlocked.Increment(ref revision);
        await gate.WaitAsync();
        // Sign-out keeps the account id and checkpoint, so signing back in as the same account
        // continues from the prior checkpoint.
        try { Load(); vault.Remove("entitlement"); vault["signed_out"] = true; Save(); }
        finally { gate.Release(); }
    }
    async Task<DesktopLicenseState> Local(bool online) {
        Load();
        if (stopped) throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
        // Without an entitlement, or after sign-out, the default noLicense state is returned with
        // the device key.
        if (vault["signed_out"]?.GetValue<bool>() == true || vault["entitlement"] == null)
            return new DesktopLicenseState(DeviceKey: vault["public_key_hex"]?.GetValue<string>() ?? "");
        var ticket = Interlocked.Read(ref revision);
        // If the offline subject differs from the bound account, or a bind or sign-out happened
        // during the await, it reports noLicense and leaves the checkpoint untouched.
        if (await auth.OfflineSubjectAsync() != vault["account_id"]?.GetValue<string>() || ticket != Interlocked.Read(ref revision))
            return new DesktopLicenseState(DeviceKey: vault["public_key_hex"].GetValue<string>());
        // The floor cannot drop below start time plus monotonic elapsed time. For example,
        // starting at 1000 with 600 s elapsed and the clock set back to 900 gives 1600.
        var floor = Math.Max(checked((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()), initialUTC + checked((ulong)Stopwatch.GetElapsedTime(initialTick).TotalSeconds));
        var result = LicenseNative.Call(new { operation = "verify",
            entitlement = vault["entitlement"], keys = config.keys, expected_issuer = config.issuer,
            expected_account = vault["account_id"].GetValue<string>(), expected_device = vault["public_key_hex"].GetValue<string>(),
            prior = vault["checkpoint"], online, local_unix_seconds = floor });
        // Each verification persists the native checkpoint, which is passed back as prior on the
        // next call.
        vault["checkpoint"] = result["checkpoint"].DeepClone();
        Save();
        return new DesktopLicenseState(result["status"].GetValue<string>(), result["expires_at"].GetValue<ulong>(),
            result["input_sharing"].GetValue<bool>(), result["clipboard_sync"].GetValue<bool>(), vault["public_key_hex"].GetValue<string>());
    }
    internal async Task<DesktopLicenseState> LocalAsync() { await gate.WaitAsync(); try { return await Local(false); } finally { gate.Release(); } }
    internal async Task<DesktopLicenseState> UpdateAsync(string user, string action) {
        // The ticket is read before queuing on the gate, so a bind or sign-out queued ahead of
        // this call also invalidates its result.
        var ticket = Interlocked.Read(ref revision);
        await gate.WaitAsync();
        try {
            Load();
            var device = vault["public_key_hex"].GetValue<string>();
            using var challengeDocument = JsonDocument.Parse(await auth.BackendAsync("entitlements/challenge", "POST",
                JsonSerializer.SerializeToUtf8Bytes(new { action, public_key_hex = device }), user));
            var reply = challengeDocument.RootElement;
            // The challenge must name the same account and the pinned issuer before anything is
            // signed.
            if (reply.GetProperty("account_id").GetString() != user || reply.GetProperty("issuer").GetString() != config.issuer)
                throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
            var nonce = reply.GetProperty("nonce").GetString();
            var proof = LicenseNative.Call(new { operation = "proof",
                private_key_hex = vault["private_key_hex"].GetValue<string>(), issuer = config.issuer, account_id = user, action,
                nonce });
            // The issue request body is the native proof plus the action and nonce it was made
            // for.
            proof["action"] = action; proof["nonce"] = nonce;
            var issued = await auth.BackendAsync("entitlements/issue", "POST", JsonSerializer.SerializeToUtf8Bytes(proof), user);
            // This is checked after the last backend await, so a disposal or account change that
            // happened during the network round trips throws before the vault is changed.
            if (stopped || ticket != Interlocked.Read(ref revision)) throw new LicenseFailure(LicenseFailureKind.SafetyRejected, null);
            using var issuedDocument = JsonDocument.Parse(issued);
            // A checkpoint from another account is dropped so it is not offered as prior for this
            // one.
            if (vault["account_id"]?.GetValue<string>() != user) vault.Remove("checkpoint");
            vault["account_id"] = user; vault["signed_out"] = false;
            vault["entitlement"] = JsonNode.Parse(issuedDocument.RootElement.GetProperty("entitlement").GetRawText());
            // Local saves only after verification, and if verification throws, the unverified
            // entitlement is removed from memory too.
            try { return await Local(true); } catch { vault.Remove("entitlement"); throw; }
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Setting stopped makes later Local calls throw. The revision bump causes in-flight updates to
    /// throw at their post-backend check.
    /// </summary>
    public void Dispose() { stopped = true; Interlocked.Increment(ref revision); (store as IDisposable)?.Dispose(); }
}
