/*
 * Converts WPF colors to and from HTML-style color strings through System.Drawing.Color and
 * ColorTranslator, copying the alpha, red, green and blue channels unchanged in each direction.
 */
using System.Windows.Media;

namespace DALNELIO.COM.Universal.WPF
{
    public static class ColorHelper
    {
        public static string ColorToString(Color color)
        {
            return System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public static Color StringToColor(string color)
        {
            var drawingColor = System.Drawing.ColorTranslator.FromHtml(color);
            return Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }
    }
}
