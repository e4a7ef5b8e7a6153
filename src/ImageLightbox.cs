namespace SolmeDor;

/// <summary>Shows one preview image enlarged over the owner; a click or Esc closes it.</summary>
internal static class ImageLightbox
{
    internal static void ShowFile(IWin32Window? owner, string path, string title)
    {
        Image image;
        // The file is read into memory so the lightbox never locks the extracted preview.
        using (var stream = new MemoryStream(File.ReadAllBytes(path)))
        using (var source = Image.FromStream(stream)) image = new Bitmap(source);
        using var form = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterParent,
            BackColor = UiTheme.WindowBackground, KeyPreview = true, ShowInTaskbar = false
        };
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        var scale = Math.Min(1.0, Math.Min((area.Width - 80) / (double)image.Width, (area.Height - 80) / (double)image.Height));
        form.ClientSize = new Size(Math.Max(200, (int)(image.Width * scale)), Math.Max(150, (int)(image.Height * scale)));
        var picture = new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
        picture.Click += (_, _) => form.Close();
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };
        form.Controls.Add(picture);
        form.ShowDialog(owner);
        image.Dispose();
    }
}
