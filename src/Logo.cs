using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MultiRoomPlayer;

/// <summary>Five rounded bars on a green tile. Code-drawn rather than image-scaled, so every
/// icon size comes from the same shapes.</summary>
internal static class Logo
{
    /// <summary>
    /// Bar heights as fractions of the tile side; the bars are centred vertically, so each spans (1
    /// - a)/2 to (1 + a)/2.
    /// </summary>
    private static readonly double[] Bars = { 0.26, 0.5, 0.36, 0.62, 0.3 };

    // Draws the tile into `dc` on an s×s canvas.
    public static void Draw(DrawingContext dc, double s)
    {
        var tile = new LinearGradientBrush(Color.FromRgb(60, 240, 130), Color.FromRgb(10, 134, 66), new Point(0, 0), new Point(1, 1));
        dc.DrawRoundedRectangle(tile, null, new Rect(0, 0, s, s), s * 0.24, s * 0.24);
        var sheen = new LinearGradientBrush(Color.FromArgb(56, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), new Point(0, 0), new Point(0, 1));
        // The sheen uses the same corner radius over the top 55%, so its upper corners match the
        // tile's; its alpha fades from 56 to 0 downwards.
        dc.DrawRoundedRectangle(sheen, null, new Rect(0, 0, s, s * 0.55), s * 0.24, s * 0.24);

        var bar = new SolidColorBrush(Color.FromRgb(11, 18, 14));
        double barW = s * 0.092, gap = s * 0.058;
        // Five bars and four gaps: 5×0.092 + 4×0.058 = 0.692 of the side, leaving 0.154 margin on
        // each side once centred.
        double total = Bars.Length * barW + (Bars.Length - 1) * gap;
        double x = (s - total) / 2d;

        foreach (double a in Bars)
        {
            double h = s * a;
            // Radius of half the bar width gives fully round ends.
            dc.DrawRoundedRectangle(bar, null, new Rect(x, (s - h) / 2d, barW, h), barW / 2d, barW / 2d);
            x += barW + gap;
        }
    }

    public static BitmapSource Render(int px)
    {
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
            Draw(dc, px);
        // 96 DPI makes one device-independent unit equal one pixel, so Draw's s equals px.
        var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Frozen so the bitmap can be handed to encoders without thread affinity.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Writes the classic multi-size .ico — an .ico file is just a directory of PNGs,
    /// and every frame carries its own alpha, which is what makes the rounded corners hold up
    /// against the taskbar and Explorer.</summary>
    public static void SaveIco(string path)
    {
        var sizes = new[] { 16, 24, 32, 48, 64, 256 };
        var frames = sizes.Select(sz =>
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(Render(sz)));
            using var ms = new MemoryStream();
            png.Save(ms);
            return ms.ToArray();
        }).ToList();

        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        w.Write((short)0);                 // reserved
        w.Write((short)1);                 // type: icon
        w.Write((short)sizes.Length);
        // Data starts after the 6-byte header and one 16-byte entry per frame: 6 + 16×6 = 102 for
        // the first PNG.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // Width and height are single bytes, so 256 cannot fit and is written as 0.
            w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));   // 0 ⇒ 256
            w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
            w.Write((byte)0);              // palette
            w.Write((byte)0);              // reserved
            w.Write((short)1);             // colour planes
            w.Write((short)32);            // bits per pixel
            // Entry order must match the order frames are written below, since offsets accumulate
            // in that order.
            w.Write(frames[i].Length);
            w.Write(offset);
            offset += frames[i].Length;
        }
        foreach (byte[] f in frames)
            w.Write(f);
    }
}
