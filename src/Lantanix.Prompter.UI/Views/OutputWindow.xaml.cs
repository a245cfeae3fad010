/*
 * Renders the prompter script in a separate output window and scrolls it frame by frame.
 * RenderText rebuilds the canvas as one centred TextBlock per script line, then hands the prompter
 * the total text height and the offsets where blocks start. Each frame, OnRendering advances the
 * prompter when it is running and copies its offset into the canvas's TranslateTransform.
 * Subscriptions are attached on Loaded and detached on Unloaded, canvas size changes are passed to
 * the prompter as viewport dimensions, and window resizes re-fit the content to the chosen aspect
 * ratio.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.Core.Interfaces;
using Lantanix.Prompter.UI.ViewModels;

namespace Lantanix.Prompter.UI.Views
{
    public partial class OutputWindow : Window
    {
        private readonly OutputWindowViewModel _viewModel;
        /// <summary>
        /// Mirrors whether OnRendering is attached, so a frame callback arriving after Unloaded
        /// does nothing.
        /// </summary>
        private bool _isRendering;

        public OutputWindow(OutputWindowViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Here the aspect ratio is re-applied on each window resize, using whatever
            // AspectRatio the view model holds at that moment.
            SizeChanged += (_, _) => ApplyAspectRatio();
        }

        /// <summary>
        /// Auto fills the screen; a fixed ratio gives the content the largest centred box of
        /// that shape.
        /// </summary>
        private void ApplyAspectRatio()
        {
            if (Content is not FrameworkElement root) return;

            // Auto and any unlisted value map to 0, which restores automatic sizing below.
            double ratio = _viewModel.AspectRatio switch
            {
                AspectRatio.Ratio16x9 => 16.0 / 9.0,
                AspectRatio.Ratio4x3 => 4.0 / 3.0,
                AspectRatio.Ratio21x9 => 21.0 / 9.0,
                _ => 0
            };
            // The window's content presenter spans the client area, whatever the window chrome.
            var slot = VisualTreeHelper.GetParent(root) as FrameworkElement ?? this;
            if (ratio <= 0 || slot.ActualWidth <= 0 || slot.ActualHeight <= 0)
            {
                // NaN is WPF's Auto size, so the content fills its slot again; this also covers a
                // slot that has not yet been laid out.
                root.Width = root.Height = double.NaN;
                return;
            }

            // For 16:9 in a 1920x1200 slot, Width = min(1920, 1200*16/9 ≈ 2133) = 1920 and Height
            // = 1080; for 4:3 in 1920x1080, Width = min(1920, 1440) = 1440 and Height = 1080.
            root.Width = Math.Min(slot.ActualWidth, slot.ActualHeight * ratio);
            root.Height = root.Width / ratio;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.Prompter.PropertyChanged += OnPrompterPropertyChanged;
            PrompterCanvas.SizeChanged += OnCanvasSizeChanged;
            // CompositionTarget.Rendering is static and fires once per rendered frame, so it must
            // be detached again in OnUnloaded.
            CompositionTarget.Rendering += OnRendering;
            _isRendering = true;

            // The canvas has its actual size by Loaded, so the first render uses real dimensions
            // rather than the fallbacks.
            UpdateViewportHeight();
            RenderText();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.Prompter.PropertyChanged -= OnPrompterPropertyChanged;
            PrompterCanvas.SizeChanged -= OnCanvasSizeChanged;
            CompositionTarget.Rendering -= OnRendering;
            _isRendering = false;
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateViewportHeight();
            RenderText();
        }

        private void OnPrompterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only properties that change layout or appearance trigger a full rebuild; scroll
            // position is applied every frame instead.
            if (e.PropertyName == "RawText" ||
                e.PropertyName == "FontFamily" ||
                e.PropertyName == "TextColor" ||
                e.PropertyName == "IsBold" ||
                e.PropertyName == "LinesCount" ||
                e.PropertyName == "BlockSeparator")
            {
                RenderText();
            }
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (!_isRendering) return;

            var prompter = _viewModel.Prompter;

            // Only the running state advances the scroll, but the offset is applied in every state
            // so position changes made while paused or stopped still show.
            if (prompter.State == ScrollState.Running)
            {
                prompter.UpdateScroll();
            }

            double offset = prompter.GetTextYOffset();
            if (prompter.State == ScrollState.Stopped)
            {
                // When stopped, the text is pushed down past a top-aligned marker so the first
                // line is not hidden behind it.
                offset += StoppedTextTopInset();
            }

            if (ScrollCanvas.RenderTransform is TranslateTransform transform)
            {
                transform.Y = offset;
            }
        }

        private double StoppedTextTopInset()
        {
            // The inset applies only when LayoutGrid is visible, top-aligned and already measured.
            if (LayoutGrid.Visibility != Visibility.Visible ||
                LayoutGrid.VerticalAlignment != VerticalAlignment.Top)
            {
                return 0;
            }

            var markerHeight = LayoutGrid.ActualHeight;
            if (markerHeight <= 0)
            {
                return 0;
            }

            // Only half the bottom margin is added; for example, margins of 20 and 10 with a
            // height of 60 give 20 + 60 + 5 = 85.
            return LayoutGrid.Margin.Top + markerHeight + LayoutGrid.Margin.Bottom / 2.0;
        }

        private void UpdateViewportHeight()
        {
            // Only positive sizes are passed on, so a pass before layout cannot overwrite the
            // prompter's viewport with zero.
            if (PrompterCanvas.ActualHeight > 0)
            {
                _viewModel.Prompter.ViewportHeight = PrompterCanvas.ActualHeight;
            }
            if (PrompterCanvas.ActualWidth > 0)
            {
                _viewModel.Prompter.ViewportWidth = PrompterCanvas.ActualWidth;
            }
        }

        private void RenderText()
        {
            // Clearing comes first so that empty or whitespace-only text leaves a blank canvas.
            ScrollCanvas.Children.Clear();

            var prompter = _viewModel.Prompter;
            if (string.IsNullOrWhiteSpace(prompter.RawText)) return;

            // Fallback dimensions are used until the canvas has been laid out.
            double viewHeight = PrompterCanvas.ActualHeight > 0 ? PrompterCanvas.ActualHeight : 1080;
            double viewWidth = PrompterCanvas.ActualWidth > 0 ? PrompterCanvas.ActualWidth : 1920;

            // Calculate standard line height and font size based on LinesCount:
            // LinesCount = how many lines fit in the visible area at once.
            // Font size is deterministic and platform-independent — no WPF measurement needed.
            double lineHeight = viewHeight / prompter.LinesCount;
            // With a height of 1080 and LinesCount 10, each line is 108 high and the font size is
            // 86.4.
            double fontSize = lineHeight * 0.8;

            double currentY = 0;
            // Splitting on both CR and LF and dropping empty entries means CRLF pairs and blank
            // lines produce no rows at all.
            var scriptLines = prompter.RawText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A null separator defaults to "****", and both it and each line are trimmed before
            // comparison.
            string blockSep = (prompter.BlockSeparator ?? "****").Trim();

            var blockOffsetsList = new List<double>();
            // The first block always starts at offset 0.
            blockOffsetsList.Add(0);

            var converter = new BrushConverter();
            // A null conversion result falls back to white text.
            Brush textBrush = (Brush?)converter.ConvertFromString(prompter.TextColor) ?? Brushes.White;

            foreach (var textLine in scriptLines)
            {
                var uiTextBlock = new TextBlock
                {
                    Text = textLine,
                    Foreground = textBrush,
                    FontSize = fontSize,
                    FontFamily = new FontFamily(prompter.FontFamily),
                    FontWeight = prompter.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Width = viewWidth - 100,
                    TextAlignment = TextAlignment.Center
                };

                // Enough height for wrapped text without clipping
                uiTextBlock.Measure(new Size(uiTextBlock.Width, double.PositiveInfinity));

                // A left edge of 50 combined with a width of viewWidth - 100 leaves an equal 50 on
                // each side.
                Canvas.SetLeft(uiTextBlock, 50d);
                Canvas.SetTop(uiTextBlock, currentY);

                ScrollCanvas.Children.Add(uiTextBlock);

                // Each row takes at least one line height: with lineHeight 108, a row measuring
                // 100 advances 108, while one wrapping to 230 advances 230.
                currentY += Math.Max(lineHeight, uiTextBlock.DesiredSize.Height);

                if (textLine.Trim() == blockSep)
                {
                    // The offset is recorded after the separator row is added, so the next block
                    // begins just below the separator.
                    blockOffsetsList.Add(currentY);
                }
            }

            // The prompter uses these values for its scroll range and block positions.
            prompter.TotalHeight = currentY;
            prompter.BlockOffsets = blockOffsetsList.ToArray();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape minimises the output window instead of closing it, and marks the key
                // handled.
                WindowState = WindowState.Minimized;
                e.Handled = true;
            }
        }
    }
}
