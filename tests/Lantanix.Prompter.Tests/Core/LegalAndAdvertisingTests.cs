using System;
using Lantanix.Prompter.Core.Models;
using Xunit;

namespace Lantanix.Prompter.Tests.Core;

public class LegalTermsTests
{
    [Theory]
    [InlineData(null, true)]
    [InlineData("2020-01-01", true)]
    [InlineData(LegalTerms.CurrentVersion, false)]
    public void NeedsNotice_UnlessCurrentVersionAccepted(string? accepted, bool expected)
    {
        Assert.Equal(expected, LegalTerms.NeedsNotice(new LegalSettings { AcceptedTermsVersion = accepted }));
    }

    [Fact]
    public void Accept_RecordsCurrentVersionInUtc()
    {
        var legal = new LegalSettings();
        Assert.True(LegalTerms.NeedsNotice(null!));

        LegalTerms.Accept(legal, new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Unspecified));

        Assert.False(LegalTerms.NeedsNotice(legal));
        Assert.Equal(DateTimeKind.Utc, legal.AcceptedTermsAtUtc!.Value.Kind);
        Assert.Equal(new DateTime(2026, 11, 2, 10, 0, 0), legal.AcceptedTermsAtUtc.Value);
        Assert.Throws<ArgumentNullException>(() => LegalTerms.Accept(null!, DateTime.UtcNow));
    }

    [Theory]
    [InlineData("terms", " UK ", "https://vendor.example/uk/terms/")]
    [InlineData("privacy", "ru", "https://vendor.example/ru/privacy/")]
    [InlineData("third-party", null, "https://vendor.example/en/terms/third-party/")]
    [InlineData("faq", "uk", null)]
    public void UrlFor_ResolvesKindInSiteLanguage(string kind, string? language, string? expected)
    {
        Assert.Equal(expected, LegalTerms.UrlFor(kind, language!));
    }
}

public class AdvertisingSourcesTests
{
    [Theory]
    [InlineData("http://legacy-ads.example/img/a.png", "http://current-ads.example/img/a.png")]
    [InlineData("https://LEGACY-ADS.Example/x", "https://current-ads.example/x")]
    [InlineData("http://other.example/legacy-ads/x", "http://other.example/legacy-ads/x")]
    [InlineData(null, null)]
    public void RewriteLegacyDomain_ReplacesOnlyTheLegacyHost(string? url, string? expected)
    {
        Assert.Equal(expected, AdvertisingSources.RewriteLegacyDomain(url!));
    }
}
