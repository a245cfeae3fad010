/*
 * Tests UpdateStateStore and InstallIdentity on files in a TestRegistry temp directory: a missing,
 * malformed, empty or null-valued state file must load as fresh state and be overwritten by the
 * next Update. An install id must be a GUID that a second call returns again.
 */
using System;
using System.IO;
using ObvoRio.Updates;
using Xunit;

namespace Lantanix.Prompter.Tests.Updates;

public class UpdateStateTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("")]
    [InlineData("{\"policy_issued_at\":null}")]
    public void Store_reads_a_missing_or_corrupt_file_as_a_fresh_state_and_saves_over_it(string? content)
    {
        using var registry = new TestRegistry();
        var path = Path.Combine(registry.Dir, "state", "update-state.json");
        // For the null case neither the file nor its state directory exists.
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        var store = new UpdateStateStore(path);

        var fresh = store.Load();
        Assert.Empty(fresh.PolicyIssuedAt);
        Assert.Null(fresh.LastSuccessfulCheckUtc);

        store.Update(s => { s.SkippedVersion = "1.1.0"; s.PolicyIssuedAt["prompter/win"] = TestRegistry.Issued; });
        // A new store reads back from disk, proving Update saved both values.
        var reread = new UpdateStateStore(path).Load();
        Assert.Equal("1.1.0", reread.SkippedVersion);
        Assert.Equal(TestRegistry.Issued, reread.PolicyIssuedAt["prompter/win"]);
    }

    [Fact]
    public void InstallIdentity_is_created_once_and_kept()
    {
        using var registry = new TestRegistry();
        // The data folder does not exist before the first call.
        var path = Path.Combine(registry.Dir, "data", "install-id");

        var first = InstallIdentity.LoadOrCreate(path);

        Assert.True(Guid.TryParse(first, out _));
        // The second call must return the id made by the first.
        Assert.Equal(first, InstallIdentity.LoadOrCreate(path));
    }
}
