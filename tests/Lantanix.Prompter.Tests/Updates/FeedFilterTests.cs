/*
 * Tests FeedFilter.Apply, which narrows four package versions to those one install may be offered
 * under an UpdatePolicy. Also tests that UpdatePolicy.Parse rejects malformed JSON. Policy puts
 * each fragment after a fixed issued_at field.
 */
using System.Linq;
using System.Text;
using ObvoRio.Updates;
using Velopack;
using Xunit;

namespace Lantanix.Prompter.Tests.Updates;

public class FeedFilterTests
{
    private static readonly VelopackAsset[] Assets = new[] { "1.0.0", "1.1.0", "1.2.0", "1.3.0" }
        .Select(v => new VelopackAsset { PackageId = "prompter", Version = SemanticVersion.Parse(v) }).ToArray();

    private static UpdatePolicy Policy(string body)
        => UpdatePolicy.Parse(Encoding.UTF8.GetBytes("{\"issued_at\":\"2026-02-01T00:00:00Z\"" + body + "}"));

    private static string Offered(UpdatePolicy policy, string current, string installId = "install-a")
        => string.Join(" ", FeedFilter.Apply(Assets, policy, installId, SemanticVersion.Parse(current)).Select(a => a.Version.ToString()));

    /// <summary>
    /// In the second case, blocked versions drop out. A pin for this install matches its id
    /// ignoring case. It caps the list at 1.2.0 and keeps 1.2.0 even though that version is
    /// blocked. A pin for another install changes nothing. rollback_to 1.1.0 from 1.3.0 offers only
    /// 1.1.0, but from 1.0.0 it has no effect. A pin for this install overrides it.
    /// </summary>
    [Theory]
    [InlineData("", "1.1.0", "1.0.0 1.1.0 1.2.0 1.3.0")]
    [InlineData(",\"blocked\":[\"1.3.0\",\"1.0.0\"]", "1.1.0", "1.1.0 1.2.0")]
    [InlineData(",\"pins\":{\"INSTALL-A\":\"1.2.0\"},\"blocked\":[\"1.1.0\",\"1.2.0\"]", "1.0.0", "1.0.0 1.2.0")]
    [InlineData(",\"pins\":{\"install-b\":\"1.0.0\"}", "1.3.0", "1.0.0 1.1.0 1.2.0 1.3.0")]
    [InlineData(",\"rollback_to\":\"1.1.0\"", "1.3.0", "1.1.0")]
    [InlineData(",\"rollback_to\":\"1.1.0\"", "1.0.0", "1.0.0 1.1.0 1.2.0 1.3.0")]
    [InlineData(",\"rollback_to\":\"1.1.0\",\"pins\":{\"install-a\":\"1.2.0\"}", "1.3.0", "1.0.0 1.1.0 1.2.0")]
    public void Apply_honours_blocks_pins_and_the_rollback_floor(string policy, string current, string expected)
        => Assert.Equal(expected, Offered(Policy(policy), current));

    [Fact]
    public void Apply_offers_a_partial_rollout_only_below_the_installs_bucket()
    {
        var v13 = SemanticVersion.Parse("1.3.0");
        // A rollout set exactly to this install's bucket for 1.3.0 withholds 1.3.0, and one more
        // than the bucket offers it.
        var bucket = FeedFilter.Bucket("install-a", v13);

        Assert.Equal("1.0.0 1.1.0 1.2.0", Offered(Policy($",\"rollout\":{{\"1.3.0\":{bucket}}}"), "1.2.0"));
        Assert.Equal("1.0.0 1.1.0 1.2.0 1.3.0", Offered(Policy($",\"rollout\":{{\"1.3.0\":{bucket + 1}}}"), "1.2.0"));
        // Already installed: never taken away by a lowered percentage.
        Assert.Equal("1.0.0 1.1.0 1.2.0 1.3.0", Offered(Policy(",\"rollout\":{\"1.3.0\":0}"), "1.3.0"));
    }

    [Theory]
    [InlineData("{\"issued_at\":")]
    [InlineData("{\"rollback_to\":\"1.0.0\"}")]
    [InlineData("[]")]
    public void Parse_refuses_a_malformed_policy(string json)
        => Assert.Throws<UpdateTrustException>(() => UpdatePolicy.Parse(Encoding.UTF8.GetBytes(json)));
}
