/*
 * The application's resources, written in C# because the XAML compiler cannot run in this build:
 * the WinUI control styles (XamlControlsResources) with the type information they load by, and the
 * calm dark-violet theme that every window looks up by key. The colours are the ones the windows
 * already use directly: the #1D1E3B background of title bars and the 3D view, #2D2B63 for pressed
 * and hovered surfaces, #E6E3F1 text, the #8A6EAF accent and the pastel gradient of box selection.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace ZenneDor.App;

public partial class App : Application, IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider? _controlsMetadata;

    private void InitializeComponent()
    {
        // Stands in for the metadata provider the XAML compiler would generate, so the control
        // templates inside XamlControlsResources find their types.
        XamlControlsXamlMetaDataProvider.Initialize();
        _controlsMetadata = new XamlControlsXamlMetaDataProvider();
        RequestedTheme = ApplicationTheme.Dark;
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(new XamlControlsResources());

        SolidColorBrush Solid(string key, string hex)
        {
            var brush = new SolidColorBrush(XamlHelper.ColorFromHex(hex));
            resources[key] = brush;
            return brush;
        }
        Solid("ZennedorBgBrush", "#1D1E3B");
        var surface = Solid("ZennedorSurfaceBrush", "#25264A");
        var hover = Solid("ZennedorHoverBrush", "#2D2B63");
        var border = Solid("ZennedorBorderBrush", "#3B3A6E");
        var text = Solid("ZennedorTextBrush", "#E6E3F1");
        Solid("ZennedorTextDimBrush", "#A9A4C6");
        Solid("ZennedorMuted", "#8D88AD");
        var lilac = Solid("ZennedorTextLilacBrush", "#C9BBEF");
        var accent = Solid("ZennedorAccentBrush", "#8A6EAF");
        Solid("ZennedorAccentLightBrush", "#AF94E5");
        Solid("ZennedorYellowBrush", "#F0C85B");
        Solid("ZennedorLabelBrush", "#E798AC");

        // Progress bars take their colours from this gradient, the same stops as box selection.
        var gradient = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 0) };
        string[] stops = ["#E798AC", "#F0C85B", "#91D7AE", "#99C7EA", "#AF94E5", "#E798AC"];
        for (int i = 0; i < stops.Length; i++)
            gradient.GradientStops.Add(new GradientStop { Color = XamlHelper.ColorFromHex(stops[i]), Offset = i / (double)(stops.Length - 1) });
        resources["FileTouchGradientBrush"] = gradient;
        // Text first; the icon fonts after it supply the menu glyphs that the text font lacks.
        resources["BaseFontFamily"] = new FontFamily("Segoe UI Variable Text, Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets");

        resources["ZennedorIconButton"] = CreateStyle(typeof(Button),
            (Control.BackgroundProperty, new SolidColorBrush(Microsoft.UI.Colors.Transparent)),
            (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.ForegroundProperty, accent),
            (Control.CornerRadiusProperty, new CornerRadius(6)),
            (FrameworkElement.MinWidthProperty, 0d),
            (FrameworkElement.MinHeightProperty, 0d));
        resources["ZennedorPrimaryButton"] = CreateStyle(typeof(Button),
            (Control.BackgroundProperty, hover),
            (Control.ForegroundProperty, text),
            (Control.BorderBrushProperty, accent),
            (Control.BorderThicknessProperty, new Thickness(1)),
            (Control.CornerRadiusProperty, new CornerRadius(6)),
            (Control.PaddingProperty, new Thickness(16, 8, 16, 8)),
            (Control.FontWeightProperty, Microsoft.UI.Text.FontWeights.SemiBold));
        resources["ZennedorTextButton"] = CreateStyle(typeof(Button),
            (Control.BackgroundProperty, new SolidColorBrush(Microsoft.UI.Colors.Transparent)),
            (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.ForegroundProperty, lilac),
            (Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        resources["ZennedorCard"] = CreateStyle(typeof(Border),
            (Border.BackgroundProperty, surface),
            (Border.BorderBrushProperty, border),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(8)));
        Resources = resources;
    }

    private static Style CreateStyle(Type target, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(target);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    public IXamlType GetXamlType(Type type) => _controlsMetadata!.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controlsMetadata!.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _controlsMetadata!.GetXmlnsDefinitions();
}
