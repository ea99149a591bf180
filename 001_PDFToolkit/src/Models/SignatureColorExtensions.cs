/*
 * Maps each SignatureColor value to a display colour, a "#RRGGBB" string and a user-facing name.
 * ToHexString goes through ToColor, so the two always agree. Original, Black and any value not
 * listed all produce black; ToDisplayName names an unlisted value "Black" as well.
 */
using System.Windows.Media;

namespace PDFToolkit.Models
{
    public static class SignatureColorExtensions
    {
        /// <summary>
        /// Original shares Black's RGB (0, 0, 0).
        /// </summary>
        public static Color ToColor(this SignatureColor color) => color switch
        {
            SignatureColor.Original => Color.FromRgb(0, 0, 0),
            SignatureColor.Black => Color.FromRgb(0, 0, 0),
            SignatureColor.DarkBlue => Color.FromRgb(0, 0, 139),
            SignatureColor.RoyalBlue => Color.FromRgb(65, 105, 225),
            SignatureColor.Blue => Color.FromRgb(0, 0, 255),
            SignatureColor.Red => Color.FromRgb(220, 20, 60),
            _ => Color.FromRgb(0, 0, 0)
        };

        /// <summary>
        /// The swatch colour as an "#RRGGBB" string.
        /// </summary>
        public static string ToHexString(this SignatureColor color)
        {
            var c = color.ToColor();
            // Each channel is written as two uppercase hex digits, so RoyalBlue (65, 105, 225)
            // becomes "#4169E1".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        public static string ToDisplayName(this SignatureColor color) => color switch
        {
            SignatureColor.Original => "Original",
            SignatureColor.Black => "Black",
            SignatureColor.DarkBlue => "Dark Blue",
            SignatureColor.RoyalBlue => "Royal Blue",
            SignatureColor.Blue => "Blue",
            SignatureColor.Red => "Red",
            _ => "Black"
        };
    }
}
