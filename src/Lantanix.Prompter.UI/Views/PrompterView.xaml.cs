/*
 * Shows a scaled-down live preview of the prompter script and keeps it moving in step with the
 * bound PrompterViewModel. RenderPreview rebuilds one TextBlock per non-empty line on
 * ScrollPreviewCanvas when text or styling changes or the canvas resizes, and writes TotalHeight
 * and BlockOffsets back to the view model in full-size pixels. Each display frame, OnRendering
 * advances the scroll while running and copies the scaled text offset into PreviewTransform.Y. The
 * other handlers forward editor search, file drops and keyboard shortcuts to view model commands.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Lantanix.Prompter.Core.Enums;
using Lantanix.Prompter.UI.ViewModels;

namespace Lantanix.Prompter.UI.Views;

/// <summary>
/// Code-behind for PrompterView.
/// Handles rendering at display refresh rate for smooth scrolling.
/// </summary>
public partial class PrompterView : UserControl
{
    /// <summary>
    /// Gate for OnRendering: set in OnLoaded and cleared in OnUnloaded, so a frame callback
    /// arriving while the control is not loaded does nothing.
    /// </summary>
    private bool _isRendering;

    public PrompterView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // PropertyChanged and SearchPositionChanged are wired per view model in
        // OnDataContextChanged, while Loaded and Unloaded manage the per-frame hook and canvas
        // size tracking.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PrompterViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            oldVm.SearchPositionChanged -= OnSearchPositionChanged;
        }

        if (e.NewValue is PrompterViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            newVm.SearchPositionChanged += OnSearchPositionChanged;
            // Renders straight away so a newly assigned script appears; before layout the canvas
            // sizes are zero and RenderPreview falls back to a 400 by 200 preview.
            RenderPreview();
        }
    }

    private void OnSearchPositionChanged(object sender, int position)
    {
        if (MainTextBox == null) return;
        
        // Highlights the found text in the input box
        _ = MainTextBox.Focus();
        MainTextBox.CaretIndex = position;
        // Selection length is the current search query's length, or 0 when there is no view model
        // or query, which leaves only a caret at the match.
        MainTextBox.Select(position, (DataContext as PrompterViewModel)?.SearchQuery?.Length ?? 0);
        
        var rect = MainTextBox.GetRectFromCharacterIndex(position);
        if (!rect.IsEmpty)
        {
            // Attempt to scroll the TextBox to make it visible (important for long documents)
            var scrollViewer = FindScrollViewer(MainTextBox);
            // Shifts by the match's distance from the top of the text box minus half the viewport,
            // centring it: a match 300 px down in a 400 px viewport at offset 500 gives 500 + 300
            // - 200 = 600.
            scrollViewer?.ScrollToVerticalOffset(scrollViewer.VerticalOffset + rect.Top - (scrollViewer.ViewportHeight / 2));
        }
    }

    /// <summary>
    /// Depth-first search that returns depObj itself if it is a ScrollViewer, otherwise the first
    /// one among its descendants in child order, or null if there is none.
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject depObj)
    {
        if (depObj is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            var result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrompterViewModel vm)
        {
            // OnDataContextChanged may have subscribed already: keep a single subscription.
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }

        PreviewCanvas.SizeChanged += OnPreviewCanvasSizeChanged;
        CompositionTarget.Rendering += OnRendering;

        _isRendering = true;

        // Deferred initial render after layout determines PreviewCanvas.ActualWidth/ActualHeight
        _ = Dispatcher.BeginInvoke(new Action(RenderPreview),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnPreviewCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderPreview();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrompterViewModel vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        PreviewCanvas.SizeChanged -= OnPreviewCanvasSizeChanged;
        CompositionTarget.Rendering -= OnRendering;
        _isRendering = false;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only content and styling properties trigger a rebuild; the scroll offset is read every
        // frame in OnRendering rather than through this handler.
        if (e.PropertyName == nameof(PrompterViewModel.RawText) ||
            e.PropertyName == nameof(PrompterViewModel.FontFamily) ||
            e.PropertyName == nameof(PrompterViewModel.TextColor) ||
            e.PropertyName == nameof(PrompterViewModel.IsBold) ||
            e.PropertyName == nameof(PrompterViewModel.LinesCount) ||
            e.PropertyName == nameof(PrompterViewModel.BlockSeparator))
        {
            RenderPreview();
        }
    }

    /// <summary>
    /// Called every frame at display refresh rate.
    /// Updates scroll position and applies transform.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_isRendering) return;
        if (DataContext is not PrompterViewModel vm) return;

        // Update scroll position
        if (vm.State == ScrollState.Running)
        {
            // The scroll only advances while Running, but the transform below is applied on every
            // frame in any state.
            vm.UpdateScroll();
        }

        // Scale offset: Canvas height vs Window height
        var scale = GetPreviewScale(vm);

        // Apply transform directly (this is the performance-critical path)
        var yOffset = vm.GetTextYOffset() * scale;
        PreviewTransform.Y = yOffset;
    }

    private double GetPreviewScale(PrompterViewModel vm)
    {
        // For a proper preview, we scale the viewport height to a small preview height
        var previewHeight = PreviewCanvas.ActualHeight;
        // Uses the same fallbacks as RenderPreview (200 preview height, 1080 viewport height) so
        // the transform scale matches the scale the blocks were built with, e.g. 200 / 1080 ≈
        // 0.185.
        if (previewHeight <= 0) previewHeight = 200;
        var realHeight = vm.ViewportHeight > 0 ? vm.ViewportHeight : 1080;
        return previewHeight / realHeight;
    }

    /// <summary>
    /// Renders the preview text. Called only when content or layout changes.
    /// </summary>
    private void RenderPreview()
    {
        // Clear previous
        ScrollPreviewCanvas.Children.Clear();

        var vm = DataContext as PrompterViewModel;
        if (vm == null) return;
        // Empty or whitespace-only text leaves the canvas cleared and returns before TotalHeight
        // and BlockOffsets are written, so the view model keeps its previous values.
        if (string.IsNullOrWhiteSpace(vm.RawText)) return;

        var previewWidth = PreviewCanvas.ActualWidth;
        var previewHeight = PreviewCanvas.ActualHeight;

        if (previewHeight <= 0) previewHeight = 200;
        if (previewWidth <= 0) previewWidth = 400;

        var realHeight = vm.ViewportHeight > 0 ? vm.ViewportHeight : 1080;
        var scale = previewHeight / realHeight;
        // Without a known viewport width, the preview width is scaled up to full-size pixels: 400
        // px at scale 200 / 1080 gives 2160.
        var realWidth = vm.ViewportWidth > 0 ? vm.ViewportWidth : (scale > 0 ? previewWidth / scale : 1920);

        // Layout is done in full-size pixels: each of LinesCount lines gets realHeight /
        // LinesCount and the font is 80 % of that, e.g. 1080 / 6 = 180 px lines with a 144 px
        // font, drawn at 144 × scale.
        var fontSize = (realHeight / vm.LinesCount) * 0.8;
        var lineHeight = realHeight / vm.LinesCount;
        var totalHeight = 0.0;

        // Build text blocks
        var blocks = vm.RawText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines, so each block is
        // one non-empty line; a null separator falls back to four asterisks, and both it and each
        // line are trimmed before comparing.
        var separator = (vm.BlockSeparator ?? "****").Trim();

        // Section start positions in full-size pixels: 0 for the top, plus the running height just
        // after each separator line.
        var offsets = new System.Collections.Generic.List<double> { 0.0 };

        var brushConverter = new BrushConverter();
        var textBrush = (Brush?)brushConverter.ConvertFromString(vm.TextColor) ?? Brushes.White;

        foreach (var block in blocks)
        {
            // Exact equality check against the separator
            if (block.Trim() == separator)
            {
                // Separator
                var sepBlock = new TextBlock
                {
                    Text = block,
                    Foreground = textBrush,
                    FontSize = fontSize * scale,
                    FontFamily = new FontFamily(vm.FontFamily),
                    FontWeight = vm.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Width = (realWidth - 100) * scale
                };
                // Measured at the scaled width with unbounded height so wrapping counts, then
                // divided by scale back to full-size pixels.
                sepBlock.Measure(new Size(sepBlock.Width, double.PositiveInfinity));
                var height = sepBlock.DesiredSize.Height;
                var separatorRealHeight = scale > 0 ? height / scale : height;

                Canvas.SetLeft(sepBlock, 10);
                Canvas.SetTop(sepBlock, totalHeight * scale);
                _ = ScrollPreviewCanvas.Children.Add(sepBlock);

                // Every block advances by at least one lineHeight, even if it renders shorter; the
                // position after a separator is recorded as a section start.
                totalHeight += Math.Max(lineHeight, separatorRealHeight);
                offsets.Add(totalHeight);
            }
            else
            {
                // Normal text — measure at actual scale to get real rendered height
                var tb = new TextBlock
                {
                    Text = block,
                    Foreground = textBrush,
                    FontSize = fontSize * scale,
                    FontFamily = new FontFamily(vm.FontFamily),
                    FontWeight = vm.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Width = (realWidth - 100) * scale
                };
                tb.Measure(new Size(tb.Width, double.PositiveInfinity));
                var measuredHeight = tb.DesiredSize.Height;
                // Convert back to real-world pixels so totalHeight matches GetTextYOffset() coordinate space
                var blockRealHeight = scale > 0 ? measuredHeight / scale : measuredHeight;

                Canvas.SetLeft(tb, 10);
                Canvas.SetTop(tb, totalHeight * scale);
                _ = ScrollPreviewCanvas.Children.Add(tb);

                totalHeight += Math.Max(lineHeight, blockRealHeight);
            }
        }

        vm.TotalHeight = totalHeight;
        // Both values are in full-size pixels, the coordinate space of GetTextYOffset, which
        // OnRendering scales back down.
        vm.BlockOffsets = offsets.ToArray();
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        // Block drag and drop while prompting is active
        if (DataContext is PrompterViewModel viewModel && viewModel.IsRunning)
        {
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (DataContext is PrompterViewModel vm)
            {
                vm.HandleFileDrop(files);
            }
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Block drag and drop while prompting is active
        if (DataContext is PrompterViewModel viewModel && viewModel.IsRunning)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void MainTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (DataContext is PrompterViewModel vm)
            {
                vm.ToggleSearchCommand.Execute(null);
                // IsSearchVisible is read after the toggle, so focus moves to the search box only
                // when this press opened it.
                if (vm.IsSearchVisible)
                {
                    // Delay focus until the Visibility transition completes
                    _ = Dispatcher.BeginInvoke(new Action(() => 
                    {
                        SearchTextBox?.Focus();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape is left unhandled when the search bar is hidden, so it still reaches other
            // handlers.
            if (DataContext is PrompterViewModel vm && vm.IsSearchVisible)
            {
                vm.ToggleSearchCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void RecentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is PrompterViewModel vm)
        {
            if (e.Key == Key.Return)
            {
                // Shift+Enter searches backward, plain Enter forward.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    vm.FindPreviousCommand.Execute(null);
                }
                else
                {
                    vm.FindNextCommand.Execute(null);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                vm.ToggleSearchCommand.Execute(null);
                MainTextBox?.Focus();
                e.Handled = true;
            }
        }
    }
}
