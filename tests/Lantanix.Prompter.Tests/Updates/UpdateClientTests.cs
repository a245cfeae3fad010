/*
 * Tests UpdateClient against TestRegistry: each test publishes signed documents, builds a client,
 * then checks both the offer CheckAsync returns and what it wrote to the state file. Cases cover a
 * newer release, no newer release, a rollback asked for by the policy, tampered or stale
 * documents, the failing-checks window, PeriodicCheck error logging and the RemindLater and
 * SkipVersion prompt rules.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using ObvoRio.Updates;
using Velopack;
using Xunit;

namespace Lantanix.Prompter.Tests.Updates;

public class UpdateClientTests
{
    [Fact]
    public async Task CheckAsync_offers_the_signed_release_and_records_the_check()
    {
        using var registry = new TestRegistry();
        registry.Publish(TestRegistry.Feed("1.0.0", "1.1.0"));

        var offer = await registry.Client().CheckAsync();

        Assert.NotNull(offer);
        Assert.Equal("1.1.0", offer!.Version.ToString());
        Assert.Equal("prompter-1.1.0-full.nupkg", offer.Info.TargetFullRelease.FileName);
        var state = registry.State.Load();
        // The recorded check time must equal the registry clock, not the wall clock.
        Assert.Equal(registry.Now, state.LastSuccessfulCheckUtc);
        // The policy's issued_at is kept per product and channel, which the older-policy case
        // below depends on.
        Assert.Equal(TestRegistry.Issued, state.PolicyIssuedAt["prompter/win"]);
        Assert.Null(state.FirstFailedCheckUtc);
    }

    [Fact]
    public async Task PeriodicCheck_logs_a_tick_that_timed_out()
    {
        var logged = new TaskCompletionSource<Exception>();
        // The check delegate throws at once and InitialDelay is zero, so the first tick runs right
        // after Start; TrySetResult tolerates later ticks logging again.
        using var check = new PeriodicCheck(_ => throw new TaskCanceledException("timed out"), (_, ex) => logged.TrySetResult(ex))
        {
            InitialDelay = TimeSpan.Zero
        };

        check.Start();

        // WaitAsync caps the wait, so if the error is never logged the test fails after five
        // seconds instead of hanging.
        Assert.IsType<TaskCanceledException>(await logged.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task CheckAsync_without_a_newer_release_offers_nothing()
    {
        using var registry = new TestRegistry();
        registry.Publish(TestRegistry.Feed("1.0.0"));

        Assert.Null(await registry.Client().CheckAsync());
        // A check that finds nothing newer still counts as successful.
        Assert.NotNull(registry.State.Load().LastSuccessfulCheckUtc);
    }

    /// <summary>
    /// With 1.2.0 installed, 1.3.0 is newer but has rollout 0 and 1.1.0 is older, so the plain
    /// policy expects no offer and only rollback_to expects 1.1.0.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData(",\"rollback_to\":\"1.1.0\"", "1.1.0")]
    public async Task CheckAsync_offers_an_older_release_only_when_the_policy_asks_for_it(string policy, string? expected)
    {
        using var registry = new TestRegistry();
        // The policy JSON joins issued_at, the rollout map and the inline-data fragment, which
        // starts with its own comma, before the closing brace.
        registry.Publish(TestRegistry.Feed("1.0.0", "1.1.0", "1.3.0"),
            $"{{\"issued_at\":\"{TestRegistry.Issued:O}\",\"rollout\":{{\"1.3.0\":0}}{policy}}}");

        var offer = await registry.Client(installed: "1.2.0").CheckAsync();

        Assert.Equal(expected, offer?.Version.ToString());
    }

    [Theory]
    [InlineData("feed for another channel")]
    [InlineData("policy served as the feed")]
    [InlineData("unknown key")]
    [InlineData("changed payload byte")]
    [InlineData("older policy")]
    [InlineData("package path")]
    public async Task CheckAsync_refuses_untrusted_documents(string attack)
    {
        using var registry = new TestRegistry();
        // A second key pair that the client's key set does not contain.
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var feed = Encoding.UTF8.GetBytes(TestRegistry.Feed("1.1.0"));
        // Each case starts from a valid published feed and policy and changes one thing, so only
        // that change can cause the refusal.
        registry.Publish(TestRegistry.Feed("1.1.0"));
        var feedUrl = TestRegistry.BaseUrl + SignedWebSource.FeedFileName;
        switch (attack)
        {
            case "feed for another channel":
                // Right key and kind, but signed for channel beta while the client uses win.
                registry.Files[feedUrl] = TestRegistry.Envelope(registry.Key, TestRegistry.KeyId, "beta", "feed", feed);
                break;
            case "policy served as the feed":
                // The same feed bytes signed with kind policy and served at the feed URL.
                registry.Files[feedUrl] = TestRegistry.Envelope(registry.Key, TestRegistry.KeyId, "win", "policy", feed);
                break;
            case "unknown key":
                // A valid signature, but from a key and key id outside the client's set.
                registry.Files[feedUrl] = TestRegistry.Envelope(other, "someone-else", "win", "feed", feed);
                break;
            case "changed payload byte":
                var envelope = Newtonsoft.Json.JsonConvert.DeserializeObject<SignedEnvelope>(Encoding.UTF8.GetString(registry.Files[feedUrl]))!;
                var payload = Convert.FromBase64String(envelope.Payload);
                // Flips the low bit of the middle byte after signing while keeping the original
                // signature.
                payload[payload.Length / 2] ^= 1;
                envelope.Payload = Convert.ToBase64String(payload);
                registry.Files[feedUrl] = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(envelope));
                break;
            case "older policy":
                // The stored issued_at is one hour later than the served policy's, so the served
                // policy is older than one already seen.
                registry.State.Update(s => s.PolicyIssuedAt["prompter/win"] = TestRegistry.Issued.AddHours(1));
                break;
            case "package path":
                // A package file name that climbs out of its directory, properly re-signed so only
                // the path differs.
                registry.Publish(TestRegistry.Feed("1.1.0").Replace("prompter-1.1.0-full.nupkg", "../prompter-1.1.0-full.nupkg"));
                break;
        }

        // Each case must raise UpdateTrustException and be recorded as a failed check at the
        // current clock time.
        await Assert.ThrowsAsync<UpdateTrustException>(() => registry.Client().CheckAsync());
        var state = registry.State.Load();
        Assert.Null(state.LastSuccessfulCheckUtc);
        Assert.Equal(registry.Now, state.FirstFailedCheckUtc);
    }

    [Fact]
    public async Task IsChecksFailingFor_counts_from_the_first_failed_check_until_one_gets_through()
    {
        using var registry = new TestRegistry();
        var client = registry.Client();
        // A fresh state has no failure time, so no window counts as failing.
        Assert.False(client.IsChecksFailingFor(TimeSpan.FromDays(7)));

        // Nothing is published, so the download faults and the first failure is recorded at Now.
        await Assert.ThrowsAnyAsync<Exception>(() => client.CheckAsync());
        registry.Now = registry.Now.AddDays(8);
        // The second failure, eight days later, must leave the first-failure time alone, so a
        // 7-day window is failing and a 9-day one is not.
        await Assert.ThrowsAnyAsync<Exception>(() => client.CheckAsync());
        Assert.True(client.IsChecksFailingFor(TimeSpan.FromDays(7)));
        Assert.False(client.IsChecksFailingFor(TimeSpan.FromDays(9)));

        registry.Publish(TestRegistry.Feed("1.0.0"));
        await client.CheckAsync();
        // One check that gets through ends the failing state.
        Assert.False(client.IsChecksFailingFor(TimeSpan.FromDays(7)));
    }

    [Fact]
    public void PromptRules_honour_RemindLater_and_SkipVersion()
    {
        using var registry = new TestRegistry();
        var client = registry.Client();
        // The asset sets only a version; null is passed as the second offer argument.
        var offer = new UpdateOffer(new UpdateInfo(new VelopackAsset { Version = SemanticVersion.Parse("1.1.0") }, false), null!);
        Assert.True(PromptRules.ShouldPrompt(offer, client.State, registry.Now));

        client.RemindLater();
        // After RemindLater at Now the prompt stays hidden at 23 hours and returns at 25.
        Assert.False(PromptRules.ShouldPrompt(offer, client.State, registry.Now.AddHours(23)));
        Assert.True(PromptRules.ShouldPrompt(offer, client.State, registry.Now.AddHours(25)));

        client.SkipVersion(offer);
        // A skipped version stays hidden even after 30 days, while a newer version prompts again.
        Assert.False(PromptRules.ShouldPrompt(offer, client.State, registry.Now.AddDays(30)));
        var newer = new UpdateOffer(new UpdateInfo(new VelopackAsset { Version = SemanticVersion.Parse("1.2.0") }, false), null!);
        Assert.True(PromptRules.ShouldPrompt(newer, client.State, registry.Now.AddDays(30)));
    }
}
