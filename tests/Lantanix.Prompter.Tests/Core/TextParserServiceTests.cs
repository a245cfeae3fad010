using System.Linq;
using Lantanix.Prompter.Core.Services.Implementations;
using Xunit;

namespace Lantanix.Prompter.Tests.Core;

public class TextParserServiceTests
{
    private readonly TextParserService _parser = new();

    [Fact]
    public void Parse_SplitsBlocksBySeparatorAndTrimsThem()
    {
        var fragments = _parser.Parse("First line\r\nstill first\r\n---\r\n  Second  \n---\nThird", "---");

        Assert.Equal(new[] { "First line\nstill first", "Second", "Third" }, fragments.Select(f => f.Text));
        Assert.Equal(new[] { 0, 1, 2 }, fragments.Select(f => f.Index));
        Assert.All(fragments, f => Assert.False(f.HasMarker));
    }

    [Fact]
    public void Parse_WithoutSeparator_UsesFourStars()
    {
        var fragments = _parser.Parse("A\n****\nB", "");

        Assert.Equal(new[] { "A", "B" }, fragments.Select(f => f.Text));
    }

    [Fact]
    public void Parse_TakesMarkerOutOfTextAndNamesIt()
    {
        var fragment = Assert.Single(_parser.Parse("[MARKER:  Intro ]\nGood evening", "****"));

        Assert.Equal("Good evening", fragment.Text);
        Assert.True(fragment.HasMarker);
        Assert.Equal("Intro", fragment.MarkerName);
    }

    [Fact]
    public void Parse_SkipsEmptyAndMarkerOnlyBlocks_KeepingIndexesConsecutive()
    {
        var fragments = _parser.Parse("A\n****\n\n****\n[MARKER: X]\n****\nB", "****");

        Assert.Equal(new[] { "A", "B" }, fragments.Select(f => f.Text));
        Assert.Equal(new[] { 0, 1 }, fragments.Select(f => f.Index));
    }

    [Theory]
    [InlineData("")]
    [InlineData(" \r\n ")]
    public void Parse_EmptyOrBlankText_GivesNoFragments(string text)
    {
        Assert.Empty(_parser.Parse(text, "****"));
    }

    [Fact]
    public void ExtractMarkers_ListsNamesInOrder()
    {
        Assert.Equal(new[] { "a", "b c" }, _parser.ExtractMarkers("x [MARKER: a] y\n[MARKER:b c ] z"));
    }
}
