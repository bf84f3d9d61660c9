using System.Text;

namespace FenneRa.PrintUtility.Tests;

public sealed class LanguagesTests
{
    private static MonoBitmap Page(int width, int height)
    {
        var bmp = new MonoBitmap(width, height);
        // One dot per row, moving along the row and wrapping, so every row carries data and strips
        // can be matched.
        for (int y = 0; y < height; y++) bmp.Set(y % width, y);
        return bmp;
    }

    private static int Find(byte[] hay, byte[] needle, int from = 0)
    {
        for (int i = from; i <= hay.Length - needle.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    [Fact]
    public void EscPosSendsStripsOfAtMost255RowsThenFeedsAndCuts()
    {
        var bmp = Page(16, 300);
        var bytes = Languages.Encode("escpos", bmp, new PrinterProfile { Cutter = true }, 1, cut: true);

        // GS v 0 raster header, then width in bytes and height in rows, each low byte first. Here
        // 16 dots make 2 bytes, and the height is 255 rows.
        var first = Find(bytes, [0x1D, 0x76, 0x30, 0x00]);
        Assert.Equal(new byte[] { 2, 0, 255, 0 }, bytes.Skip(first + 4).Take(4));
        var second = Find(bytes, [0x1D, 0x76, 0x30, 0x00], first + 1);
        // The second strip follows 8 header bytes and 2 × 255 data bytes.
        Assert.Equal(first + 8 + 2 * 255, second);
        // 300 − 255 = 45 rows are left.
        Assert.Equal(new byte[] { 2, 0, 45, 0 }, bytes.Skip(second + 4).Take(4));
        Assert.Equal(bmp.Bits.Skip(2 * 255), bytes.Skip(second + 8).Take(2 * 45));
        // Feeds three lines, then sends the 4-byte cut.
        Assert.Equal(new byte[] { 0x1B, 0x64, 0x03, 0x1D, 0x56, 0x42, 0x00 }, bytes.Skip(bytes.Length - 7));

        // No cutter fitted, or a receipt that is not to be cut, ends with the feed; copies repeat the whole job.
        var uncut = Languages.EscPos(bmp, new PrinterProfile { Cutter = false }, 2, cut: true);
        // Two copies of the job, each without the 4-byte cut.
        Assert.Equal(2 * (bytes.Length - 4), uncut.Length);
        Assert.Equal(new byte[] { 0x1B, 0x64, 0x03 }, uncut.Skip(uncut.Length - 3));
    }

    [Fact]
    public void TsplAndEplSendTheBitmapInverted()
    {
        var bmp = Page(16, 4);
        var profile = new PrinterProfile { LabelW = 50, LabelH = 30, GapMm = 3, Darkness = 20, Speed = 9, Dpi = 203 };
        var inverted = bmp.Bits.Select(b => (byte)~b).ToArray();

        var tspl = Languages.Encode("TSPL", bmp, profile, 2);
        var text = Encoding.ASCII.GetString(tspl);
        Assert.StartsWith("SIZE 50 mm,30 mm\r\nGAP 3 mm,0 mm\r\nLIMITFEED 90 mm\r\nDENSITY 15\r\nSPEED 9\r\n", text);
        // 17 is the length of "BITMAP 0,0,2,4,0,".
        var start = Find(tspl, Encoding.ASCII.GetBytes("BITMAP 0,0,2,4,0,")) + 17;
        Assert.Equal(inverted, tspl.Skip(start).Take(8));
        Assert.EndsWith("\r\nPRINT 1,2\r\n", text);

        var epl = Languages.Encode("EPL", bmp, profile, 1);
        var head = Encoding.ASCII.GetString(epl);
        // q16 is the width in dots. The 3 mm gap is 24 dots at 203 dpi (3 × 203 / 25.4 ≈ 24).
        // Darkness 20 comes out as D15, as DENSITY 15 does in TSPL.
        Assert.StartsWith("\nN\nq16\nQ4,24\nD15\nS6\nGW0,0,2,4,", head);
        // 10 is the length of "GW0,0,2,4,".
        start = Find(epl, Encoding.ASCII.GetBytes("GW0,0,2,4,")) + 10;
        Assert.Equal(inverted, epl.Skip(start).Take(8));
        Assert.EndsWith("\nP1\n", head);
    }

    [Fact]
    public void ZplCountsTheGraphicFieldInBytesAndRows()
    {
        var bmp = Page(20, 3);   // 3 bytes a row
        var text = Encoding.ASCII.GetString(Languages.Encode("ZPL", bmp, new PrinterProfile { Darkness = 8, LabelH = 0 }, 0));
        var hex = string.Concat(bmp.Bits.Select(b => b.ToString("X2")));
        // 20 dots round up to 3 bytes a row, and 3 rows make 9 bytes. Zero copies still prints
        // one.
        Assert.Equal($"^XA^MD16^PW20^LL3^LH0,0^FO0,0^GFA,9,9,3,{hex}^FS^PQ1^XZ", text);
        Assert.Contains("^MNY^ML9", Encoding.ASCII.GetString(Languages.Zpl(bmp, new PrinterProfile { LabelH = 10 }, 1)));
        Assert.Throws<InvalidOperationException>(() => Languages.Encode("PCL", bmp, new PrinterProfile(), 1));
    }

    [Fact]
    public void IdentifyingTestsCalibrationAndStopSpeakEachLanguage()
    {
        var p = new PrinterProfile { LabelW = 0, LabelH = 0, GapMm = 0.5, Dpi = 203 };
        Assert.Contains("FenneRa - ESC/POS works", Encoding.ASCII.GetString(Languages.IdentifyingTest("ESCPOS", p)));
        Assert.StartsWith("SIZE 50 mm,25 mm\r\nGAP 3 mm,0 mm", Encoding.ASCII.GetString(Languages.IdentifyingTest("TSPL", p)));
        // With no label size it falls back to 50 × 25 mm, which is 400 × 200 dots at 203 dpi.
        Assert.StartsWith("^XA^MNY^PW400^LL200^ML599", Encoding.ASCII.GetString(Languages.IdentifyingTest("ZPL", p)));
        Assert.Contains("Q200,24", Encoding.ASCII.GetString(Languages.IdentifyingTest("EPL", p)));
        // IdentifyingTest wants the language in capitals, while Calibrate and Stop take any case.
        Assert.Throws<InvalidOperationException>(() => Languages.IdentifyingTest("tspl", p));

        var label = new PrinterProfile { LabelW = 40, LabelH = 30, GapMm = 2, Dpi = 203 };
        Assert.EndsWith("GAPDETECT\r\n", Encoding.ASCII.GetString(Languages.Calibrate("tspl", label)));
        // 30 mm is 240 dots and the 2 mm gap 16 dots at 203 dpi.
        Assert.Equal("\nN\nQ240,16\n", Encoding.ASCII.GetString(Languages.Calibrate("EPL", label)));
        Assert.Equal("^XA^MNY^LL240^ML719^XZ~JC", Encoding.ASCII.GetString(Languages.Calibrate("ZPL", label)));
        var refusal = Assert.Throws<InvalidOperationException>(() => Languages.Calibrate("ESCPOS", label));
        Assert.Equal("Only label printers (TSPL, EPL, ZPL) can measure their roll.", refusal.Message);

        Assert.Equal("~JA", Encoding.ASCII.GetString(Languages.Stop("zpl")));
        Assert.Equal(new byte[] { 0x1B, 0x40 }, Languages.Stop("ESCPOS"));
        Assert.Equal("\x1B!R~JA\r\n^@\r\n", Encoding.ASCII.GetString(Languages.Stop(null!)));
    }

    [Fact]
    public void KnownVendorsTrustTheVendorOverTheName()
    {
        Assert.Equal("ESCPOS", KnownVendors.LanguageFor("04b8", "Zebra ZPL label printer"));
        Assert.Equal("TSPL", KnownVendors.LanguageFor("0483", "XP-420B"));
        Assert.Equal("ESCPOS", KnownVendors.LanguageFor("0483", "POS-80"));
        Assert.Equal("ZPL", KnownVendors.LanguageFor("04B8", "Zebra label printer"));
        // With an empty vendor id the name decides. A name that says nothing answers null.
        Assert.Equal("ESCPOS", KnownVendors.LanguageFor("", "Receipt Printer"));
        Assert.Null(KnownVendors.LanguageFor("", "Office laser"));
    }
}
