/*
 * Checks that ErrorReporting.Scrub swaps the profile path and user name for %USERPROFILE% and
 * %USERNAME%. It leaves a name joined to further letters alone and returns null for null.
 */
using System;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

public class ErrorReportingTests
{
    [Fact]
    public void Scrub_RemovesProfilePathAndUserName()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string user = Environment.UserName;

        string scrubbed = ErrorReporting.Scrub($"Cannot open {profile}/notes.txt for {user}");

        Assert.Equal("Cannot open %USERPROFILE%/notes.txt for %USERNAME%", scrubbed);
        Assert.Equal($"{user}x stays", ErrorReporting.Scrub($"{user}x stays"));
        Assert.Null(ErrorReporting.Scrub(null));
    }
}
