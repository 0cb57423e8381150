/*
 * Shows a borderless dialog, owned by another window, where the user picks a color on a ring
 * spectrum, samples it from the screen, or takes it from a saved palette, and reports the outcome
 * through Result. Everything is built in the constructor: local functions and lambdas share locals
 * such as the picker, the error text and the sampling flags instead of fields. Apply stores the
 * color as a hex string in the user palette, completes Result with it and closes, while any other
 * close completes Result with null. Closing also cancels _lifetime, which ends a running screen
 * sample, and the closed flag keeps late eyedropper code from touching the UI.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using System.Collections.Generic;
using WinRT.Interop;
using DisplayArea = Microsoft.UI.Windowing.DisplayArea;
using DisplayAreaFallback = Microsoft.UI.Windowing.DisplayAreaFallback;

namespace ZenneDor.App;

internal sealed class FolderColorPickerWindow : Window
{
    /// <summary>
    /// Index passed to SetWindowLongPtr to set the owner window handle.
    /// </summary>
    private const int GwlHwndparent = -8;

    /// <summary>
    /// Completed only once because the first TrySetResult wins, so after Apply sets the color the
    /// null from Closed is ignored. Continuations run asynchronously, so a caller awaiting Result
    /// does not resume inside the click or Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<Windows.UI.Color?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled and disposed in Closed. Each eyedropper run links its token to this one, so
    /// closing the window stops sampling.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Yields the applied color, or null when the window closes any other way.
    /// </summary>
    public Task<Windows.UI.Color?> Result => _result.Task;

    public FolderColorPickerWindow(Window owner, Windows.UI.Color initialColor)
    {
        Title = "Свой цвет — FileTouch";
        var picker = new ColorPicker
        {
            Color = initialColor,
            ColorSpectrumShape = ColorSpectrumShape.Ring,
            Orientation = Orientation.Horizontal,
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Eyedropper button, pinned to the bottom-left of the picker's cell. Its background
        // switches to the hover brush while sampling.
        Button pipette = new() { Width = 40, Height = 40, Padding = new Thickness(7), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderBrush = Brush("ZennedorBorderBrush"), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
        WindowToolbarColors.Apply(pipette);
        WindowToolbarColors.Icon(pipette, "color-eyedropper.svg", 24);
        ToolTipService.SetToolTip(pipette, "Выбрать цвет с экрана");
        AutomationProperties.SetName(pipette, "Выбрать цвет с экрана");
        // One message line shared by palette, apply and eyedropper failures. It is hidden again
        // when an add succeeds or a new sample starts.
        var error = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, Foreground = Brush("ZennedorTextDimBrush"), MaxWidth = 240, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        // Палитра, пипетка и ошибка живут в одной клетке: пипетка и ошибка
        // закрепляются в своих углах без отдельного оверлея.
        var colorArea = new Grid { Children = { picker, pipette, error } };
        var palette = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        palette.Children.Add(new TextBlock { Text = "Пользовательская палитра", Foreground = Brush("ZennedorAccentLightBrush") });
        var swatches = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        // Twelve fixed 28-pixel columns. Rows are added as colors fill them.
        for (var i = 0; i < 12; i++) swatches.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        // Rebuilds the whole swatch grid from the stored palette. It runs once at start and again
        // after every add or remove, so the grid mirrors the store.
        void RefreshPalette()
        {
            while (palette.Children.Count > 1) palette.Children.RemoveAt(1);
            swatches.Children.Clear();
            swatches.RowDefinitions.Clear();
            IReadOnlyList<string> colors = AppServices.Instance.UserColors.GetAll();
            for (var i = 0; i < colors.Count; i++)
            {
                // A new row starts at every 12th color: colors 0, 12 and 24 open rows 0, 1 and 2.
                if (i % 12 == 0) swatches.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Declared inside the loop, so each click and remove handler captures its own
                // color.
                var hex = colors[i];
                Button b = new()
                {
                    Width = 28, Height = 28, MinWidth = 0, Padding = new Thickness(3),
                    Background = Brush("ZennedorBgBrush"), BorderBrush = Brush("ZennedorBorderBrush"), CornerRadius = new CornerRadius(6),
                    Content = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(XamlHelper.ColorFromHex(hex)) }
                };
                ToolTipService.SetToolTip(b, $"{hex} · ПКМ — удалить");
                AutomationProperties.SetName(b, $"Выбрать цвет {hex}");
                b.Click += (_, _) => picker.Color = XamlHelper.ColorFromHex(hex);
                var menu = new MenuFlyout();
                var remove = new MenuFlyoutItem { Text = "Удалить" };
                remove.Click += (_, _) =>
                {
                    // On success the grid is rebuilt from the store rather than removing one
                    // button, which keeps positions packed.
                    try { AppServices.Instance.UserColors.Remove(hex); RefreshPalette(); }
                    catch (Exception e) { App.Log("remove user color: " + e); error.Text = "Не удалось удалить цвет."; error.Visibility = Visibility.Visible; }
                };
                menu.Items.Add(remove);
                b.ContextFlyout = menu;
                Grid.SetColumn(b, i % 12);
                Grid.SetRow(b, i / 12);
                swatches.Children.Add(b);
            }
            // The add tile goes in the slot after the last color, and when the count is a multiple
            // of 12 that slot needs a new row. With 0 colors this adds row 0 and the tile lands at
            // (0,0). With 12 it adds row 1 and the tile lands at column 0 of row 1. With 5 no row
            // is added and it lands at column 5 of row 0.
            if (colors.Count % 12 == 0) swatches.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Добавление текущего цвета вынесено в эту плитку, чтобы освободить пространство для радуги.
            Button add = new()
            {
                Width = 28, Height = 28, MinWidth = 0, Padding = new Thickness(3),
                Style = (Style)Application.Current.Resources["ZennedorIconButton"],
                Content = new FontIcon { Glyph = "\uE710", FontSize = 18 }
            };
            ToolTipService.SetToolTip(add, "Добавить текущий цвет в палитру без применения");
            AutomationProperties.SetName(add, "Добавить текущий цвет в палитру без применения");
            add.Click += (_, _) =>
            {
                try
                {
                    var userPalette = AppServices.Instance.UserColors;
                    // Stores the color as #RRGGBB in uppercase hex with alpha dropped, and leaves
                    // Result untouched. For example, R=255, G=128, B=0 gives #FF8000.
                    userPalette.Remember($"#{picker.Color.R:X2}{picker.Color.G:X2}{picker.Color.B:X2}");
                    error.Visibility = Visibility.Collapsed;
                    RefreshPalette();
                }
                catch (Exception e) { App.Log("add user color: " + e); error.Text = "Не удалось добавить цвет."; error.Visibility = Visibility.Visible; }
            };
            Grid.SetColumn(add, colors.Count % 12);
            Grid.SetRow(add, colors.Count / 12);
            swatches.Children.Add(add);
            palette.Children.Add(swatches);
        }
        RefreshPalette();
        var colorAndPalette = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            Children = { colorArea }
        };
        Grid.SetRow(palette, 1);
        colorAndPalette.Children.Add(palette);
        // DownOnly shrinks the picker and palette uniformly when the window is smaller than their
        // natural size, but never enlarges them.
        var colorContent = new Viewbox
        {
            Child = colorAndPalette,
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
        };
        Button done = new() { Width = 40, Height = 40, Padding = new Thickness(4), Style = (Style)Application.Current.Resources["ZennedorIconButton"] };
        WindowToolbarColors.Icon(done, "editor-apply.svg", 28);
        ToolTipService.SetToolTip(done, "Применить цвет");
        AutomationProperties.SetName(done, "Применить цвет");
        // Header area that drags the window and shows a move cursor.
        var titleArea = new CursorGrid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        titleArea.SetCursor(InputSystemCursorShape.SizeAll);
        titleArea.Children.Add(new TextBlock { Text = "Свой цвет", FontSize = 22, Foreground = Brush("ZennedorTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        ToolTipService.SetToolTip(titleArea, "Перетащите, чтобы переместить панель");
        Button cancel = new()
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 16 },
            Style = (Style)Application.Current.Resources["ZennedorIconButton"]
        };
        ToolTipService.SetToolTip(cancel, "Отменить выбор цвета");
        AutomationProperties.SetName(cancel, "Отменить выбор цвета");
        var header = new Grid
        {
            Height = 40, Margin = new Thickness(0, 0, 0, 12),
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } }
        };
        header.Children.Add(titleArea);
        Grid.SetColumn(done, 1); header.Children.Add(done);
        Grid.SetColumn(cancel, 2); header.Children.Add(cancel);
        var panel = new CursorGrid { Padding = new Thickness(24, 12, 12, 20), RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        panel.Children.Add(header);
        Grid.SetRow(colorContent, 1);
        panel.Children.Add(colorContent);
        Content = new Grid { Background = Brush("ZennedorBgBrush"), Children = { new Border {
            Background = Brush("ZennedorBgBrush"),
            BorderBrush = Brush("ZennedorBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Child = panel
        } } };
        // Keeps a border but no system title bar, and turns off resizing, maximizing and
        // minimizing, so moving is left to the custom header.
        if (base.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, false);
            presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
        }
        var hwnd = WindowNative.GetWindowHandle(this);
        // Makes the owner window the Win32 owner of this one.
        SetWindowLongPtr(hwnd, GwlHwndparent, WindowNative.GetWindowHandle(owner));
        const uint borderColor = 34, cornerPreference = 33;
        uint noBorder = 0xFFFFFFFE, round = 2;
        // Asks DWM for no border color and for rounded corners; the XAML border supplies the
        // visible outline.
        DwmSetWindowAttribute(hwnd, borderColor, ref noBorder, sizeof(uint));
        DwmSetWindowAttribute(hwnd, cornerPreference, ref round, sizeof(uint));
        // Size is 620x500 logical units times the owner's rasterization scale, capped to the
        // owner's work area minus 32 and centered in it. At scale 1.5 on a 1920x1040 work area
        // this gives 930x750, placed 495 and 145 pixels in from the work area's corner.
        var workArea = DisplayArea.GetFromWindowId(owner.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var scale = owner.Content.XamlRoot.RasterizationScale;
        var width = Math.Min((int)(620 * scale), workArea.Width - 32);
        var height = Math.Min((int)(500 * scale), workArea.Height - 32);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height));
        // Перетаскивание заголовка панели начинается с кнопки мыши и двигает окно
        // вслед за экранным курсором.
        Pointer? movePointer = null;
        // Screen cursor and window position are recorded at press, and each move applies the
        // cursor's difference. Screen coordinates stay valid while the window shifts under the
        // pointer.
        WindowMouseInput.Point start = default;
        Windows.Graphics.PointInt32 position = default;
        titleArea.PointerPressed += (_, e) =>
        {
            // Only a left press with a readable screen cursor starts a drag.
            if (!e.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed
                || !WindowMouseInput.TryGetScreenCursor(out start)) return;
            position = AppWindow.Position;
            // movePointer is set only when capture succeeds, so moves without capture are ignored.
            if (titleArea.CapturePointer(e.Pointer)) movePointer = e.Pointer;
        };
        titleArea.PointerMoved += (_, e) =>
        {
            if (movePointer?.PointerId != e.Pointer.PointerId) return;
            // A move with the left button up or an unreadable cursor ends the drag instead of
            // moving the window.
            if (!e.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed
                || !WindowMouseInput.TryGetScreenCursor(out var screen))
            {
                ReleaseCapture();
                return;
            }
            // For example, with the window at (100,100), the press at screen (300,120) and the
            // cursor now at (350,140), the window moves to (150,120).
            AppWindow.Move(new Windows.Graphics.PointInt32(position.X + screen.X - start.X, position.Y + screen.Y - start.Y));
        };
        titleArea.PointerReleased += (_, _) => ReleaseCapture();
        titleArea.PointerCanceled += (_, _) => ReleaseCapture();
        titleArea.PointerCaptureLost += (_, _) => ReleaseCapture();
        // Clears movePointer before releasing, so a PointerCaptureLost raised by the release finds
        // nothing left. It does nothing when no drag is active.
        void ReleaseCapture()
        {
            var pointer = movePointer;
            movePointer = null;
            if (pointer != null) titleArea.ReleasePointerCapture(pointer);
        }
        // Shared by the eyedropper, Esc and Closed handlers. sampling marks a running screen
        // sample, samplingCancellation stops it, and closed tells late code that the window's
        // elements must not be changed.
        var sampling = false;
        var closed = false;
        CancellationTokenSource? samplingCancellation = null;
        done.Click += (_, _) =>
        {
            try
            {
                var userPalette = AppServices.Instance.UserColors;
                userPalette.Remember($"#{picker.Color.R:X2}{picker.Color.G:X2}{picker.Color.B:X2}");
                // Result is set before Close, so the null from the Closed handler is ignored.
                _result.TrySetResult(picker.Color);
                Close();
            }
            catch (Exception e)
            {
                // Ошибка сохранения не должна ронять обработчик: Result не завершён,
                // пока нет готового цвета, а ошибка видна здесь.
                App.Log("save user color: " + e);
                error.Text = "Не удалось сохранить цвет. Попробуйте ещё раз.";
                error.Visibility = Visibility.Visible;
            }
        };
        cancel.Click += (_, _) => Close();
        Closed += (_, _) =>
        {
            // Останавливаем захват и отменяем пипетку, чтобы она не обратилась
            // к элементам уже закрытого окна.
            closed = true;
            ReleaseCapture();
            _lifetime.Cancel();
            _lifetime.Dispose();
            // Completes Result with null only when Apply has not already set it.
            _result.TrySetResult(null);
        };
        // Обработчик на панели получает Esc даже после того, как его обработал вложенный элемент.
        panel.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            // During sampling, Esc only stops the sample and keeps the window open. Otherwise it
            // closes the window.
            if (sampling) samplingCancellation?.Cancel();
            else Close();
        }), true);
        pipette.Click += async (_, _) =>
        {
            // A second click while sampling acts as a stop button.
            if (sampling)
            {
                samplingCancellation?.Cancel();
                return;
            }
            // Разделяемый источник отменяется одним действием: повторный клик и закрытие
            // окна одинаково останавливают захват изображения.
            using var source = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            try
            {
                // Published before the await so Esc and a second click can cancel this run.
                samplingCancellation = source;
                sampling = true;
                pipette.Background = Brush("ZennedorHoverBrush");
                error.Visibility = Visibility.Collapsed;
                ToolTipService.SetToolTip(pipette, "Завершить выбор цвета (Esc)");
                // Each sampled color is pushed into the picker through the callback, so the wheel
                // follows the screen while sampling runs.
                await ScreenColorPicker.PickAsync(hwnd, color => picker.Color = color, source.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Cancellation from Esc, a second click or closing is swallowed above. Other
                // failures are logged, and shown only while the window is still open.
                App.Log("screen color picker: " + e);
                if (!closed)
                {
                    error.Text = "Не удалось получить цвет с экрана. Выберите его на круге.";
                    error.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Always resets the sampling state so the next click starts a new run. The button
                // look is restored only if the window is still open.
                sampling = false;
                samplingCancellation = null;
                if (!closed)
                {
                    pipette.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    ToolTipService.SetToolTip(pipette, "Выбрать цвет с экрана");
                }
            }
        };
    }

    /// <summary>
    /// Looks up a brush in the application resources by key and casts it.
    /// </summary>
    internal static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Used with GwlHwndparent to set this window's owner.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    /// <summary>
    /// Used to set the border-color and corner attributes once the window handle exists.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, uint attribute, ref uint value, uint size);
}
