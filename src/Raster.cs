using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FenneRa.PrintUtility;

/// <summary>
/// Captures the HTML through the printer at the device's dpi and reduces it to a
/// one-bit bitmap. Without a fixed height the captured height is used, so a tall
/// receipt is never clipped.
/// </summary>
public static class Raster
{
    public static async Task<MonoBitmap> RenderAsync(HtmlPrinter printer, string html, int widthPx, int heightPx, int dpi, bool dither)
    {
        // Device pixels per CSS pixel; at 203 dpi, s ≈ 2.115, so 576 px becomes 273 CSS px after
        // rounding up.
        double s = dpi / 96.0;
        int cssW = (int)Math.Ceiling(widthPx / s);
        // Zero asks for the full content height of the page.
        int cssH = heightPx > 0 ? (int)Math.Ceiling(heightPx / s) : 0;
        using var stream = await printer.CaptureAsync(html, cssW, cssH, s);
        using var shot = new Bitmap(stream);
        int w = widthPx;
        // The caller's width is always used; with no fixed height, the captured height is.
        int h = heightPx > 0 ? heightPx : shot.Height;

        var mono = new MonoBitmap(w, h);
        var data = shot.LockBits(new Rectangle(0, 0, shot.Width, shot.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = data.Stride;
            var px = new byte[stride * shot.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            // Luma over white — transparent renders as white.
            float[] gray = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixels outside the capture count as white paper.
                    if (x >= shot.Width || y >= shot.Height) { gray[y * w + x] = 255f; continue; }
                    int i = y * stride + x * 4;
                    float a = px[i + 3] / 255f;
                    // Rec. 601 weights on BGRA bytes, blended over white by alpha: opaque red
                    // (255,0,0) gives about 76, so it prints black.
                    float v = (0.299f * px[i + 2] + 0.587f * px[i + 1] + 0.114f * px[i]) * a + 255f * (1f - a);
                    gray[y * w + x] = v;
                }
            // 50% threshold, or Floyd–Steinberg error diffusion for photos.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float v = gray[y * w + x];
                    bool black = v < 128f;
                    if (dither)
                    {
                        // The quantisation error is pushed to pixels not yet visited, with weights
                        // 7, 3, 5, 1 out of 16.
                        float err = v - (black ? 0f : 255f);
                        if (x + 1 < w) gray[y * w + x + 1] += err * 7f / 16f;
                        if (y + 1 < h) { if (x > 0) gray[(y + 1) * w + x - 1] += err * 3f / 16f; gray[(y + 1) * w + x] += err * 5f / 16f; if (x + 1 < w) gray[(y + 1) * w + x + 1] += err * 1f / 16f; }
                    }
                    if (black) mono.Set(x, y);
                }
        }
        finally { shot.UnlockBits(data); }
        return mono;
    }
}
