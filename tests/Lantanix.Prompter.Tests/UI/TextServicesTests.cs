/*
 * Tests how MarkerService finds and removes marker tags. Also tests
 * AdvertisingService.NormalizeLinks, which moves ticker and banner links from one host to another.
 */
using System;
using Lantanix.Prompter.Core.Models;
using Lantanix.Prompter.UI.Services;
using Xunit;

namespace Lantanix.Prompter.Tests.UI;

public class MarkerServiceTests
{
    private readonly MarkerService _markers = new();

    [Fact]
    public void ParseMarkers_GivesLineAndOffsetInWholeText()
    {
        // Tags match in either case and allow extra spaces around the name. LineIndex counts both
        // \r\n and \n breaks, and CharIndex is the tag's position in the whole string.
        const string text = "ab\r\n[MARKER: X] y [marker:  Z ]\nc [MARKER: End]";

        var found = _markers.ParseMarkers(text);

        Assert.Equal(new[] { "X", "Z", "End" }, Array.ConvertAll(new[] { 0, 1, 2 }, i => found[i].Name));
        Assert.Equal(new[] { 1, 1, 2 }, Array.ConvertAll(new[] { 0, 1, 2 }, i => found[i].LineIndex));
        Assert.Equal(
            new[] { text.IndexOf("[MARKER: X]"), text.IndexOf("[marker:"), text.IndexOf("[MARKER: End]") },
            Array.ConvertAll(new[] { 0, 1, 2 }, i => found[i].CharIndex));
    }

    /// <summary>
    /// Tags and the spaces around them are removed. A line that held only a tag disappears rather
    /// than leaving another blank line. An empty input stays empty.
    /// </summary>
    [Theory]
    [InlineData("A\n[MARKER: x]\n\nB", "A\n\nB")]
    [InlineData("  [marker: y]Hi [MARKER: z] ", "Hi")]
    [InlineData("", "")]
    public void RemoveMarkers_StripsTagsAndExtraBlankLines(string text, string expected)
    {
        Assert.Equal(expected, _markers.RemoveMarkers(text));
    }
}

public class AdvertisingServiceTests
{
    [Fact]
    public void NormalizeLinks_RewritesTickerAndBannerLinks()
    {
        var config = new AdvertisingConfig
        {
            Ticker = { new TickerMessage { Href = "http://legacy-ads.example/t" } },
            Banners = { new BannerItem { Href = "http://legacy-ads.example/h", Url = "http://LEGACY-ADS.example/i.png" } },
        };

        // The host match ignores case: the image URL written with an uppercase host is rewritten
        // too, and its path is kept.
        AdvertisingService.NormalizeLinks(config);

        Assert.Equal("http://current-ads.example/t", config.Ticker[0].Href);
        Assert.Equal("http://current-ads.example/h", config.Banners[0].Href);
        Assert.Equal("http://current-ads.example/i.png", config.Banners[0].Url);
    }

    [Fact]
    public void NormalizeLinks_AcceptsMissingLists()
    {
        // The test passes simply by completing: null lists must not throw.
        AdvertisingService.NormalizeLinks(new AdvertisingConfig { Ticker = null!, Banners = null! });
    }
}
