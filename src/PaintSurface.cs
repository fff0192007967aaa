/*
 * A WPF Image control that paints onto an in-memory 32-bit ARGB GDI+ bitmap and republishes it as
 * its Source after every change. Mouse handlers map control coordinates to bitmap pixels and draw
 * round-capped strokes, while Fill, AddText and Load edit the whole image. Each edit first pushes
 * a PNG snapshot onto a bounded undo stack, and Undo restores the latest one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

public sealed class PaintSurface : Image, IDisposable {
  Bitmap bitmap = new Bitmap(1024, 1024, PixelFormat.Format32bppArgb);
  /// <summary>
  /// PNG snapshots with the newest on top, kept to at most 20 by PushUndo.
  /// </summary>
  readonly Stack<byte[]> undo = new Stack<byte[]>();
  bool drawing;
  PointF previous;
  public System.Windows.Media.Color PaintColor = Colors.White;
  public double BrushSize = 24, OpacityAmount = 1; public bool Eraser;
  public PaintSurface() { Width = 512; Height = 512; Stretch = Stretch.Fill; Cursor = Cursors.Cross; Refresh();
    // One snapshot per press makes a whole drag undo as a single step. Mouse capture keeps moves
    // and the release arriving outside the control, and drawing from previous to previous paints a
    // dot for a plain click.
    MouseLeftButtonDown += (s, e) => { PushUndo();drawing = true; previous = Point(e);CaptureMouse();Draw(previous, previous);e.Handled = true; };
    MouseMove += (s, e) => { if(drawing && e.LeftButton == MouseButtonState.Pressed){var p=Point(e);Draw(previous,p);previous=p;}};
    MouseLeftButtonUp += (s, e) => { drawing = false;ReleaseMouseCapture(); };
    LostMouseCapture += (s, e) => drawing = false; }
  /// <summary>
  /// With 512 display pixels and a 1024-pixel bitmap, x=100 maps to 200, so BrushSize is measured
  /// in bitmap pixels.
  /// </summary>
  PointF Point(MouseEventArgs e) { var p = e.GetPosition(this); return new PointF((float)(p.X / ActualWidth * bitmap.Width), (float)(p.Y / ActualHeight * bitmap.Height)); }
  void Draw(PointF a, PointF b) { using (var g = Graphics.FromImage(bitmap)) { g.SmoothingMode = SmoothingMode.AntiAlias;
      // SourceCopy writes transparent pixels outright, whereas blending transparent over them
      // would change nothing.
      g.CompositingMode = Eraser ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
      // An OpacityAmount of 0.5 gives alpha 127, because the cast truncates.
      var c = Eraser ? Color.Transparent : Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B);
      var size = (float)BrushSize;
      using (var pen = new Pen(c, size) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(pen, a, b);
      using (var brush = new SolidBrush(c)) g.FillEllipse(brush, b.X - size/2f, b.Y - size/2f, size, size); } Refresh(); }
  public byte[] Png() { using (var m = new MemoryStream()) { bitmap.Save(m, ImageFormat.Png); return m.ToArray(); } }
  /// <summary>
  /// At 20 entries, Take(19) yields the newest 19, top first. Reversing and pushing them back
  /// restores their order without the oldest.
  /// </summary>
  public void PushUndo() { if (undo.Count == 20) { var items = undo.Take(19).Reverse().ToArray(); undo.Clear(); foreach (var item in items) undo.Push(item); } undo.Push(Png()); }
  /// <summary>
  /// Passes false so that restoring does not push the current image back onto the stack.
  /// </summary>
  public void Undo() { if (undo.Count > 0) Load(undo.Pop(), false); }
  /// <summary>
  /// The size check throws before any snapshot is taken, leaving the bitmap and the stack
  /// unchanged.
  /// </summary>
  public void Load(byte[] png, bool snapshot = true) { using (var m = new MemoryStream(png)) using (var image = System.Drawing.Image.FromStream(m)) { if (image.Width < 16 || image.Height < 16 || image.Width > 4096 || image.Height > 4096) throw new InvalidOperationException("Use an image between 16 and 4096 pixels per side."); if (snapshot) PushUndo();
        // Redrawing into a fresh ARGB bitmap matches Refresh's Bgra32 conversion and frees it from
        // the stream disposed below.
        var next = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(next)) g.DrawImage(image, 0, 0, next.Width, next.Height); bitmap.Dispose(); bitmap = next; } Refresh(); }
  public void Fill(bool clear = false) { PushUndo(); using (var g = Graphics.FromImage(bitmap)) g.Clear(clear ? Color.Transparent : Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B)); Refresh(); }
  /// <summary>
  /// The font is twice BrushSize but at least 8, drawn 8% across and 45% down.
  /// </summary>
  public void AddText(string text) { if (string.IsNullOrWhiteSpace(text)) return; PushUndo(); using (var g = Graphics.FromImage(bitmap)) using (var font = new Font("Segoe UI", Math.Max(8, (float)BrushSize * 2f), System.Drawing.FontStyle.Bold)) using (var brush = new SolidBrush(Color.FromArgb((int)(255 * OpacityAmount), PaintColor.R, PaintColor.G, PaintColor.B))) g.DrawString(text, font, brush, bitmap.Width * 0.08f, bitmap.Height * 0.45f); Refresh(); }
  /// <summary>
  /// The bitmap copies stride padding too, and ARGB's little-endian byte order matches Bgra32.
  /// </summary>
  void Refresh() { var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height); var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb); try { var pixels = new byte[data.Stride * data.Height]; Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); Source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, pixels, data.Stride); } finally { bitmap.UnlockBits(data); } }
  public void Dispose() { bitmap.Dispose(); }
}
