/*
 * Draws text with TextRenderer using ClearType grid-fit hinting only for the duration of the call,
 * keeping the caller's clipping and translation, and puts back the earlier hint even if drawing
 * throws.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolmeDor
{
    internal static class UiText
    {
        internal static void Draw(
            Graphics graphics,
            string text,
            Font font,
            Rectangle bounds,
            Color color,
            TextFormatFlags flags)
        {
            var previousHint = graphics.TextRenderingHint;
            try
            {
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The two Preserve flags are OR-ed onto the caller's flags, so callers cannot turn
                // them off.
                TextRenderer.DrawText(
                    graphics,
                    text,
                    font,
                    bounds,
                    color,
                    flags | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
            finally
            {
                graphics.TextRenderingHint = previousHint;
            }
        }
    }
}
