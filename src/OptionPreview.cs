/*
 * Draws a picture tile showing a cropped window of its image, given by SourceWindow as fractions
 * of the image. The window is pre-scaled into a cached bitmap that is rebuilt only when the size,
 * the window or the image changes. Hovering animates a zoom of up to 4%, fades a dark veil and
 * draws a border. A click on the tile calls the activate action, and a zoom button in the
 * bottom-right corner opens the original file in a lightbox. The control disposes its image, its
 * cache and its animation.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SolmeDor;

internal sealed class OptionPreview : PictureBox
{
    internal const int TileHeight = 160;
    private readonly UiMotion hover;
    private Bitmap? fittedImage;
    private Size fittedSize;

    internal OptionPreview(Image image, string path, Action activate, string title, string originalPath)
    {
        // The control paints everything itself, double-buffered, and repaints on resize so the fit
        // is recomputed.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Image = image; Tag = path; BackColor = UiTheme.WindowBackground; Cursor = Cursors.Hand;
        Height = TileHeight; TabStop = false;
        AccessibleName = title; AccessibleDescription = "Выбрать вариант. Кнопка увеличения открывает изображение.";
        hover = new UiMotion(Invalidate, UiEasing.Smooth);
        MouseEnter += (_, _) => hover.To(1, UiTheme.PreviewEnterDuration);
        // Leaving runs through LeavePreview, so moving the pointer from the tile onto its zoom
        // button does not drop the hover.
        MouseLeave += (_, _) => LeavePreview();
        Click += (_, _) => activate();
        var zoom = new PreviewZoom { Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Size = new Size(30, 30), AccessibleName = "Увеличить: " + title };
        zoom.Click += (_, _) => ImageLightbox.ShowFile(FindForm(), originalPath, title);
        zoom.MouseEnter += (_, _) => hover.To(1, UiTheme.PreviewEnterDuration);
        zoom.MouseLeave += (_, _) => LeavePreview();
        Controls.Add(zoom);
        // The 30 px zoom button is kept with a 4 px inset from the bottom-right corner (Width −
        // 34).
        SizeChanged += (_, _) => zoom.Location = new Point(Width - 34, Height - 34);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal RectangleF SourceWindow { get; set; } = new(0, 0, 1, 1);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (Image == null || Width < 1 || Height < 1) return;
        PreparePreview();
        // Hover values from 0 to 1 map to a scale from 1 to 1.04, centred on the tile. For
        // example, a 200×150 resting size at hover 0.5 becomes 204×153.
        var motion = 1 + (float)hover.Value * 0.04f;
        var bounds = new RectangleF((Width - restingBounds.Width * motion) / 2, (Height - restingBounds.Height * motion) / 2, restingBounds.Width * motion, restingBounds.Height * motion);
        e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(fittedImage!, bounds, new RectangleF(0, 0, fittedImage!.Width, fittedImage.Height), GraphicsUnit.Pixel);
        // The veil's alpha falls from 16 at rest to 0 at full hover, so the image brightens as it
        // grows.
        using var veil = new SolidBrush(Color.FromArgb((int)(16 * (1 - hover.Value)), 3, 5, 7));
        e.Graphics.FillRectangle(veil, ClientRectangle);
        if (hover.Value > 0.001)
        {
            // The ring's alpha rises with hover, up to 38.
            using var ring = new Pen(Color.FromArgb((int)(38 * hover.Value), UiTheme.LineStrong));
            e.Graphics.DrawRectangle(ring, 0, 0, Width - 1, Height - 1);
        }
    }

    private RectangleF fittedWindow;
    private Image? fittedSource;
    private RectangleF restingBounds;

    private void PreparePreview()
    {
        // The cache is reused only while the client size, the source window and the same Image
        // instance all still match.
        if (fittedImage != null && fittedSize == ClientSize && fittedWindow == SourceWindow && ReferenceEquals(fittedSource, Image)) return;
        // The fractional window is turned into source pixels. For example, (0.5, 0, 0.5, 1) on an
        // 800×600 image gives a span of (400, 0, 400, 600).
        var span = new RectangleF(SourceWindow.X * Image!.Width, SourceWindow.Y * Image.Height, SourceWindow.Width * Image.Width, SourceWindow.Height * Image.Height);
        // Continuing that example on a 200×160 tile, the scale is min(0.5, 0.267) = 0.267, so the
        // resting size is about 107×160.
        var scale = Math.Min((float)Width / span.Width, (float)Height / span.Height);
        restingBounds = new RectangleF(0, 0, span.Width * scale, span.Height * scale);
        // The hover grows only to 104%; a permanent margin keeps that animation on the prepared
        // bitmap instead of forcing a GDI interpolation for the whole card from the source file.
        var buffer = new Bitmap(Math.Max(1, (int)Math.Ceiling(restingBounds.Width * 2.1f)), Math.Max(1, (int)Math.Ceiling(restingBounds.Height * 2.1f)), PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(buffer))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(Image, new RectangleF(0, 0, buffer.Width, buffer.Height), span, GraphicsUnit.Pixel);
        }
        // The old bitmap is disposed only after its replacement is fully drawn.
        fittedImage?.Dispose(); fittedImage = buffer; fittedSize = ClientSize; fittedWindow = SourceWindow; fittedSource = Image;
    }

    // Card edges reopen the pointer-hit surface before Windows necessarily reports the mouse as
    // leaving the older gesture area. Reading the screen cursor here stops enter/leave animation feedback.
    private void LeavePreview() { if (IsHandleCreated && !IsDisposed) BeginInvoke(() => { if (!IsDisposed && !ClientRectangle.Contains(PointToClient(Cursor.Position))) hover.To(0, UiTheme.PreviewExitDuration); }); }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Resetting hover while the tile is hidden makes it start at rest when shown again.
        if (!Visible) hover?.Set(0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            hover.Dispose();
            fittedImage?.Dispose(); fittedImage = null;
            // The image passed to the constructor is disposed here, so callers hand over ownership
            // of it.
            Image?.Dispose();
            Image = null;
        }
        base.Dispose(disposing);
    }
}
