/*
 * Converts "#RRGGBB" or "#AARRGGBB" theme tokens into WinUI Color values.
 */
using Windows.UI;

namespace ZenneDor.App;

public static class XamlHelper
{
    /// <summary>Parses Zennedor's theme tokens such as #0F1720 or #FF24384B.</summary>
    public static Color ColorFromHex(string hex)
    {
        hex = hex.TrimStart('#');
        // Six digits give alpha 255. For "#FF24384B", alpha is FF, and the last six digits give
        // red 24, green 38 and blue 4B.
        byte alpha = hex.Length == 8 ? Convert.ToByte(hex[..2], 16) : (byte)255;
        byte red = Convert.ToByte(hex[^6..^4], 16), green = Convert.ToByte(hex[^4..^2], 16), blue = Convert.ToByte(hex[^2..], 16);
        return Color.FromArgb(alpha, red, green, blue);
    }

    internal static byte HexByte(string text) => Convert.ToByte(text, 16);
}
