namespace FenneRa.PrintUtility.Tests;

[Collection("app")]
public sealed class RasterTests(App app)
{
    /// <summary>
    /// Height 0 renders the whole page, however tall.
    /// </summary>
    private Task<MonoBitmap> Render(string html, int widthPx, int dpi, bool dither)
        => app.OnUi(() => Raster.RenderAsync(app.Printer, html, widthPx, 0, dpi, dither));

    /// <summary>
    /// Counts set dots in rows [fromRow, toRow). Bit 7 of each byte is the leftmost dot.
    /// </summary>
    private static int Ink(MonoBitmap bmp, int fromRow, int toRow)
        => Enumerable.Range(fromRow, toRow - fromRow).Sum(y => Enumerable.Range(0, bmp.Width).Count(x => (bmp.Bits[y * bmp.Stride + x / 8] & 0x80 >> x % 8) != 0));

    [Fact]
    public async Task ThresholdIsHalfGrayAndDitheringSpreadsTheGray()
    {
        // At 96 dpi a CSS pixel is a printer dot: 20 rows one step darker than half gray, 20 rows of
        // half gray, then paper.
        const string page = "<html><head></head><body style='margin:0'><div style='height:20px;background:#7f7f7f'></div>"
            + "<div style='height:20px;background:#808080'></div></body></html>";
        var plain = await Render(page, 100, 96, dither: false);
        // #7f7f7f is just below the threshold, so all 20 × 100 dots are inked. #808080 is not
        // inked.
        Assert.Equal(20 * 100, Ink(plain, 0, 20));
        Assert.Equal(0, Ink(plain, 20, plain.Height));

        var dithered = await Render(page, 100, 96, dither: true);
        // Rows 20 and 40 are skipped because diffused error spills across band edges. The middle
        // 18 rows should be 45–55% inked, which is 810–990 of 1800 dots.
        Assert.InRange(Ink(dithered, 21, 39), 18 * 100 * 45 / 100, 18 * 100 * 55 / 100);
        Assert.Equal(0, Ink(dithered, 41, dithered.Height));
    }

    [Fact]
    public async Task ATallReceiptIsCapturedInTilesAndStitchedInPlace()
    {
        // Black bands 50 CSS px tall every 400 px, down a page far taller than the screen.
        var logged = File.ReadAllText(UtilitySettings.LogPath).Length;
        var bands = string.Concat(Enumerable.Range(0, 6).Select(_ => "<div style='height:50px;background:#000'></div><div style='height:350px'></div>"));
        var bmp = await Render($"<html><head></head><body style='margin:0'>{bands}</body></html>", 576, 203, dither: false);

        // At 203 dpi a CSS pixel is about 2.115 dots, so the 2400 px page is about 5075 rows, ±3.
        double s = 203 / 96.0;
        Assert.InRange(bmp.Height, (int)(2400 * s) - 3, (int)(2400 * s) + 3);
        for (int band = 0; band < 6; band++)
        {
            // Band edges are rounded inward. Two rows are left out on each side so rounding and
            // tile seams do not count.
            int top = (int)Math.Ceiling(band * 400 * s), bottom = (int)((band * 400 + 50) * s), next = (int)((band + 1) * 400 * s);
            Assert.Equal((bottom - top - 4) * 576, Ink(bmp, top + 2, bottom - 2));
            Assert.Equal(0, Ink(bmp, bottom + 2, Math.Min(next - 2, bmp.Height)));
        }
        // The regex needs at least 2 tiles, so the page must not be captured in one pass.
        Assert.Matches(@"capture in [2-9]\d* tiles", File.ReadAllText(UtilitySettings.LogPath).Substring(logged));
    }
}
