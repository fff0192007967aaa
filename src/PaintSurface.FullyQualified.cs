/*
 * A WPF Image control that paints into a GDI+ 32-bit ARGB bitmap and shows it by copying that
 * bitmap's pixels into a new BitmapSource after every change. Mouse handlers turn a held left
 * button into line strokes. Fill, AddText, Load and each new stroke first save the current bitmap
 * as PNG bytes on a bounded undo stack, which Undo pops and reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class PaintSurface : System.Windows.Controls.Image, IDisposable
{
    private Bitmap bitmap;
    private readonly Stack<byte[]> undo;
    private bool drawing;
    private PointF previous;
    public System.Windows.Media.Color PaintColor;
    public double BrushSize;
    public double OpacityAmount;
    public bool Eraser;

    public PaintSurface()
    {
        bitmap = new Bitmap(1024, 1024, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        undo = new Stack<byte[]>();
        PaintColor = Colors.White;
        BrushSize = 24;
        OpacityAmount = 1;
        Width = 512; Height = 512;
        Stretch = Stretch.Fill;
        Cursor = System.Windows.Input.Cursors.Cross;
        Refresh();
        // The snapshot is taken before the first dab, so one Undo removes the whole stroke.
        // Capturing the mouse keeps moves and the release arriving when the pointer leaves the
        // control.
        MouseLeftButtonDown += (s, e) => { PushUndo(); drawing = true; previous = Point(e); CaptureMouse(); Draw(previous, previous); e.Handled = true; };
        MouseMove += (s, e) => { if (drawing && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { var p = Point(e); Draw(previous, p); previous = p; } };
        MouseLeftButtonUp += (s, e) => { drawing = false; ReleaseMouseCapture(); };
        // Losing capture any other way also ends the stroke, so later moves do not draw.
        LostMouseCapture += (s, e) => { drawing = false; };
    }
    /// <summary>
    /// Scales control coordinates to bitmap pixels, e.g. x=256 on a 512-wide control over a
    /// 1024-wide bitmap gives 512.
    /// </summary>
    private PointF Point(System.Windows.Input.MouseEventArgs e)
    {
        System.Windows.Point p = e.GetPosition(this);
        return new PointF((float)(p.X / ActualWidth * bitmap.Width), (float)(p.Y / ActualHeight * bitmap.Height));
    }
    private void Draw(PointF a, PointF b)
    {
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // SourceCopy with Transparent writes zero alpha outright; under SourceOver a
            // transparent colour would blend to no change.
            g.CompositingMode = Eraser ? System.Drawing.Drawing2D.CompositingMode.SourceCopy : System.Drawing.Drawing2D.CompositingMode.SourceOver;
            // Opacity maps to alpha: 1 gives 255, 0.5 gives 127.
            System.Drawing.Color c = Eraser ? System.Drawing.Color.Transparent : System.Drawing.Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B);
            float size = (float)BrushSize;
            using (var pen = new System.Drawing.Pen(c, size) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawLine(pen, a, b);
            // The end dot makes a click, where a equals b, leave a visible mark.
            using (var brush = new SolidBrush(c))
                g.FillEllipse(brush, b.X - size / 2, b.Y - size / 2, size, size);
        }
        Refresh();
    }
    public byte[] Png()
    {
        using (var stream = new System.IO.MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
    }
    public void PushUndo()
    {
        // At 20 entries, the 19 newest are kept and re-pushed oldest first, dropping the oldest,
        // so the stack never exceeds 20.
        if (undo.Count == 20)
        {
            var keep = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Take(undo, 19)));
            undo.Clear();
            foreach (var value in keep) undo.Push(value);
        }
        undo.Push(Png());
    }
    /// <summary>
    /// Passes false so restoring a snapshot does not push a new one.
    /// </summary>
    public void Undo() { if (undo.Count > 0) Load(undo.Pop(), false); }
    public void Load(byte[] png, bool snapshot = true)
    {
        using (var stream = new System.IO.MemoryStream(png))
        using (var image = System.Drawing.Image.FromStream(stream))
        {
            // The size check runs before the snapshot, so a rejected image leaves the undo stack
            // and bitmap unchanged.
            if (image.Width < 16 || image.Height < 16 || image.Width > 4096 || image.Height > 4096)
                throw new InvalidOperationException("Use an image between 16 and 4096 pixels per side.");
            if (snapshot) PushUndo();
            // Redrawing into a fresh 32bppArgb bitmap keeps the format Refresh expects, whatever
            // format the source image had.
            var replacement = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(replacement)) graphics.DrawImage(image, 0, 0, replacement.Width, replacement.Height);
            bitmap.Dispose();
            bitmap = replacement;
        }
        Refresh();
    }
    public void Fill(bool clear = false)
    {
        PushUndo();
        using (var g = Graphics.FromImage(bitmap)) g.Clear(clear ? System.Drawing.Color.Transparent : System.Drawing.Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B));
        Refresh();
    }
    public void AddText(string text)
    {
        // Blank text returns before snapshotting, so it adds no undo entry.
        if (string.IsNullOrWhiteSpace(text)) return;
        PushUndo();
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font("Segoe UI", Math.Max(8, (float)BrushSize * 2), System.Drawing.FontStyle.Bold))
        using (var brush = new SolidBrush(System.Drawing.Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B)))
            g.DrawString(text, font, brush, bitmap.Width * 0.08f, bitmap.Height * 0.45f);
        Refresh();
    }
    private void Refresh()
    {
        var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Format32bppArgb stores bytes in BGRA order, matching Bgra32, so rows copy straight
            // across with the same stride.
            byte[] pixels = new byte[data.Stride * data.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            Source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, pixels, data.Stride);
        }
        finally { bitmap.UnlockBits(data); }
    }
    /// <summary>
    /// Releases the GDI+ bitmap; the control is not usable for drawing afterward.
    /// </summary>
    public void Dispose() { bitmap.Dispose(); }
}
