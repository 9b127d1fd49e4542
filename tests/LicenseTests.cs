/*
 * Tests the desktop licence client against FakeAccountServer and an in-memory token store. It
 * covers binding a device key to an account, requesting activation and deactivation, reading the
 * stored state offline, and refusing challenges that do not match. Each client test signs in first
 * through SignedIn, because the licence client sends its requests with the account session. The
 * remaining tests cover the feature gate's expiry, loading the licence config file beside the app,
 * and localized status labels.
 */
using System.Text.Json;

namespace QuameLia.Tests;

public class LicenseTests
{
    /// <summary>
    /// Pins the issuer of FakeAccountServer and one 64-character lowercase key, which is the form
    /// the config loader accepts.
    /// </summary>
    static readonly DesktopLicenseConfig Config = new()
    {
        issuer = FakeAccountServer.Issuer,
        keys = [new LicensePin("key-1", new string('a', 64))],
        plans = ["monthly", "yearly"],
    };

    /// <summary>
    /// Signs in with the password the fake server accepts, so the session carries access token a1.
    /// </summary>
    static async Task<(TelroZoAuth Auth, FakeAccountServer Server)> SignedIn()
    {
        var server = new FakeAccountServer();
        var auth = new TelroZoAuth(FakeAccountServer.Config, new MemoryTokenStore(), server);
        await auth.SignInAsync("ala@example.test", "secret");
        return (auth, server);
    }

    [Fact]
    public async Task BindingGivesThisComputerAStoredDeviceKeyAndNoLicence()
    {
        var (auth, _) = await SignedIn();
        var store = new MemoryTokenStore();
        var client = new DesktopLicenseClient(auth, Config, store);
        await client.BindAsync("u1");
        var state = await client.LocalAsync();
        Assert.Equal(("noLicense", false, false), (state.Status, state.Sharing, state.Clipboard));
        // The device key is 64 lowercase hex characters and is stored in the vault with the
        // account id, so a new client on the same store reads the same key.
        Assert.Matches("^[0-9a-f]{64}$", state.DeviceKey);
        var vault = store.Json!.Value;
        Assert.Equal("u1", vault.GetProperty("account_id").GetString());
        Assert.Equal(state.DeviceKey, vault.GetProperty("public_key_hex").GetString());
        Assert.Equal(state.DeviceKey, (await new DesktopLicenseClient(auth, Config, store).LocalAsync()).DeviceKey);
        // A vault of another version is refused with LicenseFailure instead of being reused or
        // replaced.
        store.Save(JsonSerializer.SerializeToUtf8Bytes(new { version = 2 }));
        await Assert.ThrowsAsync<LicenseFailure>(new DesktopLicenseClient(auth, Config, store).LocalAsync);
    }

    [Fact]
    public async Task OfflineCheckOfAnIssuedEntitlementFindsNoLicence()
    {
        var (auth, _) = await SignedIn();
        var store = new MemoryTokenStore();
        var client = new DesktopLicenseClient(auth, Config, store);
        await client.BindAsync("u1");
        // The fake server's entitlement is stored after activation, yet the state still reports
        // noLicense with no expiry.
        Assert.Equal("noLicense", (await client.UpdateAsync("u1", "activate")).Status);
        Assert.True(store.Json!.Value.TryGetProperty("entitlement", out _));
        var state = await client.LocalAsync();
        Assert.Equal(("noLicense", false, 0UL), (state.Status, state.Sharing, state.Expires));
        // Reading the local state writes a checkpoint entry into the vault.
        Assert.True(store.Json!.Value.TryGetProperty("checkpoint", out _));
        // Binding another account drops the entitlement of the previous one.
        await client.BindAsync("u2");
        Assert.False(store.Json!.Value.TryGetProperty("entitlement", out _));
    }

    [Fact]
    public async Task RefusedActivationProducesNoProof()
    {
        var (auth, server) = await SignedIn();
        var client = new DesktopLicenseClient(auth, Config, new MemoryTokenStore());
        await client.BindAsync("u1");
        server.Answer = request => request.Target.EndsWith("/challenge") ? (new { error = "license_required" }, 409) : FakeAccountServer.Standard(request);
        var refused = await Assert.ThrowsAsync<LicenseFailure>(() => client.UpdateAsync("u1", "activate"));
        // A refused challenge carries the HTTP status and the server's error code on the
        // LicenseFailure.
        Assert.Equal((409, "license_required"), (refused.Status, refused.Code));
        // One challenge names another account and the other names another issuer; each must be
        // rejected before any proof is sent.
        foreach (var challenge in new object[] { new { account_id = "u2", issuer = FakeAccountServer.Issuer, nonce = "n" }, new { account_id = "u1", issuer = "https://other.example/functions/v1/entitlements", nonce = "n" } })
        {
            server.Answer = request => request.Target.EndsWith("/challenge") ? (challenge, 200) : FakeAccountServer.Standard(request);
            var rejected = await Assert.ThrowsAsync<LicenseFailure>(() => client.UpdateAsync("u1", "activate"));
            Assert.Equal(LicenseFailureKind.SafetyRejected, rejected.Status);
        }
        // None of the refusals may reach the issue endpoint.
        Assert.DoesNotContain(server.Requests, request => request.Target.EndsWith("/issue"));
    }

