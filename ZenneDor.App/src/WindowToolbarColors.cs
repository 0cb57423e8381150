/*
 * Wires toolbar buttons to the app's accent brushes and SVG icons, swapping colour or icon on
 * pointer enter and exit, and keeping disabled buttons dimmed and off the hover look.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZenneDor.App;

internal static class WindowToolbarColors
{
    public static void Apply(Button button)
    {
        // Each Apply call has its own hover flag, shared by its event handlers, so the buttons do
        // not affect each other.
        bool hover = false;
        void Refresh()
        {
            button.Foreground = (Brush)Application.Current.Resources[hover && button.IsEnabled ? "ZennedorAccentLightBrush" : "ZennedorAccentBrush"];
            // Disabled buttons use the plain accent brush at 35% opacity, even while the pointer
            // is over them.
            button.Opacity = button.IsEnabled ? 1 : 0.35;
        }
        button.PointerEntered += (_, _) => { hover = true; Refresh(); };
        button.PointerExited += (_, _) => { hover = false; Refresh(); };
        button.IsEnabledChanged += (_, _) => Refresh();
        // Overrides the button template's own hover and pressed foreground, which would otherwise
        // replace the brush set by Refresh.
        button.Resources["ButtonForegroundPointerOver"] = Application.Current.Resources["ZennedorAccentLightBrush"];
        button.Resources["ButtonForegroundPressed"] = Application.Current.Resources["ZennedorAccentLightBrush"];
        Refresh();
    }

    public static void Icon(Button button, string file, double size = 28)
    {
        // The hover icon name is derived from the file name, so "back.svg" expects
        // "back-hover.svg" beside it.
        SvgImageSource normal = Asset(file), hover = Asset(Path.GetFileNameWithoutExtension(file) + "-hover.svg");
        var image = new Image { Source = normal, Width = size, Height = size };
        button.Content = image;
        button.PointerEntered += (_, _) => image.Source = button.IsEnabled ? hover : normal;
        button.PointerExited += (_, _) => image.Source = normal;
        button.IsEnabledChanged += (_, _) => { if (!button.IsEnabled) image.Source = normal; };
    }

    /// <summary>
    /// Resolves names against the Assets folder under the application's base directory.
    /// </summary>
    internal static SvgImageSource Asset(string name) =>
        new(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", name)));
}
