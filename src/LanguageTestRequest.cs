namespace FenneRa.PrintUtility;

/// <summary>Which of a device's printer languages will this PC print to it in?</summary>
public sealed class LanguageTestRequest
{
    /// <summary>The transport the device is filed for.</summary>
    public string Transport { get; set; } = "";
    /// <summary>Address, host, IP, or serial-port name, per the transport.</summary>
    public string Address { get; set; } = "";
    /// <summary>Printer languages to probe.</summary>
    public string[]? Languages { get; set; }
    /// <summary>
    /// Label width and height, with the gap between labels defaulting to 2.
    /// </summary>
    public double LabelW { get; set; }
    public double LabelH { get; set; }
    public double GapMm { get; set; } = 2;
    /// <summary>
    /// The device resolution used for the test print.
    /// </summary>
    public int Dpi { get; set; }
}
