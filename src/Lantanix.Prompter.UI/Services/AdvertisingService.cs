/*
 * Fetches an advertising feed of ticker messages and banners over HTTP from the first source in
 * AdvertisingSources.All that answers with items, caches banner image bytes, and rotates both
 * lists on dispatcher timers, raising an event for each item shown. Start loads the config and
 * then, on the application dispatcher, starts both rotations and a ten-minute refresh timer. Each
 * refresh reloads the feed and restarts only a rotation whose timer is stopped. The chosen
 * source's index also picks the base URL for relative banner paths. Each item's Timer value sets
 * how long it stays on screen.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using Newtonsoft.Json;
using System.Timers;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Service for displaying advertising messages and banners.
/// Sources are tried in the order of <see cref="AdvertisingSources.All"/>.
/// </summary>
public class AdvertisingService : IAdvertisingService
{
    /// <summary>
    /// One client with a 10-second timeout serves both the config requests and the image downloads.
    /// </summary>
    private readonly HttpClient _httpClient;
    private AdvertisingConfig? _config;
    /// <summary>
    /// DispatcherTimer ticks run on the dispatcher of the thread that built the service, so
    /// rotation handlers and the events they raise run there.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _tickerTimer;
    private System.Windows.Threading.DispatcherTimer? _bannerTimer;
    private System.Windows.Threading.DispatcherTimer? _configRefreshTimer;
    private int _currentTickerIndex;
    private int _currentBannerIndex;
    /// <summary>
    /// Index in AdvertisingSources.All of the source behind _config; ImageBaseUrl reads it, and it
    /// changes only when a source returns items.
    /// </summary>
    private int _activeConfigUrlIndex;

    public event EventHandler<TickerMessage?>? TickerChanged;
    public event EventHandler<BannerChangedEventArgs?>? BannerChanged;
    public event EventHandler? ConfigLoaded;

    public AdvertisingConfig? CurrentConfig => _config;
    public TickerMessage? CurrentTicker { get; private set; }
    public BannerItem? CurrentBanner { get; private set; }
    public byte[]? CurrentBannerImage { get; private set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Keyed by the banner Url as it appears after link rewriting, not by the full download URL,
    /// and never cleared, so images from earlier configs stay cached.
    /// </summary>
    private readonly Dictionary<string, byte[]> _bannerCache = new();

    public AdvertisingService()
    {
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        InitializeTimers();
    }

    /// <summary>
    /// Initializes the ticker and banner timers and the config refresh timer.
    /// </summary>
    private void InitializeTimers()
    {
        _tickerTimer = new System.Windows.Threading.DispatcherTimer();
        _tickerTimer.Tick += OnTickerTimerTick;

        _bannerTimer = new System.Windows.Threading.DispatcherTimer();
        _bannerTimer.Tick += OnBannerTimerTick;

        _configRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(10)
        };
        // A failed refresh leaves _config unchanged, so a running rotation keeps going.
        _configRefreshTimer.Tick += async (_, _) =>
        {
            await LoadConfigAsync();
            // A start-up load that found nothing left the rotation stopped; a refresh with items starts it.
            if (!_tickerTimer!.IsEnabled) StartTicker();
            if (!_bannerTimer!.IsEnabled) StartBanners();
        };
    }

    /// <summary>
    /// Load advertising configuration from the first available source.
    /// Tries sources in priority order.
    /// </summary>
    public async Task<AdvertisingConfig> LoadConfigAsync()
    {
        var sources = AdvertisingSources.All;
        for (int i = 0; i < sources.Length; i++)
        {
            try
            {
                var json = await _httpClient.GetStringAsync(sources[i].ConfigUrl);
                var config = JsonConvert.DeserializeObject<AdvertisingConfig>(json);
                // A feed with both lists null or empty counts as a failed source, and the loop
                // moves on to the next one.
                if (config != null && ((config.Ticker?.Count > 0) || (config.Banners?.Count > 0)))
                {
                    _config = config;
                    NormalizeLinks(_config);
                    _activeConfigUrlIndex = i;

                    // Preload all banner images
                    await PreloadBannersAsync();

                    // Raised only after preloading finishes, so listeners can find images for
                    // preloaded banners in the cache.
                    ConfigLoaded?.Invoke(this, EventArgs.Empty);
                    return _config;
                }
            }
            catch (Exception)
            {
                // Try next source
            }
        }

        // No source gave items: a refresh keeps the config already shown.
        _config ??= new AdvertisingConfig();
        // On a first load with no items, this is an empty config, and StartTicker and StartBanners
        // return without starting their timers.
        return _config;
    }

    /// <summary>
    /// Rewrites the retired domain inside the feed's links and image URLs, so that no link
    /// keeps pointing at a domain that is no longer ours.
    /// </summary>
    internal static void NormalizeLinks(AdvertisingConfig config)
    {
        if (config.Ticker != null)
        {
            foreach (var message in config.Ticker)
                message.Href = AdvertisingSources.RewriteLegacyDomain(message.Href);
        }

        if (config.Banners != null)
        {
            foreach (var banner in config.Banners)
            {
                banner.Href = AdvertisingSources.RewriteLegacyDomain(banner.Href);
                banner.Url = AdvertisingSources.RewriteLegacyDomain(banner.Url);
            }
        }
    }

    /// <summary>
    /// Gets the image base URL for the currently active config source.
    /// </summary>
    private string ImageBaseUrl
        => AdvertisingSources.All[_activeConfigUrlIndex % AdvertisingSources.All.Length].ImageBaseUrl;

    /// <summary>
    /// Preload all banner images.
    /// </summary>
    private async Task PreloadBannersAsync()
    {
        if (_config?.Banners == null) return;

        // Read after _activeConfigUrlIndex is set, so relative paths resolve against the source
        // that supplied this config.
        var baseUrl = ImageBaseUrl;

        foreach (var banner in _config.Banners)
        {
            if (string.IsNullOrEmpty(banner.Url)) continue;

            try
            {
                // The "http" prefix also matches "https"; any other value is appended directly to
                // the base, for example base ".../img/" plus "a.png".
                var url = banner.Url.StartsWith("http")
                    ? banner.Url
                    : $"{baseUrl}{banner.Url}";

                var bytes = await _httpClient.GetByteArrayAsync(url);
                // A failed download leaves no entry, so ShowCurrentBanner tries that image again
                // later through LoadBannerImageAsync.
                _bannerCache[banner.Url] = bytes;
            }
            catch (Exception)
            {
                // Silently ignore banner load errors
            }
        }
    }

    /// <summary>
    /// Load a banner image from cache or download.
    /// </summary>
    public async Task<byte[]?> LoadBannerImageAsync(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;

        // Check cache first
        if (_bannerCache.TryGetValue(url, out var cached))
            return cached;

        try
        {
            var fullUrl = url.StartsWith("http")
                ? url
                : $"{ImageBaseUrl}{url}";

            var bytes = await _httpClient.GetByteArrayAsync(fullUrl);

            // Only successful downloads are cached; a failure returns null and is retried the next
            // time.
            _bannerCache[url] = bytes;
            return bytes;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Start()
    {
        if (!IsEnabled) return;

        // The continuation runs whether or not the load succeeded; with no current Application,
        // nothing starts, including the refresh timer.
        _ = LoadConfigAsync().ContinueWith(_ =>
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                StartTicker();
                StartBanners();

                _configRefreshTimer!.Start();
            });
        });
    }

    public void Stop()
    {
        _tickerTimer?.Stop();
        _bannerTimer?.Stop();
        _configRefreshTimer?.Stop();
    }

    private void StartTicker()
    {
        if (_config?.Ticker == null || _config.Ticker.Count == 0) return;

        // Each start begins from the first item, so a refresh that restarts a rotation shows item
        // 0 again.
        _currentTickerIndex = 0;
        ShowCurrentTicker();
        _tickerTimer!.Start();
    }

    private void StartBanners()
    {
        if (_config?.Banners == null || _config.Banners.Count == 0) return;

        _currentBannerIndex = 0;
        ShowCurrentBanner();
        _bannerTimer!.Start();
    }

    private void OnTickerTimerTick(object? sender, EventArgs e)
    {
        if (_config?.Ticker == null || _config.Ticker.Count == 0) return;

        _currentTickerIndex++;
        // Wraps around: with 3 messages, index 2 becomes 3 and then 0.
        if (_currentTickerIndex >= _config.Ticker.Count)
        {
            _currentTickerIndex = 0;
        }
        ShowCurrentTicker();
    }

    private void OnBannerTimerTick(object? sender, EventArgs e)
    {
        if (_config?.Banners == null || _config.Banners.Count == 0) return;

        _currentBannerIndex++;
        if (_currentBannerIndex >= _config.Banners.Count)
        {
            _currentBannerIndex = 0;
        }
        ShowCurrentBanner();
    }

    private void ShowCurrentTicker()
    {
        if (_config?.Ticker == null || _config.Ticker.Count == 0) return;

        CurrentTicker = _config.Ticker[_currentTickerIndex];
        // The interval is set from the item being shown, so each message controls its own display
        // time; a Timer of 0 or less gives 5000 ms.
        _tickerTimer!.Interval = TimeSpan.FromMilliseconds(CurrentTicker.Timer > 0 ? CurrentTicker.Timer : 5000);
        TickerChanged?.Invoke(this, CurrentTicker);
    }

    /// <summary>
    /// This method is async void because timer ticks call it; BannerChanged fires only after any
    /// image download finishes.
    /// </summary>
    private async void ShowCurrentBanner()
    {
        if (_config?.Banners == null || _config.Banners.Count == 0) return;

        CurrentBanner = _config.Banners[_currentBannerIndex];
        _bannerTimer!.Interval = TimeSpan.FromMilliseconds(CurrentBanner.Timer > 0 ? CurrentBanner.Timer : 5000);

        // Load image from cache or download
        byte[]? imageData = null;
        if (!string.IsNullOrEmpty(CurrentBanner.Url))
        {
            if (_bannerCache.TryGetValue(CurrentBanner.Url, out var cached))
            {
                imageData = cached;
            }
            else
            {
                // On a cache miss the image is downloaded and cached; if that fails, imageData
                // stays null.
                imageData = await LoadBannerImageAsync(CurrentBanner.Url);
            }
        }
        CurrentBannerImage = imageData;

        // Raised even without image data, so listeners must handle a banner whose image is null.
        BannerChanged?.Invoke(this, new BannerChangedEventArgs
        {
            Banner = CurrentBanner,
            ImageData = imageData
        });
    }
}
