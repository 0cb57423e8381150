/*
 * A borderless window that shows one image on a canvas below a 40-pixel header. Left drag on the
 * header moves the window. On the canvas, a middle drag pans the image, and a left drag pans it
 * too unless the window is pinned, in which case it moves the window. The mouse wheel zooms about
 * the cursor. Pan, zoom and the two fit commands all read and write the same `CompositeTransform`
 * and `_zoom`. Handlers attached to `Closed` stop the timers, dispose the wheel hook and clear the
 * image source.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using Windows.Foundation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;

namespace ZenneDor.App;

internal sealed partial class ReferenceWindow : Window
{
    private readonly WindowMouseInput _mouseInput;
    private readonly Image _image;
    private readonly Canvas _canvas;
    private readonly Grid _header;
    private readonly StackPanel _headerControls;
    /// <summary>
    /// Canvas-relative point where the current canvas drag began; null means no canvas drag is in
    /// progress, and the move handler returns at once.
    /// </summary>
    private Point? _pressed;
    /// <summary>
    /// Image translation captured at press time; a pan adds the pointer's offset from `_pressed` to
    /// these values.
    /// </summary>
    private double _startX, _startY;
    /// <summary>
    /// Set on close so that callbacks that are already scheduled, such as the delayed foreground
    /// tick, return without touching the closed window.
    /// </summary>
    private bool _closed;
    private Rect _visibleImageBounds;
    private (int X, int Y, int Width, int Height)? _windowRegion;
    private bool _regionIncludesHeader;

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, uint attribute, ref uint value, uint size);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref WindowMouseInput.Point point);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("gdi32.dll")]
    private static extern int CombineRgn(nint destination, nint first, nint second, int mode);

    public void ShowInForeground()
    {
        // Raise the window after a short delay: toggle topmost once, then
        // bring it to the top and request the foreground.
        Activate();
        // A one-shot 200 ms timer on the window's dispatcher queue.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(200);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            // The window may have been closed during the delay.
            if (_closed) return;
            AppWindow.Show();
            var window = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var topmost = new nint(-1);
            var notTopmost = new nint(-2);
            const uint FlagsForegroundPin = 0x0001 | 0x0002;
            // The flags only change the z-order, so the position and size arguments of zero are
            // not applied.
            SetWindowPos(window, topmost, 0, 0, 0, 0, FlagsForegroundPin);
            SetWindowPos(window, notTopmost, 0, 0, 0, 0, FlagsForegroundPin);
            var raised = BringWindowToTop(window);
            var activated = SetForegroundWindow(window);
            // Logs whether each call succeeded and whether the window really ended up in the
            // foreground.
            App.Log($"reference foreground: raised={raised}; activated={activated}; foreground={GetForegroundWindow() == window}; pinned={(AppWindow.Presenter as OverlappedPresenter)?.IsAlwaysOnTop}");
        };
        timer.Start();
    }

    /// <summary>
    /// Render transform of the image; pan writes Translate, wheel zoom writes Scale and Translate,
    /// and `ResetView` puts both back to identity.
    /// </summary>
    private readonly CompositeTransform _transform = new();
    /// <summary>
    /// Mirrors `ScaleX`/`ScaleY` so each wheel step can compute its ratio; the wheel keeps it
    /// between 0.1 and 20.
    /// </summary>
    private double _zoom = 1;
    public ReferenceWindow(string name, ImageSource source)
    {
        Title = name + " — Референс";
        var root = new CursorGrid { Background = ThemeBrush("ZennedorBgBrush") };
        _header = new Grid { Height = 40, VerticalAlignment = VerticalAlignment.Top, Background = ThemeBrush("ZennedorBgBrush") };
        _header.ColumnDefinitions.Add(new ColumnDefinition());
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleArea = new CursorGrid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        titleArea.SetCursor(Microsoft.UI.Input.InputSystemCursorShape.SizeAll);
        titleArea.Children.Add(new TextBlock { Text = name, Foreground = ThemeBrush("ZennedorTextBrush"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) });
        ToolTipService.SetToolTip(titleArea, name);
        // Title-drag state, shared by the closures below: the captured pointer, the screen cursor
        // at press time and the window position at press time.
        Microsoft.UI.Xaml.Input.Pointer? movePointer = null;
        WindowMouseInput.Point moveStart = default;
        PointInt32 windowStart = default;
        // Clears `movePointer` before releasing the capture. If the release raises
        // `PointerCaptureLost`, the nested call finds null and does nothing.
        void ReleaseMove()
        {
            var pointer = movePointer;
            movePointer = null;
            if (pointer is not null) titleArea.ReleasePointerCapture(pointer);
        }
        titleArea.PointerPressed += (_, e) =>
        {
            // Never carry an old drag into a new one.
            ReleaseMove();
            if (!e.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed) return;
            // Uses screen coordinates, because the window moves under the pointer and
            // element-relative points would shift with it.
            if (!WindowMouseInput.TryGetScreenCursor(out moveStart)) return;
            windowStart = AppWindow.Position;
            // A drag exists only when capture succeeds; without it, `movePointer` stays null and
            // moves are ignored.
            if (titleArea.CapturePointer(e.Pointer)) { movePointer = e.Pointer; e.Handled = true; }
        };
        titleArea.PointerMoved += (_, e) =>
        {
            // Ignores pointers other than the one that started the drag, and all moves when no
            // drag is active.
            if (movePointer?.PointerId != e.Pointer.PointerId) return;
            if (!e.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed || !WindowMouseInput.TryGetScreenCursor(out var screen)) { ReleaseMove(); return; }
            var dx = screen.X - moveStart.X;
            var dy = screen.Y - moveStart.Y;
            // Dead zone of 4 pixels on both axes, measured from the press point. With dx=3 and
            // dy=2 nothing moves; with dx=5 the window jumps the full 5 pixels.
            if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
            AppWindow.Move(new PointInt32(windowStart.X + dx, windowStart.Y + dy));
            e.Handled = true;
        };
        titleArea.PointerReleased += (_, _) => ReleaseMove();
        titleArea.PointerCanceled += (_, _) => ReleaseMove();
        titleArea.PointerCaptureLost += (_, _) => ReleaseMove();
        // Losing activation ends the drag, since button releases may then never reach this
        // element.
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) ReleaseMove(); };
        Closed += (_, _) => ReleaseMove();
        _header.Children.Add(titleArea);

        _headerControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(_headerControls, 1);
        _header.Children.Add(_headerControls);

        // Each call appends its button to `_headerControls`, so the call order below gives the
        // left-to-right order: pin, fit window, fit image, minimize, maximize, close.
        Button Control(string glyph, string tooltip)
        {
            var button = new Button
            {
                Content = glyph,
                Width = 36,
                Height = 36,
                MinWidth = 0,
                Padding = new Thickness(0),
                FontSize = 18,
                Style = (Style)Application.Current.Resources["ZennedorIconButton"],
                Foreground = ThemeBrush("ZennedorAccentLightBrush"),
            };
            ToolTipService.SetToolTip(button, tooltip);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, tooltip);
            _headerControls.Children.Add(button);
            WindowToolbarColors.Apply(button);
            return button;
        }

        // The glyph shows the state: ○ when not pinned, ● when pinned above other windows. The
        // click handler updates the glyph, tooltip and automation name together.
        var pin = Control("○", "Закрепить поверх окон"); pin.FontSize = 17;
        pin.Click += (_, _) =>
        {
            if (AppWindow.Presenter is not OverlappedPresenter presenter) return;
            presenter.IsAlwaysOnTop = !presenter.IsAlwaysOnTop;
            pin.Content = presenter.IsAlwaysOnTop ? "●" : "○";
            var tooltip = presenter.IsAlwaysOnTop ? "Открепить окно" : "Закрепить поверх окон";
            ToolTipService.SetToolTip(pin, tooltip);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(pin, tooltip);
        };
        // The text content is empty; `WindowToolbarColors.Icon` gives the button its 24-pixel
        // icon.
        var fit = Control("", "Подогнать окно под изображение");
        WindowToolbarColors.Icon(fit, "reference-fit-window.svg", 24);
        fit.Click += (_, _) => FitWindowToImage(root);
        var fitIcon = Control("", "Уместить изображение");
        WindowToolbarColors.Icon(fitIcon, "reference-fit-image.svg", 24);
        fitIcon.Click += (_, _) => ResetView();
        var minimize = Control("−", "Свернуть");
        minimize.Click += (_, _) => { if (AppWindow.Presenter is OverlappedPresenter p) p.Minimize(); };
        var maximize = Control("□", "Развернуть");
        maximize.Click += (_, _) =>
        {
            if (AppWindow.Presenter is not OverlappedPresenter p) return;
            // Toggle like a native Windows title bar.
            if (p.State == OverlappedPresenterState.Maximized) p.Restore();
            else p.Maximize();
        };
        // Runs on every `AppWindow` change, so the glyph and tooltip also follow maximize or
        // restore done outside this button.
        void SyncMaximizeButton(Microsoft.UI.Windowing.AppWindow _, Microsoft.UI.Windowing.AppWindowChangedEventArgs _changed)
        {
            var maximized = (AppWindow.Presenter as OverlappedPresenter)?.State == OverlappedPresenterState.Maximized;
            maximize.Content = maximized ? "❐" : "□";
            ToolTipService.SetToolTip(maximize, maximized ? "Восстановить размер" : "Развернуть");
        }
        AppWindow.Changed += SyncMaximizeButton;
        var close = Control("×", "Закрыть"); close.Click += (_, _) => Close();

        // Uniform stretch fits the image into the canvas size set below; the transform then scales
        // and shifts that fitted picture.
        _image = new Image { Source = source, Stretch = Stretch.Uniform, RenderTransform = _transform };
        // The top margin equals the header height, so the canvas starts below the header.
        // `FitWindowToImage` passes this margin as the header's height.
        _canvas = new Canvas { Margin = new Thickness(0, 40, 0, 0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        _canvas.Children.Add(_image); root.Children.Add(_canvas);
        root.Children.Add(_header); Canvas.SetZIndex(_header, 1);
        // The clip stops a panned or zoomed image from drawing outside the canvas. Sizing the
        // image to the canvas makes scale 1 mean "fits the canvas".
        _canvas.SizeChanged += (_, _) =>
        {
            _canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight) };
            _image.Width = _canvas.ActualWidth;
            _image.Height = _canvas.ActualHeight;
            UpdateImageRegion(root, _header.Opacity < 0.01);
        };
        bool movingImageWindow = false;
        bool middlePan = false;
        WindowMouseInput.Point imageMoveStart = default;
        PointInt32 imageWindowStart = default;
        // A left or middle press starts a drag only if capture succeeds. Middle always pans the
        // image; left moves the whole window when it is pinned on top, and pans otherwise. If the
        // screen cursor can't be read for a window move, the capture is dropped and no drag
        // begins.
        _canvas.PointerPressed += (_, e) => { var p = e.GetCurrentPoint(_canvas); if ((p.Properties.IsLeftButtonPressed || p.Properties.IsMiddleButtonPressed) && _canvas.CapturePointer(e.Pointer)) { middlePan = p.Properties.IsMiddleButtonPressed; movingImageWindow = !middlePan && AppWindow.Presenter is OverlappedPresenter toolbar && toolbar.IsAlwaysOnTop; if (movingImageWindow && !WindowMouseInput.TryGetScreenCursor(out imageMoveStart)) { _canvas.ReleasePointerCaptures(); return; } imageWindowStart = AppWindow.Position; _pressed = p.Position; _startX = _transform.TranslateX; _startY = _transform.TranslateY; e.Handled = true; } };
        _canvas.PointerMoved += (_, e) =>
        {
            if (_pressed is not { } origin) return;
            var properties = e.GetCurrentPoint(_canvas).Properties;
            // Ends the drag when the button that started it is no longer held, which covers a
            // release that never reached the canvas.
            if (!(middlePan ? properties.IsMiddleButtonPressed : properties.IsLeftButtonPressed)) { _pressed = null; _canvas.ReleasePointerCaptures(); return; }
            if (movingImageWindow)
            {
                if (!WindowMouseInput.TryGetScreenCursor(out var screen)) { _pressed = null; _canvas.ReleasePointerCaptures(); return; }
                // Window position is the position at press time plus the cursor's screen offset
                // since the press. Unlike the title drag, there is no dead zone.
                AppWindow.Move(new PointInt32(imageWindowStart.X + screen.X - imageMoveStart.X, imageWindowStart.Y + screen.Y - imageMoveStart.Y));
                e.Handled = true;
                return;
            }
            var p = e.GetCurrentPoint(_canvas).Position;
            // Example: press at (100,50) with translation (0,0), pointer now at (130,40), giving a
            // translation of (30,-10).
            _transform.TranslateX = _startX + p.X - origin.X;
            _transform.TranslateY = _startY + p.Y - origin.Y;
            // The second argument is true once the header has faded to below 0.01 opacity.
            UpdateImageRegion(root, _header.Opacity < 0.01);
            e.Handled = true;
        };
        _canvas.PointerReleased += (_, _) => { _pressed = null; _canvas.ReleasePointerCaptures(); };
        // Capture is already gone here, so only the drag state is cleared.
        _canvas.PointerCaptureLost += (_, _) => { _pressed = null; };
        _canvas.PointerCanceled += (_, _) => { _pressed = null; _canvas.ReleasePointerCaptures(); };
        Content = root;
        // The wheel callback gets client coordinates in physical pixels and divides them by
        // `RasterizationScale` to compare them with layout sizes in device-independent pixels.
        _mouseInput = new WindowMouseInput(WinRT.Interop.WindowNative.GetWindowHandle(this), (x, y, delta) =>
        {
            // Returns false when the content isn't loaded yet, and also, further down, for points
            // outside both header and canvas.
            if (root.XamlRoot is null) return false;
            var scale = root.XamlRoot.RasterizationScale;
            // A wheel over the visible header is reported as handled but does not zoom.
            if (_header.IsHitTestVisible && OverHeader(new Point(x / scale, y / scale))) return true;
            var canvasInRoot = _canvas.TransformToVisual(root).TransformPoint(new Point());
            var point = new Point(x / scale - canvasInRoot.X, y / scale - canvasInRoot.Y);
            if (point.X < 0 || point.Y < 0 || point.X >= _canvas.ActualWidth || point.Y >= _canvas.ActualHeight) return false;
            // Each 120-unit notch multiplies zoom by 1.15, clamped to 0.1–20. From 1, +120 gives
            // 1.15 and −240 gives about 0.756.
            var newZoom = Math.Clamp(_zoom * Math.Pow(1.15, delta / 120.0), 0.1, 20);
            var ratio = newZoom / _zoom;
            // Keeps the image point under the cursor fixed. With point.X=200, TranslateX=0 and
            // ratio 1.15, TranslateX becomes 200−230 = −30.
            _transform.TranslateX = point.X - (point.X - _transform.TranslateX) * ratio;
            _transform.TranslateY = point.Y - (point.Y - _transform.TranslateY) * ratio;
            _zoom = newZoom;
            _transform.ScaleX = _transform.ScaleY = newZoom;
            UpdateImageRegion(root, _header.Opacity < 0.01);
            return true;
        });

        // The header provides minimize/maximize/close on this borderless
        // window. Its own opacity is animated, and it takes input only
        // while it is shown.
        var fade = new Storyboard();
        // `headerVisible` is the target state of the fade; `_header.Opacity` holds the animated
        // current value.
        var headerVisible = true;
        var lastHeaderUse = Environment.TickCount64;
        var headerTimer = DispatcherQueue.CreateTimer();
        headerTimer.Interval = TimeSpan.FromMilliseconds(100);
        // Does nothing if the state is unchanged. Otherwise it stops any running fade and starts
        // from the current opacity, so reversing mid-fade doesn't jump.
        void SetHeaderVisible(bool visible)
        {
            if (headerVisible == visible) return;
            headerVisible = visible;
            App.Log("reference header: " + (visible ? "shown" : "hidden"));
            var from = _header.Opacity;
            fade.Stop();
            fade.Children.Clear();
            // Hit testing switches at once, so clicks stop reaching a fading-out header before it
            // is fully transparent.
            _header.IsHitTestVisible = visible;
            // When showing, the region is updated with the header included before the fade starts.
            if (visible) UpdateImageRegion(root, false);
            var animation = new DoubleAnimation
            {
                From = from,
                To = visible ? 1 : 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
            };
            Storyboard.SetTarget(animation, _header);
            Storyboard.SetTargetProperty(animation, "Opacity");
            fade.Children.Add(animation);
            fade.Begin();
        }
        // Polls every 100 ms. The cursor over the visible picture or over the header's strip counts
        // as use; the header fades out 200 ms after the last use and returns with the next one.
        headerTimer.Tick += (_, _) =>
        {
            if (root.XamlRoot is not null && WindowMouseInput.TryGetClientCursor(WinRT.Interop.WindowNative.GetWindowHandle(this), out var cursor))
            {
                var at = new Point(cursor.X / root.XamlRoot.RasterizationScale, cursor.Y / root.XamlRoot.RasterizationScale);
                if (_visibleImageBounds.Contains(at) || OverHeader(at)) lastHeaderUse = Environment.TickCount64;
            }
            SetHeaderVisible(Environment.TickCount64 - lastHeaderUse < 200);
        };
        // The header's strip in device-independent client coordinates, shown or not.
        bool OverHeader(Point at) => at.X >= _header.Margin.Left && at.X < _header.Margin.Left + _header.ActualWidth
            && at.Y >= _header.Margin.Top && at.Y < _header.Margin.Top + _header.ActualHeight;
        headerTimer.Start();
        Closed += (_, _) => { headerTimer.Stop(); fade.Stop(); };

        // Initial size in physical pixels.
        AppWindow.Resize(new SizeInt32(640, 520));
        if (AppWindow.Presenter is OverlappedPresenter w)
            w.SetBorderAndTitleBar(true, false);
        uint borderColor = 0xFFFFFFFE; // DWMWA_COLOR_NONE
        DwmSetWindowAttribute(WinRT.Interop.WindowNative.GetWindowHandle(this), 34, ref borderColor, sizeof(uint)); // DWMWA_BORDER_COLOR
        // Releases the wheel hook and the image source when the window closes.
        Closed += (_, _) => { _closed = true; _mouseInput.Dispose(); _image.Source = null; };
    }

    /// <summary>
    /// Opens at once with an empty canvas and shows the picture when the loader delivers it.
    /// </summary>
    public ReferenceWindow(string path, Func<System.Threading.Tasks.Task<ZenneDor.Preview.ThumbnailResult>> loader)
        : this(System.IO.Path.GetFileName(path), (ImageSource)null!) => _ = LoadAsync(loader);

    /// <summary>Shows the file's 1200-pixel thumbnail from the app's thumbnail service.</summary>
    public ReferenceWindow(string path, AppServices services) : this(path, () =>
    {
        var file = new System.IO.FileInfo(path);
        return services.Thumbnails.GetThumbnailAsync(new ZenneDor.Core.FileEntry
        {
            FullName = file.FullName, Name = file.Name, Extension = file.Extension, IsFolder = false,
            SizeBytes = file.Length, ModifiedUtc = file.LastWriteTimeUtc, CreatedUtc = file.CreationTimeUtc
        }, 1200, System.Threading.CancellationToken.None);
    }) { }

    private async System.Threading.Tasks.Task LoadAsync(Func<System.Threading.Tasks.Task<ZenneDor.Preview.ThumbnailResult>> loader)
    {
        try
        {
            var image = await ImageHelpers.FromPngAsync((await loader()).PngBytes);
            if (!_closed) _image.Source = image;
        }
        catch (Exception ex) { App.Log("reference load: " + ex.Message); }
    }

    /// <summary>
    /// Shapes the window to the visible part of the image, plus the header strip unless it is
    /// hidden, so the empty canvas around a panned or zoomed-out image lets clicks through to the
    /// windows behind. The region is set again only when it changes.
    /// </summary>
    private void UpdateImageRegion(Grid root, bool headerHidden)
    {
        if (root.XamlRoot is null || !(_image.Width > 0) || _image.Source is not BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } source) return;
        var scale = root.XamlRoot.RasterizationScale;
        // Uniform stretch centres the picture in the image element; the transform then moves and
        // scales that rectangle, and the canvas clip cuts it.
        var fit = Math.Min(_image.Width / source.PixelWidth, _image.Height / source.PixelHeight);
        var bounds = _image.TransformToVisual(root).TransformBounds(new Rect((_image.Width - source.PixelWidth * fit) / 2,
            (_image.Height - source.PixelHeight * fit) / 2, source.PixelWidth * fit, source.PixelHeight * fit));
        bounds.Intersect(_canvas.TransformToVisual(root).TransformBounds(new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight)));
        _visibleImageBounds = bounds;
        var window = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var client = new WindowMouseInput.Point();
        if (!ClientToScreen(window, ref client) || !GetWindowRect(window, out var frame)) return;
        // Regions are in pixels from the window's own corner, frame included.
        int dx = client.X - frame.Left, dy = client.Y - frame.Top;
        (int X, int Y, int Width, int Height) region = bounds.IsEmpty ? default
            : (dx + (int)Math.Floor(bounds.X * scale), dy + (int)Math.Floor(bounds.Y * scale), (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale));
        if (region == _windowRegion && _regionIncludesHeader == !headerHidden) return;
        _windowRegion = region;
        _regionIncludesHeader = !headerHidden;
        var shape = CreateRectRgn(region.X, region.Y, region.X + region.Width, region.Y + region.Height);
        if (!headerHidden)
        {
            var header = CreateRectRgn(dx, dy, dx + (int)Math.Ceiling(root.ActualWidth * scale), dy + (int)Math.Ceiling(_header.ActualHeight * scale));
            CombineRgn(shape, shape, header, 2); // RGN_OR
            DeleteObject(header);
        }
        // Windows owns the region once it is set; a refused one is freed here.
        if (SetWindowRgn(window, shape, true) == 0) DeleteObject(shape);
    }

    /// <summary>
    /// Sizes the window to the image's pixel dimensions within the display work area. It returns
    /// early for non-bitmap sources, zero or negative pixel sizes, or content that isn't loaded.
    /// </summary>
    private void FitWindowToImage(Grid root)
    {
        if (_image.Source is not BitmapSource image || image.PixelWidth <= 0 || image.PixelHeight <= 0 || root.XamlRoot is null) return;
        // Restores a maximized window first, so the size and position read below belong to a
        // normal window.
        if (AppWindow.Presenter is OverlappedPresenter restored && restored.State == OverlappedPresenterState.Maximized) restored.Restore();
        // Forces layout so that `root.ActualWidth`/`ActualHeight` reflect the restored size before
        // overheads are measured.
        root.UpdateLayout();
        var scale = root.XamlRoot.RasterizationScale;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Overhead is the outer window size minus the client content in physical pixels, never
        // negative, so the returned size includes the frame.
        var overheadX = Math.Max(0, AppWindow.Size.Width - (int)Math.Round(root.ActualWidth * scale));
        var overheadY = Math.Max(0, AppWindow.Size.Height - (int)Math.Round(root.ActualHeight * scale));
        var (width, height) = ZenneDor.Core.ReferenceLayout.FitWindow(
            image.PixelWidth, image.PixelHeight, root.ActualWidth * scale, work.Width, work.Height, overheadX, overheadY, _canvas.Margin.Top * scale);
        // Keeps the window inside the work area. With work X=0 and width 1920, a new width of 800
        // and current X of 1500, left becomes 1120.
        var left = Math.Clamp(AppWindow.Position.X, work.X, work.X + work.Width - width);
        var top = Math.Clamp(AppWindow.Position.Y, work.Y, work.Y + work.Height - height);
        // Resets pan and zoom so the image appears fitted at scale 1 in the resized window.
        ResetView();
        AppWindow.MoveAndResize(new RectInt32(left, top, width, height));
    }
    /// <summary>
    /// Identity transform: scale 1 and no shift, which shows the image uniformly fitted in the
    /// canvas.
    /// </summary>
    private void ResetView()
    {
        _zoom = 1;
        _transform.ScaleX = _transform.ScaleY = 1;
        _transform.TranslateX = _transform.TranslateY = 0;
        UpdateImageRegion((Grid)Content, _header.Opacity < 0.01);
    }

    /// <summary>
    /// Looks up a brush in the application-level resources by key.
    /// </summary>
    internal static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Fields in Win32 RECT order (Left, Top, Right, Bottom) for `GetWindowRect`; a C# struct
    /// defaults to sequential layout.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
