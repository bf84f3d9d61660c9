/*
 * Carries one print request as plain settable data: the HTML to print, the printer it goes to, and
 * page and output options, with paper measured in millimetres.
 */
namespace FenneRa.PrintUtility;

public sealed class PrintJob
{
    public string PrinterName { get; set; }
    public string Html { get; set; } = "";
    public PaperMm Paper { get; set; }
    public bool Landscape { get; set; }
    public double MarginMm { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Starts at 1, so a job that never sets it still prints one copy.
    /// </summary>
    public int Copies { get; set; } = 1;

    /// <summary>null = the job's own default.</summary>
    public bool? Duplex { get; set; }
    public bool Monochrome { get; set; }
}

public sealed class PaperMm { public double WidthMm { get; set; } public double HeightMm { get; set; } }