    [Fact]
    public async Task DeactivationSendsTheSignedProofAndStaysUnlicensed()
    {
        var (auth, server) = await SignedIn();
        var client = new DesktopLicenseClient(auth, Config, new MemoryTokenStore());
        await client.BindAsync("u1");
        var device = (await client.LocalAsync()).DeviceKey;
        // Deactivation still runs after signing out of the licence client, and its challenge is
        // still sent with bearer a1.
        await client.SignOutAsync();
        var state = await client.UpdateAsync("u1", "deactivate");
        Assert.Equal(("noLicense", false, false), (state.Status, state.Sharing, state.Clipboard));
        var challenge = server.Requests.Single(r => r.Target == "/functions/v1/entitlements/challenge");
        Assert.Equal(("POST", "a1"), (challenge.Method, challenge.Bearer));
        Assert.Equal("deactivate", challenge.Body!.Value.GetProperty("action").GetString());
        Assert.Equal(device, challenge.Body!.Value.GetProperty("public_key_hex").GetString());
        var proof = server.Requests.Single(r => r.Target == "/functions/v1/entitlements/issue").Body!.Value;
        Assert.Equal("deactivate", proof.GetProperty("action").GetString());
        Assert.Equal("nonce-1", proof.GetProperty("nonce").GetString());
        Assert.Equal(device, proof.GetProperty("public_key_hex").GetString());
        // The proof carries the challenge's nonce and a 128-character hex signature, which is 64
        // bytes, and never a private key.
        Assert.Matches("^[0-9a-f]{128}$", proof.GetProperty("signature_hex").GetString());
        Assert.False(proof.TryGetProperty("private_key_hex", out _));
    }

    [Fact]
    public void LicenceGateAllowsOnlyTheGrantedFeaturesUntilExpiry()
    {
        ulong now = 1_000_000;
        // The gate reads the time from the first function, so the test moves the clock by changing
        // now.
        var gate = new LicenseAccessGate(() => now, () => 0);
        gate.Replace(new DesktopLicenseState("active", Expires: 2_000, Sharing: true));
        // With Sharing granted, feature 1 is allowed and feature 2 is not.
        Assert.Equal((true, false), (gate.Allows(1), gate.Allows(2)));
        // At 2_000_000 the expiry of 2_000 counts as reached, while at 1_000_000 it did not.
        now = 2_000_000;
        Assert.False(gate.Allows(1) || gate.Allows(2));
        now = 1_000_000;
        // Replace with no state clears the licence, so nothing is allowed even before expiry.
        gate.Replace();
        Assert.False(gate.Allows(1) || gate.Allows(2));
    }

    [Fact]
    public void LicenceConfigBesideTheAppIsOptionalButMustBeExact()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "telrozo-license.json");
        var good = new { issuer = FakeAccountServer.Issuer, keys = new[] { new { key_id = "key-1", public_key_hex = new string('a', 64) } }, plans = new[] { "monthly", "yearly" } };
        try
        {
            // A missing file and a file with empty issuer, keys and plans both load as null, so
            // the config is optional.
            Assert.Null(DesktopLicenseConfig.Load(FakeAccountServer.Origin));
            File.WriteAllText(path, "{\"issuer\":\"\",\"keys\":[],\"plans\":[]}");
            Assert.Null(DesktopLicenseConfig.Load(FakeAccountServer.Origin));
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(good));
            Assert.Equal(["monthly", "yearly"], DesktopLicenseConfig.Load(FakeAccountServer.Origin)!.plans);
            // A config that is present must name the issuer under the given origin, use lowercase
            // key hex and list distinct plans. Each deviation throws.
            foreach (var bad in new object[]
            {
                good with { issuer = "https://other.example/functions/v1/entitlements" },
                good with { keys = new[] { new { key_id = "key-1", public_key_hex = new string('A', 64) } } },
                good with { plans = new[] { "monthly", "monthly" } },
            })
            {
                File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(bad));
                Assert.Throws<LicenseFailure>(() => DesktopLicenseConfig.Load(FakeAccountServer.Origin));
            }
        }
        finally
        {
            // The file sits in the shared app directory, so it is deleted even when an assertion
            // fails.
            File.Delete(path);
        }
    }

    [Fact]
    public void LicenceStatusLabelsFollowTheLanguage()
    {
        L10n.Configure("pl");
        Assert.Equal("Aktywna", LicenseModel.Label("active"));
        // Trialing shares the trial label, and an unknown status gets a generic label instead of
        // the raw value.
        Assert.Equal(LicenseModel.Label("trial"), LicenseModel.Label("trialing"));
        Assert.Equal("Wygasła", LicenseModel.Label("incomplete_expired"));
        Assert.Equal("Nieznany status", LicenseModel.Label("bogus"));
        L10n.Configure("en");
        Assert.Equal("Active", LicenseModel.Label("active"));
        Assert.Equal("No licence", LicenseModel.Label("noLicense"));
    }
}
