/*
 * The image editor the preview's editor button opens. ImageEditorDocument loads the picture once,
 * through the JPEG XR decoder when that decoder takes the file and through SkiaSharp otherwise,
 * and keeps it as PNG bytes with its pixel size. ImageEditorWindow edits that picture: a row of
 * the tools, the picture with its list of ImageAnnotation drawn over it by ImageMarkup, undo and
 * redo over that list, and a save that writes a new copy beside the original. The wheel zooms
 * about the cursor, the held wheel pans, and a left drag works with the chosen tool. The main
 * window keeps each open editor until its Closed event.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using SkiaSharp;
using ZenneDor.Core;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;
using Windows.Foundation;
using Windows.System;

namespace ZenneDor.App;

public sealed class ImageEditorDocument
{
    public required string Path { get; init; }
    public required byte[] PngBytes { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>
    /// Throws NotSupportedException when neither decoder can read the file.
    /// </summary>
    public static Task<ImageEditorDocument> OpenAsync(string path, IFileDecoder? jpegXrDecoder, CancellationToken ct) => Task.Run(async () =>
    {
        var kind = FileKindResolver.Resolve(System.IO.Path.GetExtension(path));
        if (jpegXrDecoder is not null && jpegXrDecoder.CanDecode(kind, path))
        {
            var decoded = await jpegXrDecoder.DecodeAsync(path, int.MaxValue, ct);
            return new ImageEditorDocument { Path = path, PngBytes = decoded.PngBytes, Width = decoded.Width, Height = decoded.Height };
        }
        using var bitmap = SKBitmap.Decode(path) ?? throw new NotSupportedException("Этот формат редактор не открывает.");
        ct.ThrowIfCancellationRequested();
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new ImageEditorDocument { Path = path, PngBytes = data.ToArray(), Width = bitmap.Width, Height = bitmap.Height };
    }, ct);
}

public sealed partial class ImageEditorWindow : Window
{
    /// <summary>The one markup colour.</summary>
    private static readonly SKColor MarkupColor = new(0xE5, 0x39, 0x35);
    private readonly ImageEditorDocument _document;
    private readonly SKBitmap _picture;
    private List<ImageAnnotation> _annotations = [];
    /// <summary>Each change pushes the list as it was; undo and redo move lists between the two.</summary>
    private readonly Stack<ImageAnnotation[]> _undo = new(), _redo = new();
    private ImageEditTool _tool = ImageEditTool.Select;
    private readonly Dictionary<ImageEditTool, ToggleButton> _tools = [];
    /// <summary>Index of the markup Select picked, or -1; Delete removes it.</summary>
    private int _selected = -1;
    /// <summary>Image points of the drag in progress: start and current, or every point for Freehand.</summary>
    private List<SKPoint>? _gesture;
    private Point? _panFrom;
    private double _panX, _panY;
    private bool _fitted;
    private TextBox? _textBox;
    /// <summary>Markup width and text size grow with the picture, so they stay visible on a large photo.</summary>
    private readonly float _thickness, _fontSize;
    private readonly CompositeTransform _transform = new();
    private readonly WriteableBitmap _view;
    private readonly Canvas _area = new() { Background = ReferenceWindow.ThemeBrush("ZennedorBgBrush") };
    private readonly Canvas _overlay = new();
    private readonly Grid _sheet = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Polyline _preview;
    private readonly Rectangle _selection;
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Foreground = ReferenceWindow.ThemeBrush("ZennedorTextDimBrush") };

    public ImageEditorWindow(string path, ImageEditorDocument document)
    {
        _document = document;
        Title = "Редактор — " + System.IO.Path.GetFileName(path);
        _picture = SKBitmap.Decode(document.PngBytes);
        var unit = Math.Max(1f, Math.Max(document.Width, document.Height) / 1000f);
        _thickness = 2 * unit;
        _fontSize = 28 * unit;
        _view = new WriteableBitmap(document.Width, document.Height);
        var markup = new SolidColorBrush(Windows.UI.Color.FromArgb(255, MarkupColor.Red, MarkupColor.Green, MarkupColor.Blue));
        _preview = new Polyline { Stroke = markup, StrokeThickness = _thickness };
        _selection = new Rectangle { Stroke = ReferenceWindow.ThemeBrush("ZennedorAccentLightBrush"), StrokeThickness = _thickness, StrokeDashArray = new() { 4, 3 }, Visibility = Visibility.Collapsed };
        _overlay.Children.Add(_preview);
        _overlay.Children.Add(_selection);
        _sheet.Width = _overlay.Width = document.Width;
        _sheet.Height = _overlay.Height = document.Height;
        _sheet.RenderTransform = _transform;
        _sheet.Children.Add(new Image { Source = _view, Stretch = Stretch.Fill });
        _sheet.Children.Add(_overlay);
        _area.Children.Add(_sheet);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(8), Background = ReferenceWindow.ThemeBrush("ZennedorSurfaceBrush") };
        foreach (var tool in Enum.GetValues<ImageEditTool>())
        {
            var button = new ToggleButton { Content = ToolName(tool), IsChecked = tool == _tool };
            button.Click += (_, _) => ChooseTool(tool);
            _tools[tool] = button;
            toolbar.Children.Add(button);
        }
        foreach (var (text, action) in new (string, Action)[] { ("Отменить", Undo), ("Повторить", Redo), ("Сохранить копию", Save) })
        {
            var button = new Button { Content = text, Style = (Style)Application.Current.Resources["ZennedorTextButton"] };
            button.Click += (_, _) => action();
            toolbar.Children.Add(button);
        }
        toolbar.Children.Add(_status);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(_area, 1);
        root.Children.Add(toolbar);
        root.Children.Add(_area);
        Content = root;

        // The picture first fits the working area (never enlarged) and is centred; the clip keeps a
        // zoomed picture inside it.
        _area.SizeChanged += (_, _) =>
        {
            _area.Clip = new RectangleGeometry { Rect = new Rect(0, 0, _area.ActualWidth, _area.ActualHeight) };
            if (_fitted || _area.ActualWidth <= 0 || _area.ActualHeight <= 0) return;
            _fitted = true;
            var zoom = Math.Min(1, Math.Min(_area.ActualWidth / document.Width, _area.ActualHeight / document.Height));
            _transform.ScaleX = _transform.ScaleY = zoom;
            _transform.TranslateX = (_area.ActualWidth - document.Width * zoom) / 2;
            _transform.TranslateY = (_area.ActualHeight - document.Height * zoom) / 2;
        };
        // Each wheel notch zooms by 1.15 within 0.05–20, holding the picture point under the cursor.
        _area.PointerWheelChanged += (_, e) =>
        {
            var point = e.GetCurrentPoint(_area);
            var zoom = Math.Clamp(_transform.ScaleX * Math.Pow(1.15, point.Properties.MouseWheelDelta / 120.0), 0.05, 20);
            _transform.TranslateX = PreviewZoom.AnchorOffset(point.Position.X, _transform.TranslateX, _transform.ScaleX, zoom);
            _transform.TranslateY = PreviewZoom.AnchorOffset(point.Position.Y, _transform.TranslateY, _transform.ScaleY, zoom);
            _transform.ScaleX = _transform.ScaleY = zoom;
            e.Handled = true;
        };
        _area.PointerPressed += OnPressed;
        _area.PointerMoved += OnMoved;
        _area.PointerReleased += OnReleased;
        _area.PointerCaptureLost += (_, _) => CancelGesture();
        // Editor keys act only while the focus is outside a text box.
        root.KeyDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox) return;
            var control = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
            switch (e.Key)
            {
                case VirtualKey.Z when control: Undo(); break;
                case VirtualKey.Y when control: Redo(); break;
                case VirtualKey.S when control: Save(); break;
                case VirtualKey.Delete: DeleteSelected(); break;
                case VirtualKey.Escape: CancelGesture(); break;
                default: return;
            }
            e.Handled = true;
        };
        // The keys reach the root only from a focused element, so the chosen tool takes the focus.
        root.Loaded += (_, _) => _tools[_tool].Focus(FocusState.Programmatic);
        Redraw();
    }

    private static string ToolName(ImageEditTool tool) => tool switch
    {
        ImageEditTool.Select => "Выбор",
        ImageEditTool.Dimension => "Размер",
        ImageEditTool.Crop => "Кадрировать",
        ImageEditTool.Arrow => "Стрелка",
        ImageEditTool.Line => "Линия",
        ImageEditTool.Freehand => "Карандаш",
        ImageEditTool.Text => "Текст",
        ImageEditTool.Blur => "Размытие",
        ImageEditTool.Redact => "Скрыть",
        _ => "Рамка",
    };

    private void ChooseTool(ImageEditTool tool)
    {
        CancelGesture();
        _tool = tool;
        foreach (var (each, button) in _tools) button.IsChecked = each == tool;
        if (tool != ImageEditTool.Select) { _selected = -1; ShowSelection(); }
    }

    private SKPoint ImagePoint(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_sheet).Position;
        return new SKPoint((float)point.X, (float)point.Y);
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_area);
        if (point.Properties.IsMiddleButtonPressed && _area.CapturePointer(e.Pointer))
        {
            _panFrom = point.Position;
            (_panX, _panY) = (_transform.TranslateX, _transform.TranslateY);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed || _gesture is not null) return;
        // A press elsewhere drops text that Enter has not confirmed.
        DropText();
        var at = ImagePoint(e);
        if (_tool == ImageEditTool.Text) { OpenTextBox(at); e.Handled = true; return; }
        if (_tool == ImageEditTool.Select)
        {
            // The topmost markup under the pointer, the last drawn, is picked.
            _selected = _annotations.FindLastIndex(a => ImageMarkup.Bounds(a).Contains(at));
            ShowSelection();
            if (_selected < 0) return;
        }
        if (!_area.CapturePointer(e.Pointer)) return;
        _gesture = [at];
        e.Handled = true;
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_panFrom is { } from)
        {
            var point = e.GetCurrentPoint(_area).Position;
            _transform.TranslateX = _panX + point.X - from.X;
            _transform.TranslateY = _panY + point.Y - from.Y;
            return;
        }
        if (_gesture is null) return;
        var at = ImagePoint(e);
        if (_tool == ImageEditTool.Freehand || _gesture.Count == 1) _gesture.Add(at);
        else _gesture[1] = at;
        // The drag shows as a thin outline until the button is released: the moved box for
        // Select, the rectangle for the area tools, the stroke itself for the others.
        var end = _gesture[^1];
        IEnumerable<SKPoint> shape = _tool switch
        {
            ImageEditTool.Select => Corners(ImageMarkup.Bounds(_annotations[_selected].Move(end.X - _gesture[0].X, end.Y - _gesture[0].Y))),
            ImageEditTool.Crop or ImageEditTool.Blur or ImageEditTool.Redact or ImageEditTool.Frame => Corners(ImageMarkup.Area(_gesture[0], end)),
            _ => _gesture,
        };
        _preview.Points.Clear();
        foreach (var point in shape) _preview.Points.Add(new Point(point.X, point.Y));
    }

    private static SKPoint[] Corners(SKRect r) =>
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom), new(r.Left, r.Top)];

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        var gesture = _gesture;
        var tool = _tool;
        var selected = _selected;
        CancelGesture();
        // A click without a drag of at least two picture pixels makes nothing.
        if (gesture is not { Count: > 1 } || SKPoint.Distance(gesture[0], gesture[^1]) < 2) return;
        SKPoint start = gesture[0], end = gesture[^1];
        if (tool == ImageEditTool.Select)
        {
            var moved = _annotations[selected].Move(end.X - start.X, end.Y - start.Y);
            Change(list => list[selected] = moved);
            _selected = selected;
            ShowSelection();
            return;
        }
        var annotation = new ImageAnnotation(tool, tool == ImageEditTool.Freehand ? [.. gesture] : [start, end], MarkupColor, _thickness, FontSize: _fontSize);
        // One crop at a time: a new one replaces the last.
        Change(list => { if (tool == ImageEditTool.Crop) list.RemoveAll(a => a.Tool == ImageEditTool.Crop); list.Add(annotation); });
    }

    /// <summary>Ends a drag or pan without making anything; Esc and a lost capture come here too.</summary>
    private void CancelGesture()
    {
        _gesture = null;
        _panFrom = null;
        _preview.Points.Clear();
        _area.ReleasePointerCaptures();
    }

    /// <summary>
    /// The text box sits on the picture at the clicked point, at the size the text will have. Enter
    /// adds the text as markup, Esc drops it.
    /// </summary>
    private void OpenTextBox(SKPoint at)
    {
        var box = new TextBox { MinWidth = 8 * _fontSize, FontSize = _fontSize };
        Canvas.SetLeft(box, at.X);
        Canvas.SetTop(box, at.Y);
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                var text = box.Text.Trim();
                DropText();
                if (text.Length > 0)
                    Change(list => list.Add(new ImageAnnotation(ImageEditTool.Text, [at], MarkupColor, _thickness, text, _fontSize)));
            }
            else if (e.Key == VirtualKey.Escape) DropText();
            else return;
            e.Handled = true;
        };
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        _overlay.Children.Add(box);
        _textBox = box;
    }

    private void DropText()
    {
        if (_textBox is null) return;
        _overlay.Children.Remove(_textBox);
        _textBox = null;
        _tools[_tool].Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Every change, undo and redo ends a drag in progress first, so the drag never reads a
    /// selection that the change has cleared.
    /// </summary>
    private void Change(Action<List<ImageAnnotation>> edit)
    {
        CancelGesture();
        _undo.Push([.. _annotations]);
        _redo.Clear();
        edit(_annotations);
        _selected = -1;
        Redraw();
    }

    private void Undo() => Step(_undo, _redo);
    private void Redo() => Step(_redo, _undo);

    private void Step(Stack<ImageAnnotation[]> from, Stack<ImageAnnotation[]> to)
    {
        if (from.Count == 0) return;
        CancelGesture();
        to.Push([.. _annotations]);
        _annotations = [.. from.Pop()];
        _selected = -1;
        Redraw();
    }

    private void DeleteSelected()
    {
        if (_selected < 0) return;
        var index = _selected;
        Change(list => list.RemoveAt(index));
    }

    /// <summary>
    /// Draws the picture with its markup (crop shown, not applied) straight into the view's pixels.
    /// </summary>
    private void Redraw()
    {
        using (var rendered = ImageMarkup.Render(_picture, _annotations, applyCrop: false))
        using (var stream = _view.PixelBuffer.AsStream())
            stream.Write(rendered.GetPixelSpan());
        _view.Invalidate();
        ShowSelection();
    }

    private void ShowSelection()
    {
        _selection.Visibility = _selected >= 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_selected < 0) return;
        var box = ImageMarkup.Bounds(_annotations[_selected]);
        Canvas.SetLeft(_selection, box.Left);
        Canvas.SetTop(_selection, box.Top);
        _selection.Width = box.Width;
        _selection.Height = box.Height;
    }

    /// <summary>
    /// Writes a new copy beside the original and keeps the editor open; the status line names the
    /// copy or says the save failed.
    /// </summary>
    private async void Save()
    {
        var annotations = _annotations.ToArray();
        try
        {
            var saved = await Task.Run(() => ImageMarkup.SaveCopy(_document.Path, _picture, annotations));
            _status.Text = "Сохранено: " + System.IO.Path.GetFileName(saved);
        }
        catch (Exception error)
        {
            App.Log("image editor save: " + error);
            _status.Text = "Не удалось сохранить копию";
        }
    }
}
