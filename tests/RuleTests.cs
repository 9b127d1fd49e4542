/*
 * Tests the validation rules of several value types: pairing comparisons, account configuration,
 * build metadata loading, input category counts and latency averaging. Each test checks an
 * accepted form and then a set of near-misses that must be refused or must fall back.
 */
using System.Text;
using System.Text.Json;

namespace QuameLia.Tests;

public class RuleTests
{
    [Fact]
    public void PairComparisonNeedsUppercasePeerAndSixDigitCode()
    {
        // The only accepted peer form is 64 uppercase hex characters. Lowercase, 63 characters, a
        // non-hex G, null, or a code that is not exactly six digits all fail.
        var peer = string.Concat(Enumerable.Repeat("0123456789ABCDEF", 4));
        Assert.True(new PairComparison(peer, "012345").IsValid);
        Assert.False(new PairComparison(peer.ToLowerInvariant(), "012345").IsValid);
        Assert.False(new PairComparison(peer[1..], "012345").IsValid);
        Assert.False(new PairComparison(peer[1..] + "G", "012345").IsValid);
        Assert.False(new PairComparison(null!, "012345").IsValid);
        Assert.False(new PairComparison(peer, "12345").IsValid);
        Assert.False(new PairComparison(peer, "12345x").IsValid);
    }

    static string Jwt(string role)
    {
        // Produces Base64url without padding, the encoding JWT segments use.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Only the role claim varies between calls, so PublicKey's answer depends on the role
        // alone.
        return Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part("{\"iss\":\"supabase\",\"role\":\"" + role + "\",\"exp\":1999999999}") + ".c2ln";
    }

    [Fact]
    public void AccountConfigAcceptsOnlyABareHttpsOriginAndAPublicKey()
    {
        var key = "sb_publishable_" + new string('k', 20);
        // A trailing slash is dropped. Scheme http, a path, a port, user info, a query, a fragment
        // or a too-short key each throw a Configuration failure.
        Assert.Equal(new Uri("https://auth.example.test"), new SupabaseAuthConfig { supabaseUrl = "https://auth.example.test/", publishableKey = key }.Origin);
        Assert.All(new[]
        {
            ("http://auth.example.test", key),
            ("https://auth.example.test/rest", key),
            ("https://auth.example.test:8443", key),
            ("https://user:pw@auth.example.test", key),
            ("https://auth.example.test/?x=1", key),
            ("https://auth.example.test/#x", key),
            ("https://auth.example.test", "sb_publishable_k"),
        }, bad => Assert.Equal(AccountFailure.Kind.Configuration,
            Assert.Throws<AccountFailure>(() => new SupabaseAuthConfig { supabaseUrl = bad.Item1, publishableKey = bad.Item2 }.Origin).Reason));
        Assert.True(SupabaseAuthConfig.PublicKey(Jwt("anon")));
        Assert.False(SupabaseAuthConfig.PublicKey(Jwt("service_role")));
        // Nineteen key characters followed by a space are refused, while twenty k characters pass.
        Assert.False(SupabaseAuthConfig.PublicKey("sb_publishable_" + new string('k', 19) + " "));
        Assert.False(SupabaseAuthConfig.PublicKey("not.a.jwt"));
    }

    [Fact]
    public void BuildInformationFallsBackUnlessTheFileIsSmallAndComplete()
    {
        L10n.Configure("pl");
        using var directory = new TempDirectory();
        var path = Path.Combine(directory.Path, "build-info.json");
        // Without a file, the date falls back to the localized missing-metadata text.
        Assert.Equal("Brak metadanych kompilacji", BuildInformation.Load(directory.Path).BuildDateUtc);
        var good = "{\"version\":\"1.4.2\",\"build\":\"812\",\"buildDateUtc\":\"2025-03-01T10:00:00Z\"}";
        File.WriteAllText(path, good);
        Assert.Equal(new BuildInformation("1.4.2", "812", "2025-03-01T10:00:00Z"), BuildInformation.Load(directory.Path));
        // A date that is not a timestamp, a file padded with 4096 spaces and truncated JSON each
        // fall back instead of throwing.
        foreach (var text in new[] { good.Replace("2025-03-01T10:00:00Z", "yesterday"), good + new string(' ', 4096), "{\"version\":" })
        {
            File.WriteAllText(path, text);
            Assert.Equal("Brak metadanych kompilacji", BuildInformation.Load(directory.Path).BuildDateUtc);
        }
    }

    [Fact]
    public void InputCountsAndLatencyMeanKeepTheirRules()
    {
        var start = new EventCategoryCounts();
        // Six kinds give counts that sum to five, so one kind is not counted. Observe returns a
        // new value and leaves start unchanged.
        var counts = new ushort[] { 1, 2, 3, 4, 5, 9 }.Aggregate(start, (total, kind) => total.Observe(kind));
        Assert.Equal(new EventCategoryCounts(2, 1, 1, 1), counts);
        Assert.Equal(new EventCategoryCounts(), start);
        Assert.Equal(new EventCategoryCounts(4, 2, 2, 2), counts.Plus(counts));
        var mean = new LatencyMean();
        mean.Observe(100, 110, 1000);
        mean.Observe(200, 210, 1000);
        mean.Observe(300, 316, 1000);
        // The differences 10, 10 and 16 average to 12.
        Assert.Equal(12, mean.Milliseconds, 9);
        // None of these three calls adds a sample, including 100 to 90, which runs backwards, so
        // the mean stays 12.
        mean.Observe(0, 50, 1000);
        mean.Observe(100, 90, 1000);
        mean.Observe(100, 150, 0);
        Assert.Equal(3, mean.Samples);
        Assert.Equal(12, mean.Milliseconds, 9);
    }
}
