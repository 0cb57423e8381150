/*
 * Static display helpers for bindings turn strings, sizes, flags and UTC dates into visibility,
 * brushes, dimensions and text. LabelBrush forces tag colours opaque and lightens near-black ones,
 * judged by WCAG relative luminance from Luminance and Lf.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public static class Converters
{
    public static Visibility NonEmptyToVisible(string value) =>
        string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    public static Brush HexToBrush(string hex)
        => new SolidColorBrush(XamlHelper.ColorFromHex(string.IsNullOrEmpty(hex) ? "#FFFFFF" : hex));
    public static double TileWidth(int thumb) => thumb;
    /// <summary>
    /// Keeps a 4:3 thumbnail, so 200 gives 150.
    /// </summary>
    public static double ThumbHeight(int thumb) => thumb * 0.75;
    public static int FolderNameLines(bool isFolder) => isFolder ? 2 : 1;
    public static TextWrapping FolderNameWrapping(bool isFolder) => isFolder ? TextWrapping.Wrap : TextWrapping.NoWrap;
    /// <summary>
    /// DateTime.MinValue marks an unknown date and shows as empty; other values are converted to
    /// local time and formatted as day.month.year hours:minutes.
    /// </summary>
    public static string LocalDate(DateTime utc) => utc == DateTime.MinValue ? "" : utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public static Brush LabelBrush(string hex)
    {
        // An empty hex gets a default colour and is never lightened below.
        var color = string.IsNullOrEmpty(hex) ? XamlHelper.ColorFromHex("#E6E3F1") : XamlHelper.ColorFromHex(hex);
        // Tag colours are only surface colours.  Remove any old alpha
        // value so text legibility does not depend on what is behind it.
        color = Windows.UI.Color.FromArgb(255, color.R, color.G, color.B);
        // Each channel moves 45% toward 255, so pure black becomes 114,114,114 once the byte cast
        // truncates 114.75.
        if (!string.IsNullOrEmpty(hex) && Luminance(color) < 0.12)
        {
            // Keep the colour visibly intentional on dark glass while
            // raising a near-black tag enough for accessible contrast.
            color = Windows.UI.Color.FromArgb(color.A,
                (byte)(color.R + (255 - color.R) * 0.45),
                (byte)(color.G + (255 - color.G) * 0.45),
                (byte)(color.B + (255 - color.B) * 0.45));
        }
        return new SolidColorBrush(color);
    }

    // WCAG relative luminance in linear-light space.  A simple 8-bit
    // average misclassifies saturated colours and forces wrong text
    // colours (for example white text on yellow).
    private static double Luminance(Windows.UI.Color c)
        => 0.2126 * Lf(c.R) + 0.7152 * Lf(c.G) + 0.0722 * Lf(c.B);
    /// <summary>
    /// Standard sRGB-to-linear step: small values scale linearly and larger ones follow the 2.4
    /// power curve, so 0 maps to 0 and 255 to 1.
    /// </summary>
    internal static double Lf(byte v)
    {
        double n = v / 255.0;
        return n <= 0.03928 ? n / 12.92 : Math.Pow((n + 0.055) / 1.055, 2.4);
    }
}
