using System.Drawing;

namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// Colours of the status LED as the settings hold them (#RRGGBB) and the presets offered for it.
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// The preset colours: a name (unique, also used in element ids) and the colour.
    /// </summary>
    public static IReadOnlyList<(string Name, Color ColorValue)> BaseColorList { get; } =
    [
        ("Blue", HexStringToColor("#005596")),
        ("Red", Color.FromArgb(255, 0, 0)),
        ("Green", Color.FromArgb(0, 255, 0)),
        ("Yellow", Color.FromArgb(255, 255, 0)),
        ("Cyan", Color.FromArgb(0, 255, 255)),
        ("Magenta", Color.FromArgb(255, 0, 255)),
        ("White", Color.FromArgb(255, 255, 255))
    ];

    /// <summary>
    /// Writes the colour as #RRGGBB.
    /// </summary>
    public static string ToHtml(this Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Reads a colour written as #RRGGBB (or an HTML colour name).
    /// </summary>
    public static Color HexStringToColor(string hex) => ColorTranslator.FromHtml(hex);

    /// <summary>
    /// Black on light colours, white on dark ones (by the perceived brightness).
    /// </summary>
    public static Color ContrastColor(this Color color) =>
        0.299 * color.R + 0.587 * color.G + 0.114 * color.B > 127.5 ? Color.Black : Color.White;

    /// <summary>
    /// The colour of a button under the mouse: a sixth nearer to the contrast colour.
    /// </summary>
    public static Color HoverColor(this Color color)
    {
        var target = color.ContrastColor();
        int Mix(byte from, byte to) => from + (to - from) / 6;
        return Color.FromArgb(Mix(color.R, target.R), Mix(color.G, target.G), Mix(color.B, target.B));
    }

    /// <summary>
    /// A fraction from 0 to 1 as a byte from 0 to 255.
    /// </summary>
    public static byte DoubleToByte(this double fraction) => (byte)Math.Round(Math.Clamp(fraction, 0, 1) * 255);
}
