/*
 * Builds the tab strip and keeps the line under it broken at the active tab, sends each
 * mouse-wheel event to the scrollable region under the cursor, zooms and pans the image preview
 * through one shared transform, and moves the window when its header background is dragged. The
 * tab methods redraw the whole strip from _tabs and _activeTab, so ActivateTab and CloseTab only
 * change those fields and then call RestoreTab or RebuildTabs. OnWindowWheel gets client
 * coordinates in physical pixels and converts them to layout units before hit-testing elements
 * against Root. Preview pan and window drag each keep a captured pointer in a field, and their
 * move and release handlers ignore any other pointer. A new preview pan can't start while one is
 * running. The last helpers enable the navigation buttons and colour the system title bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using ZenneDor.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    // ---- вкладки ----

    private void RebuildTabs()
    {
        // The old active element reference is dropped together with the children, since both are
        // rebuilt from _tabs below.
        TabStrip.Children.Clear();
        _activeTabElement = null;
        // Colour tags are read once and reused to work out the effective colour of every tab.
        var colorTags = _services.ColorTags.GetAll();
        double left = 0;

        for (int i = 0; i < _tabs.Count; i++)
        {
            // The loop counter is copied because the close and tap lambdas would otherwise all
            // capture the shared i and see _tabs.Count after the loop.
            int idx = i;
            string tabPath = _tabs[i].Path;
            string? tabColor = tabPath == "fm://computer" ? null : ColorTagService.EffectiveColor(tabPath, colorTags);
            var brush = new SolidColorBrush(XamlHelper.ColorFromHex(tabColor ?? "#E6E3F1"));
            // With the trailing separator trimmed, GetFileName returns the last folder of C:\Data\
            // ; for a drive root such as C:\ it stays empty, so the full path is shown.
            string trimmedPath = Path.TrimEndingDirectorySeparator(tabPath);
            string name = tabPath == "fm://computer" ? "Этот компьютер"
                : string.IsNullOrEmpty(Path.GetFileName(trimmedPath)) ? tabPath : Path.GetFileName(trimmedPath);
            bool active = i == _activeTab;

            // The right margin of PreviewRailWidth is part of DesiredSize after Measure, so every
            // tab is widened by it.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, PreviewRailWidth, 0)
            };
            content.Children.Add(new TextBlock
            {
                Text = name, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = brush, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (_tabs[i].HasFilters)
            {
                content.Children.Add(new FontIcon
                {
                    Glyph = "\uE721", FontSize = 12, Foreground = brush,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // The close button only appears when there are at least two tabs, which matches
            // CloseTab refusing to remove the last one.
            if (_tabs.Count > 1)
            {
                var closeBtn = new Button
                {
                    Content = "✕",
                    Style = (Style)Application.Current.Resources["ZennedorTextButton"],
                    MinWidth = 22, MinHeight = 22, FontSize = 10, Padding = new Thickness(2)
                };
                ToolTipService.SetToolTip(closeBtn, "Закрыть вкладку");
                closeBtn.Click += (_, _) => CloseTab(idx);
                content.Children.Add(closeBtn);
            }

            // Measuring with unlimited width gives the label's natural width including margins,
            // and a tab is never narrower than 120: a desired 90 gives 120, a desired 200 gives
            // 200.
            content.Measure(new Size(double.PositiveInfinity, 40));
            double tabWidth = Math.Max(120, content.DesiredSize.Width);
            // The open outline goes up the left edge, rounds the top-left corner over 10 units,
            // runs along the top, curves, and then slants down to the bottom right; for width 120
            // the top ends at 91, the curve at (102,9) and the slant at (119,39).
            var outline = new PathFigure { StartPoint = new Point(1, 39) };
            outline.Segments.Add(new LineSegment { Point = new Point(1, 11) });
            outline.Segments.Add(new QuadraticBezierSegment { Point1 = new Point(1, 1), Point2 = new Point(11, 1) });
            outline.Segments.Add(new LineSegment { Point = new Point(tabWidth - 29, 1) });
            outline.Segments.Add(new QuadraticBezierSegment
            {
                Point1 = new Point(tabWidth - 22, 1),
                Point2 = new Point(tabWidth - 18, 9)
            });
            outline.Segments.Add(new LineSegment { Point = new Point(tabWidth - 1, 39) });
            var geometry = new PathGeometry();
            geometry.Figures.Add(outline);
            var shape = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry, Stroke = brush, StrokeThickness = 1,
                Fill = (Brush)Application.Current.Resources["ZennedorBorderBrush"]
            };

            // Tabs are placed by their left margin inside one Grid rather than stacked, which lets
            // them overlap; Tag keeps the tab index.
            var button = new Grid
            {
                Width = tabWidth, Height = 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(left, 0, 0, 0), Tag = idx
            };
            button.Children.Add(shape);
            button.Children.Add(content);
            ToolTipService.SetToolTip(button, tabPath);

            var idleFill = shape.Fill;
            // The hover fill only changes inactive tabs, and exit restores the fill captured when
            // the tab was built.
            button.PointerEntered += (_, _) => { if (!active) shape.Fill = (Brush)Application.Current.Resources["ZennedorAccentBrush"]; };
            button.PointerExited += (_, _) => shape.Fill = idleFill;
            button.Tapped += (_, _) => ActivateTab(idx);

            if (active)
            {
                _activeTabElement = button;
                TabLineLeft.Background = TabLineRight.Background = brush;
            }

            // Each tab is inserted at the front, so an earlier tab is drawn above the next one and
            // its slanted right edge covers that tab's overlapping left part.
            TabStrip.Children.Insert(0, button);
            // The next tab starts 20 units before this one ends: with tabs 120 and 150 wide, the
            // second starts at 100 and left becomes 230.
            left += tabWidth - 20;
        }
        // Moving the active tab to the end of the children draws it above both neighbours.
        if (_activeTabElement != null)
        {
            TabStrip.Children.Remove(_activeTabElement);
            TabStrip.Children.Add(_activeTabElement);
        }
        // left has 20 subtracted once per tab, so adding 20 gives the right edge of the last tab:
        // 230 + 20 = 250 = 100 + 150.
        TabStrip.Width = _tabs.Count == 0 ? 0 : left + 20;
        // Ширину этикетки вкладки знает только layout: до его прохода полоска под вкладкой рисуется
        // с неактуальной геометрией, поэтому она пересчитывается после него.
        DispatcherQueue.TryEnqueue(UpdateTabLine);
    }

    /// <summary>
    /// The gap in the line depends on the rail width and on the scroll offset, so both events
    /// recompute it.
    /// </summary>
    private void OnTabRailSizeChanged(object sender, SizeChangedEventArgs e) => UpdateTabLine();

    private void OnTabScrollChanged(object sender, ScrollViewerViewChangedEventArgs e) => UpdateTabLine();

    // Линия под вкладками — отдельный слой, а не часть вкладки: иначе она уезжала бы
    // со вкладкой при прокрутке полосы. Разрыв строится по активной вкладке.
    private void UpdateTabLine()
    {
        // Without an active tab element or a line element there is nothing to position.
        if (_activeTabElement == null || TabLineLeft == null)
            return;
        double width = TabRail.ActualWidth;
        // gapLeft is the active tab's left edge in rail coordinates: rail 800, margin 300, offset
        // 100 and tab width 150 give 200, a left line of 201 and a right line of 451; clamping
        // keeps both in range when the tab scrolls out of view.
        double gapLeft = _activeTabElement.Margin.Left - TabScroller.HorizontalOffset;
        TabLineLeft.Width = Math.Clamp(gapLeft + 1, 0, width);
        TabLineRight.Width = Math.Clamp(width - gapLeft - _activeTabElement.Width + 1, 0, width);
    }

    private void ActivateTab(int index)
    {
        // Filters are saved before _activeTab changes so they stay with the tab being left.
        if (index == _activeTab || index < 0 || index >= _tabs.Count) return;
        SaveTabFilters();
        _activeTab = index;
        RestoreTab();
    }

    private void CloseTab(int index)
    {
        if (_tabs.Count <= 1) return;
        SaveTabFilters();
        // Index fix-up: closing tab 1 while tab 3 is active makes 2 active; closing the active
        // last tab 4 of 5 gives 3; closing an active middle tab keeps the index, which now points
        // to the following tab.
        bool wasActive = index == _activeTab;
        _tabs[index].SimilarityJob?.Cancel();
        _tabs.RemoveAt(index);
        if (index < _activeTab) _activeTab--;
        else if (_activeTab >= _tabs.Count) _activeTab = _tabs.Count - 1;
        // Only a change of the active tab calls RestoreTab; otherwise just the strip is redrawn.
        if (wasActive) RestoreTab(); else RebuildTabs();
    }

    private void OnAddTab(object sender, RoutedEventArgs e) => OpenFolderTab(_vm.CurrentPath);

    // ---- колёсико: маршрутизация по позиции курсора ----

    private bool OnWindowWheel(double clientX, double clientY, int delta)
    {
        // Returning true marks the wheel event as handled. Offsets move by minus delta, so a
        // positive delta scrolls up or left.
        if (delta == 0 || Root.XamlRoot == null) return false;
        // Client coordinates are in physical pixels: at scale 1.5 the point (300,150) becomes
        // (200,100) in layout units.
        double dpi = Root.XamlRoot.RasterizationScale;
        var point = new Point(clientX / dpi, clientY / dpi);
        // With settings open, every wheel event is consumed, even outside both scrollers.
        if (_settingsOpen)
        {
            // Настройки: левый навигационный список — свой ScrollViewer, иначе колёсико уходит панели содержимого.
            ScrollViewer? target = _settingsNavigation != null && ContainsPoint(_settingsNavigation, point)
                ? FindDescendant<ScrollViewer>(_settingsNavigation) : _settingsScroll;
            if (target != null && ContainsPoint(target, point))
                target.ChangeView(null, Math.Clamp(target.VerticalOffset - delta, 0, target.ScrollableHeight), null, true);
            return true;
        }
        // While the rename panel is open it takes the wheel wherever the cursor is.
        if (_renamePanelScroll != null)
        {
            // Панель массового переименования прокручивается целиком.
            _renamePanelScroll.ChangeView(null,
                Math.Clamp(_renamePanelScroll.VerticalOffset - delta, 0, _renamePanelScroll.ScrollableHeight),
                null, true);
            return true;
        }

        TraceWheel($"position={point.X:F1},{point.Y:F1}, dpi={dpi:F2}, previewLeft={PreviewPane.TransformToVisual(Root).TransformPoint(new Point(0, 0)).X:F1}");

        if (ContainsPoint(FileArea, point))
        {
            // The ScrollViewer sits inside the template of whichever file view is visible. The
            // event counts as handled even if none is found.
            var filesRoot = FileGrid.Visibility == Visibility.Visible ? (ListViewBase)FileGrid : FileList;
            var scroll = FindDescendant<ScrollViewer>(filesRoot);
            if (scroll == null) { App.Log("wheel files: ScrollViewer not found"); return true; }
            double before = scroll.VerticalOffset;
            // Example: offset 50 and delta 120 give -70, clamped to 0.
            double target = Math.Clamp(before - delta, 0, scroll.ScrollableHeight);
            bool accepted = scroll.ChangeView(null, target, null, disableAnimation: true);
            TraceWheel($"files: delta={delta}, offset={before:F1}, target={target:F1}, max={scroll.ScrollableHeight:F1}, accepted={accepted}");
            return true;
        }

        if (ContainsPoint(PreviewPane, point))
        {
            // The wheel over the preview menu is swallowed and does nothing.
            if (ContainsPoint(PreviewMenu, point)) return true;
            if (ContainsPoint(ModelViewport, point))
            {
                var trSm = ModelViewport.TransformToVisual(Root);
                var originSm = trSm.TransformPoint(new Point(0, 0));
                // The position is sent as a fraction of the viewport: an x 100 units in on a
                // 400-wide view gives 0.25. Math.Max(1, …) avoids dividing by zero when the view
                // has no size.
                SendModelMessage(new
                {
                    type = "wheel",
                    x = (point.X - originSm.X) / Math.Max(1, ModelViewport.ActualWidth),
                    y = (point.Y - originSm.Y) / Math.Max(1, ModelViewport.ActualHeight),
                    delta
                });
                return true;
            }

            // The zoom anchor is relative to PreviewScroll's top-left corner. Without an image the
            // event is still consumed.
            if (ContainsPoint(PreviewScroll, point) && PreviewImage.Source != null)
            {
                var tr = PreviewScroll.TransformToVisual(Root);
                var origin = tr.TransformPoint(new Point(0, 0));
                ZoomPreview(delta, new Point(point.X - origin.X, point.Y - origin.Y));
            }
            TraceWheel($"preview: delta={delta}");
            return true;
        }

        if (ContainsPoint(TabScroller, point))
        {
            // A vertical wheel over the tab strip scrolls it horizontally.
            TabScroller.ChangeView(Math.Clamp(TabScroller.HorizontalOffset - delta, 0, TabScroller.ScrollableWidth), null, null, true);
            return true;
        }

        if (ContainsPoint(SidebarList, point))
        {
            var scroll = FindDescendant<ScrollViewer>(SidebarList);
            // Unlike the file area, a sidebar without a ScrollViewer leaves the event unhandled.
            if (scroll == null) return false;
            scroll.ChangeView(null, Math.Clamp(scroll.VerticalOffset - delta, 0, scroll.ScrollableHeight), null, true);
            return true;
        }
        return false;
    }

    private void TraceWheel(string message)
    {
        // Only the first 240 messages are logged, but the counter keeps rising after that.
        if (_wheelTraceCount++ < 240)
            App.Log($"wheel {message}");
    }

    private bool ContainsPoint(FrameworkElement element, Point point)
    {
        // Bounds are taken in Root coordinates; only this element's own Visibility is checked, not
        // its ancestors'.
        var transform = element.TransformToVisual(Root);
        var bounds = transform.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return element.Visibility == Visibility.Visible && bounds.Contains(point);
    }

    private void ZoomPreview(int delta, Point point)
    {
        if (PreviewImage.Source == null) return;
        _viewActualSize = true;
        double scale = PreviewTransform.ScaleX;
        // fitScale shows the whole image. The zoom range is min(fit, 1) to max(fit, 20), and each
        // 120 of delta multiplies by 1.15: scale 1 with delta -240 gives about 0.756, unless the
        // floor is higher.
        double fitScale = Math.Min(PreviewScroll.ActualWidth / PreviewImage.Width, PreviewScroll.ActualHeight / PreviewImage.Height);
        double next = Math.Clamp(scale * Math.Pow(1.15, delta / 120.0), Math.Min(fitScale, 1), Math.Max(fitScale, 20));
        // The new translation is computed from the old scale before ScaleX is overwritten.
        double x = PreviewZoom.AnchorOffset(point.X, PreviewTransform.TranslateX, scale, next);
        double y = PreviewZoom.AnchorOffset(point.Y, PreviewTransform.TranslateY, scale, next);
        PreviewTransform.TranslateX = x;
        PreviewTransform.TranslateY = y;
        PreviewTransform.ScaleX = PreviewTransform.ScaleY = next;
        UpdatePrintLabels();
    }

    private void OnPreviewPressed(object sender, PointerRoutedEventArgs e)
    {
        // Pan — средней кнопкой всегда, левой — только когда изображение не помещается в область.
        var point = e.GetCurrentPoint(PreviewScroll);
        bool middle = point.Properties.IsMiddleButtonPressed;
        bool left = point.Properties.IsLeftButtonPressed;
        // A pan already running, a missing image or no left or middle button ends the press here.
        if (_panPointer != null || PreviewImage.Source == null || (!middle && !left)) return;
        // The left button only pans when CanPan allows it for the current size and scale; the
        // middle button skips this check.
        if (!middle && !PreviewZoom.CanPan(PreviewImage.Width, PreviewImage.Height, PreviewTransform.ScaleX,
                PreviewScroll.ActualWidth, PreviewScroll.ActualHeight)) return;
        // If capture fails no pan state is stored, so move events keep being ignored.
        if (!PreviewScroll.CapturePointer(e.Pointer)) return;
        _panPointer = e.Pointer;
        // The pan ends as soon as the button that started it is no longer reported pressed in a
        // move.
        _panWithLeft = !middle;
        _panStart = point.Position;
        _panOffset = new Point(PreviewTransform.TranslateX, PreviewTransform.TranslateY);
        PreviewScroll.SetCursor(InputSystemCursorShape.Hand);
        e.Handled = true;
    }

    private void OnPreviewMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_panPointer?.PointerId != e.Pointer.PointerId) return;
        var point = e.GetCurrentPoint(PreviewScroll);
        if (_panWithLeft ? !point.Properties.IsLeftButtonPressed : !point.Properties.IsMiddleButtonPressed)
        {
            StopPreviewPan();
            return;
        }
        _viewActualSize = true;
        // The offset is recomputed from the press point each time, so errors don't add up: start
        // (100,100), offset (-50,0) and current (130,90) give (-20,-10).
        PreviewTransform.TranslateX = _panOffset.X + point.Position.X - _panStart.X;
        PreviewTransform.TranslateY = _panOffset.Y + point.Position.Y - _panStart.Y;
        UpdatePrintLabels();
        e.Handled = true;
    }

    private void OnPreviewReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_panPointer?.PointerId == e.Pointer.PointerId) StopPreviewPan();
    }

    private void StopPreviewPan()
    {
        // The field is cleared before capture is released, and the cursor is reset even if no pan
        // was active.
        var pointer = _panPointer;
        _panPointer = null;
        _panWithLeft = false;
        if (pointer != null) PreviewScroll.ReleasePointerCapture(pointer);
        PreviewScroll.SetCursor(InputSystemCursorShape.Arrow);
    }

    // ---- перетаскивание окна за пустой фон шапки: перемещение по экранным координатам курсора ----

    private void OnBackgroundPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!e.GetCurrentPoint(Root).Properties.IsLeftButtonPressed || !IsHeaderBackground(e)) return;
        // The drag start and the window position are both screen coordinates, so later moves are
        // plain differences.
        if (!WindowMouseInput.TryGetDragPosition(out _dragStart)) return;
        _windowStart = AppWindow.Position;
        // Захват пойнтера обязателен: без него перемещение рвется, как только курсор уйдет с Root.
        if (!Root.CapturePointer(e.Pointer)) return;
        _dragPointer = e.Pointer;
        e.Handled = true;
    }

    // Перетаскивание — только за пустой фон шапки: ни над одной интерактивной областью
    // (вкладки, кнопки, тексты, изображения).
    private bool IsHeaderBackground(PointerRoutedEventArgs e)
    {
        // Only the top 60 layout units count as header.
        if (e.GetCurrentPoint(Root).Position.Y > 60) return false;
        // Открытое всплывающее окно (кроме тултипа) — обычный клик без перетаскивания.
        bool tooltipOpen = VisualTreeHelper.GetOpenPopupsForXamlRoot(Root.XamlRoot)
            .Any(p => p.Child is not ToolTip);
        if (tooltipOpen) return false;
        DependencyObject? o = e.OriginalSource as DependencyObject;
        // The walk goes from the hit element up to Root; the tab strip, any Image or TextBlock, or
        // any Control other than a list or ScrollViewer rules out a drag.
        for (; o != null && o != Root; o = VisualTreeHelper.GetParent(o))
        {
            bool interactive = o == TabStrip || o is Image or TextBlock;
            if (interactive || o is Control control
                && control is not (ListViewBase or ScrollViewer))
                return false;
        }
        // A source outside Root's tree never reaches Root and gives false.
        return o == Root;
    }

    private void OnBackgroundMoved(object sender, PointerRoutedEventArgs e)
    {
        // The cursor shape is updated on every move, dragging or not; _headerCursor keeps it from
        // being set again when nothing changed.
        bool headerHit = _dragPointer != null || IsHeaderBackground(e);
        if (headerHit != _headerCursor)
        {
            _headerCursor = headerHit;
            Root.SetCursor(headerHit ? InputSystemCursorShape.SizeAll : InputSystemCursorShape.Arrow);
        }
        if (_dragPointer?.PointerId != e.Pointer.PointerId) return;
        // A released left button or a missing screen position ends the drag.
        if (!e.GetCurrentPoint(Root).Properties.IsLeftButtonPressed || !WindowMouseInput.TryGetDragPosition(out var current))
        {
            StopWindowDrag();
            return;
        }
        int deltaX = current.X - _dragStart.X;
        int deltaY = current.Y - _dragStart.Y;
        // Under 4 pixels on both axes is ignored: from (500,300), (502,303) does nothing, while
        // (510,300) moves the window 10 right.
        if (Math.Abs(deltaX) < 4 && Math.Abs(deltaY) < 4) return;
        AppWindow.Move(new PointInt32(_windowStart.X + deltaX, _windowStart.Y + deltaY));
        e.Handled = true;
    }

    private void OnBackgroundReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_dragPointer?.PointerId == e.Pointer.PointerId) StopWindowDrag();
    }

    private void StopWindowDrag()
    {
        var pointer = _dragPointer;
        _dragPointer = null;
        if (pointer != null) Root.ReleasePointerCapture(pointer);
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : class
    {
        // Breadth-first search: the root itself is tested first, the match nearest the top wins,
        // and null comes back if none exists.
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is T match) return match;
            int count = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        return null;
    }

    /// <summary>
    /// Walks up the visual tree from the node itself; null comes back if no ancestor is a T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : class
    {
        for (; node != null; node = VisualTreeHelper.GetParent(node))
            if (node is T match) return match;
        return null;
    }

    /// <summary>True when the node is the root itself or lies anywhere below it.</summary>
    private static bool IsVisualDescendant(DependencyObject root, DependencyObject? node)
    {
        for (; node != null; node = VisualTreeHelper.GetParent(node))
            if (node == root) return true;
        return false;
    }

    private void UpdateNavButtons()
    {
        NavBack.IsEnabled = _vm.CanBack;
        NavForward.IsEnabled = _vm.CanForward;
        // Up is enabled only when DriveCatalog finds a parent location for the current path.
        NavUp.IsEnabled = DriveCatalog.ParentLocation(_vm.CurrentPath) != null;
    }

    private void OnNavBack(object sender, RoutedEventArgs e) => _vm.Back();
    private void OnNavForward(object sender, RoutedEventArgs e) => _vm.Forward();

    private void StyleTitleBar()
    {
        // Any exception while styling is logged and not rethrown, so window setup goes on.
        try
        {
            // 34 — DWMWA_BORDER_COLOR, 0xFFFFFFFE — DWMWA_COLOR_NONE: DWM не рисует рамку окна.
            uint borderColor = 0xFFFFFFFEu;
            _ = DwmSetWindowAttribute(WindowNative.GetWindowHandle(this), 34, ref borderColor, 4);
            var titleBar = AppWindow.TitleBar;
            var background = XamlHelper.ColorFromHex("#1D1E3B");
            var foreground = XamlHelper.ColorFromHex("#E6E3F1");
            titleBar.BackgroundColor = background;
            titleBar.ForegroundColor = foreground;
            titleBar.ButtonBackgroundColor = background;
            titleBar.ButtonForegroundColor = foreground;
            // The hover background is the same colour as the normal background.
            titleBar.ButtonHoverBackgroundColor = XamlHelper.ColorFromHex("#1D1E3B");
            titleBar.ButtonHoverForegroundColor = foreground;
            titleBar.ButtonPressedBackgroundColor = XamlHelper.ColorFromHex("#2D2B63");
            titleBar.ButtonPressedForegroundColor = foreground;
            titleBar.InactiveBackgroundColor = background;
            titleBar.InactiveForegroundColor = XamlHelper.ColorFromHex("#8A6EAF");
        }
        catch (Exception ex)
        {
            App.Log($"titlebar: {ex.Message}");
        }
    }

    private void InitSidebarLists()
    {
        // Sidebar setup currently consists only of rebuilding the work locations.
        RebuildWorkLocations();
    }
}
