/*
 * Shows a sponsor banner image and a colored ticker line fed by an IAdvertisingService, and opens
 * their links in the default browser when clicked. The service is fetched from ServiceLocator on
 * load. Its current ticker and banner are drawn at once, and later changes arrive through its
 * events. Those events are marshalled onto the UI thread before UpdateTicker or UpdateBanner touch
 * the controls. The latest links are kept in fields for the click handlers, and the subscriptions
 * are removed on unload so a service that outlives the panel stops calling into it.
 */
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.Core.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Lantanix.Prompter.UI.Services;

namespace Lantanix.Prompter.UI.Views.Controls;

/// <summary>
/// Displays the advertising ticker text, banner image, and meeting invitation panel.
/// </summary>
public partial class AdvertisingPanel : UserControl
{
    /// <summary>
    /// Null until OnLoaded runs, and stays null if ServiceLocator has no advertising service; the
    /// panel then keeps its placeholder text and default colors.
    /// </summary>
    private IAdvertisingService? _advertisingService;
    /// <summary>
    /// Links of the ticker and banner on screen, replaced on every update and read only by the
    /// click handlers through OpenUrl.
    /// </summary>
    private string? _currentTickerHref;
    private string? _currentBannerHref;

    /// <summary>
    /// Bindable properties for visibility of panels
    /// </summary>
    public static readonly DependencyProperty ShowBannerProperty =
        DependencyProperty.Register(nameof(ShowBanner), typeof(bool), typeof(AdvertisingPanel),
            new PropertyMetadata(true));

    /// <summary>
    /// Both flags default to true; the XAML binds each border's Visibility to them, so false
    /// collapses that part while updates keep arriving.
    /// </summary>
    public static readonly DependencyProperty ShowTickerProperty =
        DependencyProperty.Register(nameof(ShowTicker), typeof(bool), typeof(AdvertisingPanel),
            new PropertyMetadata(true));

    public bool ShowBanner
    {
        get => (bool)GetValue(ShowBannerProperty);
        set => SetValue(ShowBannerProperty, value);
    }

    public bool ShowTicker
    {
        get => (bool)GetValue(ShowTickerProperty);
        set => SetValue(ShowTickerProperty, value);
    }

    public AdvertisingPanel()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _advertisingService = ServiceLocator.GetService<IAdvertisingService>();

        if (_advertisingService != null)
        {
            _advertisingService.TickerChanged += OnTickerChanged;
            _advertisingService.BannerChanged += OnBannerChanged;
            _advertisingService.ConfigLoaded += OnConfigLoaded;

            // Update display immediately if configuration is available
            if (_advertisingService.CurrentTicker != null)
            {
                UpdateTicker(_advertisingService.CurrentTicker);
            }

            // This is gated on the image bytes, so a banner item without an image is not applied
            // here and its link stays unset until BannerChanged fires.
            if (_advertisingService.CurrentBannerImage != null)
            {
                UpdateBanner(_advertisingService.CurrentBanner, _advertisingService.CurrentBannerImage);
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_advertisingService != null)
        {
            _advertisingService.TickerChanged -= OnTickerChanged;
            _advertisingService.BannerChanged -= OnBannerChanged;
            _advertisingService.ConfigLoaded -= OnConfigLoaded;
        }
    }

    private void OnConfigLoaded(object? sender, EventArgs e)
    {
        // Only the ticker is refreshed here; the banner changes solely through BannerChanged.
        // Dispatcher.Invoke runs the update synchronously on the UI thread, because WPF controls
        // throw when touched from another thread.
        Dispatcher.Invoke(() =>
        {
            if (_advertisingService?.CurrentTicker != null)
            {
                UpdateTicker(_advertisingService.CurrentTicker);
            }
        });
    }

    private void OnTickerChanged(object? sender, TickerMessage ticker)
    {
        Dispatcher.Invoke(() => UpdateTicker(ticker));
    }

    private void OnBannerChanged(object? sender, BannerChangedEventArgs e)
    {
        Dispatcher.Invoke(() => UpdateBanner(e.Banner, e.ImageData));
    }

    private void UpdateTicker(TickerMessage ticker)
    {
        // Without a message, the text, link and colors stay as they were.
        if (ticker is null)
        {
            return;
        }

        TickerText.Text = ticker.Text ?? string.Empty;
        _currentTickerHref = ticker.Href;

        // Apply colors - strip # prefix if present to avoid double notation
        try
        {
            // TrimStart drops any leading '#', so 'FF0000' and '#FF0000' both become '#FF0000'.
            // Blank values fall back to a white background and black text, and eight digits keep
            // their alpha, so '80FF0000' is half-transparent red.
            var bgColorHex = string.IsNullOrWhiteSpace(ticker.Background) ? "FFFFFF" : ticker.Background.TrimStart('#');
            var textColorHex = string.IsNullOrWhiteSpace(ticker.TextColor) ? "000000" : ticker.TextColor.TrimStart('#');

            TickerBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString($"#{bgColorHex}"));

            TickerText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString($"#{textColorHex}"));
        }
        catch
        {
            // Keep default colors if invalid
            TickerBorder.Background = System.Windows.Media.Brushes.White;
            // Both brushes are reset together, so one unparsable color discards a valid one too: a
            // valid background with text color 'zz' ends up black on white.
            TickerText.Foreground = System.Windows.Media.Brushes.Black;
        }
    }

    private void UpdateBanner(BannerItem? banner, byte[]? imageData)
    {
        // The link is taken even when the image then fails to decode, so a click on the
        // placeholder still opens it; a null banner clears the link.
        _currentBannerHref = banner?.Href;

        if (imageData != null && imageData.Length > 0)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // afterwards. Freeze makes the bitmap read-only and usable from any thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(imageData);
                bitmap.EndInit();
                bitmap.Freeze();

                BannerImage.Source = bitmap;
                BannerPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Undecodable bytes show the placeholder instead of keeping the previous image.
                BannerImage.Source = null;
                BannerPlaceholder.Visibility = Visibility.Visible;
            }
        }
        else
        {
            BannerImage.Source = null;
            BannerPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private void Ticker_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenUrl(_currentTickerHref);
    }

    private void Banner_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenUrl(_currentBannerHref);
    }

    private void OpenUrl(string? url)
    {
        // A '/' link counts as no link, like null or blank.
        if (string.IsNullOrWhiteSpace(url) || url == "/")
        {
            return;
        }

        if (!Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            };
            // The shell opens the address with the default handler; a failure is only logged and
            // the user sees nothing.
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Advertising", "The advertised link could not be opened", ex);
        }
    }
}
