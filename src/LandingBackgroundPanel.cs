/*
 * Loads both images once into memory-backed bitmaps, composes them into one cached frame bitmap
 * the size of the panel, and draws that frame in OnPaintBackground. A size change discards the
 * frame, and the next paint rebuilds it. Dispose frees the frame and both images.
 */
using System.Drawing.Drawing2D;

namespace SolmeDor;

/// <summary>
/// The landing screen's backdrop: Assets/UI/landing-background.jpg scaled to cover the panel under
/// a dark veil, with Assets/UI/solrotor-logo.png centred above. Without the files it paints the
/// theme's gradient. PrepareFrame renders the frame for the current size ahead of painting.
/// </summary>
internal sealed class LandingBackgroundPanel : SmoothPanel
{
    private readonly Image? background;
    private readonly Image? logo;
    /// <summary>
    /// Valid only for the current Width and Height; null means it must be rebuilt.
    /// </summary>
    private Bitmap? frame;

    internal bool HasBackground => background != null;
    internal bool HasLogo => logo != null;

    internal LandingBackgroundPanel(string root)
    {
        background = Load(Path.Combine(root, "Assets", "UI", "landing-background.jpg"));
        logo = Load(Path.Combine(root, "Assets", "UI", "solrotor-logo.png"));
        BackColor = UiTheme.WindowBackground;
        // The old frame is freed at once and the panel repaints, which rebuilds the frame at the
        // new size.
        SizeChanged += (_, _) => { frame?.Dispose(); frame = null; Invalidate(); };
    }

    private static Image? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // The file is copied into memory and the image redrawn into a new Bitmap, so the
            // returned image needs neither the stream nor the file. Unreadable images give null,
            // and the panel paints the gradient instead.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var source = Image.FromStream(stream);
            return new Bitmap(source);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or OutOfMemoryException) { return null; }
    }

    internal void PrepareFrame()
    {
        // A zero-sized panel gets no frame, because a Bitmap cannot have a zero dimension.
        if (frame != null || Width <= 0 || Height <= 0) return;
        frame = new Bitmap(Width, Height);
        using var g = Graphics.FromImage(frame);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (background != null)
        {
            // Cover scaling: a 2000x2000 image on a 1000x500 panel scales by max(0.5, 0.25) = 0.5
            // to 1000x1000 and is drawn at y = -250, cropping top and bottom equally.
            var scale = Math.Max(Width / (double)background.Width, Height / (double)background.Height);
            var size = new Size((int)Math.Ceiling(background.Width * scale), (int)Math.Ceiling(background.Height * scale));
            g.DrawImage(background, new Rectangle((Width - size.Width) / 2, (Height - size.Height) / 2, size.Width, size.Height));
            // Alpha 120 of 255 dims the photo toward the window colour so the logo stands out.
            using var veil = new SolidBrush(Color.FromArgb(120, UiTheme.WindowBackground));
            g.FillRectangle(veil, ClientRectangle);
        }
        else
        {
            using var gradient = new LinearGradientBrush(ClientRectangle, UiTheme.SurfaceRaised, UiTheme.WindowBackground, LinearGradientMode.Vertical);
            g.FillRectangle(gradient, ClientRectangle);
        }
        if (logo != null)
        {
            // The logo is never enlarged: an 800x200 logo on a 1000x600 panel scales by min(1,
            // 0.625, 1.05) = 0.625 to 500x125, with its top at y = 108.
            var scale = Math.Min(1.0, Math.Min(Width * 0.5 / logo.Width, Height * 0.35 / logo.Height));
            var size = new Size((int)(logo.Width * scale), (int)(logo.Height * scale));
            g.DrawImage(logo, new Rectangle((Width - size.Width) / 2, (int)(Height * 0.18), size.Width, size.Height));
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        PrepareFrame();
        // The frame stays null only for a zero-sized panel, which then falls back to the default
        // background paint.
        if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        else base.OnPaintBackground(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { frame?.Dispose(); background?.Dispose(); logo?.Dispose(); }
        base.Dispose(disposing);
    }
}
