namespace FenneRa.PrintUtility;

/// <summary>
/// One print instruction for the label/thermal path — FenneRa's payload,
/// read on the utility box.
/// </summary>
public sealed class RawJob
{
    /// <summary>A printer profile id.</summary>
    public string? ProfileId { get; set; }

    /// <summary>HTML sheet, rasterised.</summary>
    public string Html { get; set; } = "";

    /// <summary>
    /// Number of copies to print; the default is one.
    /// </summary>
    public int Copies { get; set; } = 1;
    public bool OpenDrawer { get; set; }
    public bool Dither { get; set; }
    public string? Title { get; set; } // original document title → the Windows spool name
    /// <summary>
    /// When set, this takes precedence over the profile's preset paper size.
    /// </summary>
    public PaperMm? Paper { get; set; }    // shop-configured area (bill size) — overrides the preset
    /// <summary>
    /// Set in millimetres; it fixes the layout width of the HTML.
    /// </summary>
    public double PageWidthMm { get; set; } // content width — the HTML is laid out exactly this wide
    /// <summary>
    /// Null keeps the value from the profile.
    /// </summary>
    public int? Darkness { get; set; }     // per-print override of the profile's darkness
    public int? Speed { get; set; }        // per-print override of the profile's speed
}
