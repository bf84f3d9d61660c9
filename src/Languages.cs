using System.Text;

namespace FenneRa.PrintUtility;

/// <summary>
/// A 1-bit-per-pixel bitmap: bit 7 of the first byte is the leftmost pixel, a set bit is
/// black/ink, and rows are padded to a whole number of bytes.
/// </summary>
public sealed class MonoBitmap
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Bits { get; }
    public int Stride => (Width + 7) / 8;

    public MonoBitmap(int width, int height)
    {
        Width = width;
        Height = height;
        Bits = new byte[Stride * height];
    }

    public void Set(int x, int y)
    {
        Bits[y * Stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
    }

    public byte[] Row(int y)
    {
        var row = new byte[Stride];
        Array.Copy(Bits, y * Stride, row, 0, Stride);
        return row;
    }
}

/// <summary>
/// The printer-language encoders. Input is always a <see cref="MonoBitmap"/>; output is the
/// exact bytes to write to the printer.
/// </summary>
public static class Languages
{
    /// <summary>
    /// Byte conversion - converts a renderer bitmap into the printer's native command for the
    /// printer's declared language (ESCPOS | TSPL | ZPL | EPL). ESC/POS is not a built-in
    /// fallback: an unknown language throws rather than being guessed at here.
    /// </summary>
    public static byte[] Encode(string language, MonoBitmap bmp, PrinterProfile p, int copies, bool cut = true)
    {
        return language.ToUpperInvariant() switch
        {
            "ESCPOS" => EscPos(bmp, p, copies, cut),
            "TSPL" => Tspl(bmp, p, copies),
            "ZPL" => Zpl(bmp, p, copies),
            "EPL" => Epl(bmp, p, copies),
            _ => throw new InvalidOperationException(
                $"Unknown printer language \"{language}\".")
        };
    }
    /// <summary>
    /// ESC/POS - init, left align, the image as raster strips (GS v 0 max 255 rows), feed, cut.
    /// </summary>
    public static byte[] EscPos(MonoBitmap bmp, PrinterProfile p, int copies, bool cut)
    {
        const int maxRows = 255;
        var o = new List<byte>();
        // Each copy repeats the whole job, init included, so the output grows linearly with copies
        // and zero copies gives an empty array.
        for (int c = 0; c < copies; c++)
        {
            o.AddRange(new byte[] { 0x1B, 0x40 });                 // init
            o.AddRange(new byte[] { 0x1B, 0x61, 0x00 });           // left - page is pre-padded
            for (int y = 0; y < bmp.Height; y += maxRows)
            {
                int h = Math.Min(maxRows, bmp.Height - y);
                // GS v 0 gives width in bytes, not pixels, then height in rows, each as a low byte
                // then high byte; the 255-row cap keeps the height byte small.
                o.AddRange(new byte[]
                {
                    0x1D, 0x76, 0x30, 0x00,
                    (byte)(bmp.Stride & 0xFF), (byte)(bmp.Stride >> 8),
                    (byte)(h & 0xFF), (byte)(h >> 8)
                });
                // Each strip is a contiguous slice of Bits, so strips of whole rows need no
                // repacking; the last strip takes the remainder, e.g. 600 rows go out as 255, 255
                // and 90.
                o.AddRange(bmp.Bits.AsSpan(y * bmp.Stride, h * bmp.Stride).ToArray());
            }
            o.AddRange(new byte[] { 0x1B, 0x64, 0x03 });           // feed 3
            // The cut is sent only when the caller asks for one and the profile says a cutter is
            // fitted.
            if (cut && p.Cutter) { o.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); }
        }
        return o.ToArray();
    }

    public static byte[] EscPosDrawer()
    {
        return new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    }

    /// <summary>
    /// TSPL - SIZE/GAP/DENSITY/SPEED header, one BITMAP (inverted: TSPL prints clear bits black)
    /// from the top-left at 1:1, PRINT.
    /// </summary>
    public static byte[] Tspl(MonoBitmap bmp, PrinterProfile p, int copies)
    {
        var header = new StringBuilder();
        double w = p.LabelW > 0 ? p.LabelW : p.WidthMm;
        // With no label height, the length follows the image at the profile's dpi, never under 10
        // mm; 812 rows at 203 dpi give 101.6 mm.
        double h = p.LabelH > 0 ? p.LabelH : Math.Max(10, bmp.Height * 25.4 / p.Dpi);
        header.Append($"SIZE {F(w)} mm,{F(h)} mm\r\n");
        header.Append($"GAP {F(p.GapMm)} mm,0 mm\r\n");
        if (p.LabelH > 0)
        {
            // Only labels get a feed limit of three label lengths, so a missed gap stops the feed
            // instead of running out the roll.
            header.Append($"LIMITFEED {F(Math.Round(h * 3))} mm\r\n");
        }
        header.Append($"DENSITY {Math.Clamp(p.Darkness, 0, 15)}\r\n");
        header.Append($"SPEED {Math.Clamp(p.Speed, 1, 12)}\r\n");
        header.Append("DIRECTION 1,0\r\nREFERENCE 0,0\r\nCLS\r\n");

        var a = Encoding.ASCII.GetBytes(header.ToString());
        var b = Encoding.ASCII.GetBytes($"BITMAP 0,0,{bmp.Stride},{bmp.Height},0,");
        // Inverted because TSPL prints clear bits black while MonoBitmap sets a bit for ink.
        var data = bmp.Bits.Select(x => (byte)~x).ToArray();
        // The binary bitmap must be followed by a line break before PRINT, and at least one copy
        // is always asked for.
        var c = Encoding.ASCII.GetBytes($"\r\nPRINT 1,{Math.Max(1, copies)}\r\n");
        return a.Concat(b).Concat(data).Concat(c).ToArray();
    }

    /// <summary>
    /// ZPL - ^MD darkness, ^PW/^LL, ^FO0,0^GFA (uppercase hex), ^PQ, ^XZ. Darkness is
    /// DENSITY (0-15) mapped onto ZPL's ^MD 0..30.
    /// </summary>
    public static byte[] Zpl(MonoBitmap bmp, PrinterProfile p, int copies)
    {
        int total = bmp.Bits.Length;
        var hex = new StringBuilder(total * 2);
        foreach (var b in bmp.Bits)
        {
            hex.Append(b.ToString("X2"));
        }

        // Darkness is doubled onto the 0..30 scale; 8 becomes 16, and out-of-range values are
        // clamped after scaling.
        int md = Math.Clamp((int)Math.Round(p.Darkness * 30.0 / 15), 0, 30);
        var z = new StringBuilder();
        z.Append("^XA");
        z.Append($"^MD{md}");
        z.Append($"^PW{bmp.Width}");
        z.Append($"^LL{bmp.Height}");
        // Label media also get gap sensing and a maximum length of three label heights in dots.
        if (p.LabelH > 0) { z.Append($"^MNY^ML{bmp.Height * 3}"); }
        z.Append("^LH0,0");
        // ^GFA takes the total byte count twice, then the bytes per row, then the hex data, which
        // is why the length and the stride must match Bits.
        z.Append($"^FO0,0^GFA,{total},{total},{bmp.Stride},{hex}^FS");
        z.Append($"^PQ{Math.Max(1, copies)}");
        z.Append("^XZ");
        return Encoding.ASCII.GetBytes(z.ToString());
    }

    /// <summary>
    /// EPL - N, q<width-px>, Q<height>,<gap>, D<density>, S<speed>, GW<xb>,<y>,<xb>,<h>,<data>,
    /// P<copies>, inverted data (EPL prints clear bits black for GW).
    /// </summary>
    public static byte[] Epl(MonoBitmap bmp, PrinterProfile p, int copies)
    {
        var header = new StringBuilder();
        header.Append("\nN\n");
        header.Append($"q{bmp.Width}\n");
        // The gap is turned from millimetres into dots, with 16 dots as the floor; 3 mm at 203 dpi
        // is 24 dots.
        int gap = (int)Math.Round(p.GapMm * p.Dpi / 25.4);
        header.Append($"Q{bmp.Height},{Math.Max(gap, 16)}\n");
        header.Append($"D{Math.Clamp(p.Darkness, 0, 15)}\n");
        // EPL speed is clamped to 1..6, a narrower range than TSPL's 1..12.
        header.Append($"S{Math.Clamp(p.Speed, 1, 6)}\n");
        header.Append($"GW0,0,{bmp.Stride},{bmp.Height},");
        var a = Encoding.ASCII.GetBytes(header.ToString());
        // Inverted for the same reason as TSPL: GW prints clear bits black.
        var data = bmp.Bits.Select(x => (byte)~x).ToArray();
        var b = Encoding.ASCII.GetBytes($"\nP{Math.Max(1, copies)}\n");
        return a.Concat(data).Concat(b).ToArray();
    }

    /// <summary>
    /// Language-detection test - a tiny visible receipt/label printed in the given language,
    /// so the language has to be seen to count.
    /// </summary>
    public static byte[] IdentifyingTest(string language, PrinterProfile p)
    {
        double w = p.LabelW > 0 ? p.LabelW : 50;
        double h = p.LabelH > 0 ? p.LabelH : 25;
        // A gap under 1 mm is taken as unset; 3 mm is used instead.
        double gapMm = p.GapMm >= 1 ? p.GapMm : 3;
        // Dots per millimetre, 203 dpi when the profile has none.
        double dpm = (p.Dpi > 0 ? p.Dpi : 203) / 25.4;
        // Converts millimetres to dots for the test layout; 9 mm at 203 dpi is 72 dots.
        int D(double mm) => (int)Math.Round(mm * dpm);
        // The language is matched as given, without upper-casing, unlike Encode and Calibrate.
        return language switch
        {
            "ESCPOS" => new byte[] { 0x1B, 0x40, 0x1B, 0x21, 0x10 }
                .Concat(Encoding.ASCII.GetBytes("FenneRa - ESC/POS works"))
                .Concat(new byte[] { 0x1B, 0x21, 0x00, 0x0A, 0x1B, 0x64, 0x02, 0x1D, 0x56, 0x42, 0x00 })
                .ToArray(),
            "TSPL" => Encoding.ASCII.GetBytes(
                $"SIZE {F(w)} mm,{F(h)} mm\r\nGAP {F(gapMm)} mm,0 mm\r\nLIMITFEED {F(Math.Round(h * 3))} mm\r\nDIRECTION 1,0\r\nCLS\r\n"
                + $"TEXT {D(2)},{D(2)},\"3\",0,1,1,\"FenneRa\"\r\nTEXT {D(2)},{D(9)},\"2\",0,1,1,\"TSPL works\"\r\nPRINT 1,1\r\n"),
            "ZPL" => Encoding.ASCII.GetBytes(
                $"^XA^MNY^PW{D(w)}^LL{D(h)}^ML{D(h * 3)}^LH0,0^CF0,{D(4)}^FO{D(2)},{D(2)}^FDFenneRa^FS^CF0,{D(3)}^FO{D(2)},{D(9)}^FDZPL works^FS^PQ1^XZ"),
            "EPL" => Encoding.ASCII.GetBytes(
                $"\r\nN\r\nq{D(w)}\r\nQ{D(h)},{Math.Max(D(gapMm), 16)}\r\nA{D(2)},{D(2)},0,4,1,1,N,\"FenneRa\"\r\nA{D(2)},{D(9)},0,3,1,1,N,\"EPL works\"\r\nP1\r\n"),
            _ => throw new InvalidOperationException($"Unknown printer language \"{language}\".")
        };
    }

    /// <summary>
    /// Calibration - TSPL measures the label and the gap with GAPDETECT; EPL and ZPL get their
    /// label height and gap set, ZPL then runs ~JC.
    /// </summary>
    public static byte[] Calibrate(string language, PrinterProfile p)
    {
        double w = p.LabelW > 0 ? p.LabelW : 50;
        double h = p.LabelH > 0 ? p.LabelH : 25;
        return language.ToUpperInvariant() switch
        {
            "TSPL" => Encoding.ASCII.GetBytes(
                $"SIZE {F(w)} mm,{F(h)} mm\r\nGAP {F(p.GapMm)} mm,0 mm\r\nLIMITFEED {F(Math.Round(h * 3))} mm\r\nGAPDETECT\r\n"),
            // label height + gap
            "EPL" => Encoding.ASCII.GetBytes(
                $"\nN\nQ{(int)Math.Round(h * p.Dpi / 25.4)},{Math.Max((int)Math.Round(p.GapMm * p.Dpi / 25.4), 16)}\n"),
            // label length and maximum length, then ~JC to calibrate the media sensors.
            "ZPL" => Encoding.ASCII.GetBytes(
                $"^XA^MNY^LL{(int)Math.Round(h * p.Dpi / 25.4)}^ML{(int)Math.Round(h * 3 * p.Dpi / 25.4)}^XZ~JC"),
            // Only the three label languages measure their own roll; anything else fails loudly
            // rather than being handed a command it may not understand.
            _ => throw new InvalidOperationException("Only label printers (TSPL, EPL, ZPL) can measure their roll.")
        };
    }

    /// <summary>
    /// Stop sequence - the language's own reset/cancel command; an unknown language gets all
    /// three label-language stops in a row.
    /// </summary>
    public static byte[] Stop(string language)
    {
        // A null language falls through to the combined stop instead of throwing.
        return (language ?? "").ToUpperInvariant() switch
        {
            "TSPL" => Encoding.ASCII.GetBytes("\x1B!R"),
            "ZPL" => Encoding.ASCII.GetBytes("~JA"),
            "EPL" => Encoding.ASCII.GetBytes("\r\n^@\r\n"),   // EPL soft reset
            "ESCPOS" => new byte[] { 0x1B, 0x40 },            // ESC @, POS's own reset when it IS the declared language
            _ => Encoding.ASCII.GetBytes("\x1B!R~JA\r\n^@\r\n"),
        };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale, and at most
    /// two decimals are written.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Every language the pipeline knows.</summary>
    public static readonly string[] All = new[] { "ESCPOS", "TSPL", "ZPL", "EPL" };
}
