using System.Drawing;
using System.Drawing.Imaging;

namespace FenneRa.PrintUtility;

/// <summary>
/// A picture of what is on the screens right now.
///
/// One JPEG per screen, up to four, in the order Windows lists them.
///
/// A screen that will not grab is left out rather than being sent blank.
/// </summary>
public static class Screenshot
{
    // Wider screens are scaled down to this width, which is still readable
    // in the viewer.
    private const int MaxWidth = 1920;

    public sealed record Shot(int Index, int Width, int Height, byte[] Jpeg);

    /// <summary>
    /// Every screen once, up to four, in the order Windows lists them.
    /// An empty list when nothing at all could be taken; a screen that will not
    /// grab is left out rather than sent blank.
    /// </summary>
    public static List<Shot> CaptureAll()
    {
        var shots = new List<Shot>();
        var screens = Screen.AllScreens;

        // With no JPEG encoder installed nothing can be sent, so the list comes back empty.
        var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/jpeg");
        if (codec is null)
        {
            return shots;
        }

        using var quality = new EncoderParameters(1);
        // Quality 70 on the 0–100 scale keeps text readable while keeping frames small.
        quality.Param[0] = new EncoderParameter(Encoder.Quality, 70L);

        // At most four screens; Index keeps Windows' numbering even when an earlier screen is
        // skipped.
        for (var i = 0; i < screens.Length && i < 4; i++)
        {
            try
            {
                var bounds = screens[i].Bounds;
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    continue;
                }

                using var full = new Bitmap(bounds.Width, bounds.Height);
                using (var g = Graphics.FromImage(full))
                {
                    // Bounds are in desktop coordinates, so a screen left of the primary has a
                    // negative Left.
                    g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                }

                // A 4K panel would send a needlessly large file; scale it down.
                Bitmap picture = full;
                Bitmap? scaled = null;
                if (bounds.Width > MaxWidth)
                {
                    // Height follows the width ratio: 3840×2160 becomes 1920×1080.
                    var h = (int)Math.Round(bounds.Height * (double)MaxWidth / bounds.Width);
                    scaled = new Bitmap(full, MaxWidth, h);
                    picture = scaled;
                }

                using var ms = new MemoryStream();
                picture.Save(ms, codec, quality);

                shots.Add(new Shot(i, picture.Width, picture.Height, ms.ToArray()));
                // The original is disposed by its using; only the scaled copy needs disposing
                // here. If Save throws, it is left to the finalizer.
                scaled?.Dispose();
            }
            catch (Exception e)
            {
                Log.Write($"support: screen {i} could not be captured — {e.Message}");
            }
        }

        return shots;
    }
}
