namespace FenneRa.PrintUtility;

/// <summary>
/// Guesses a printer's language from its USB vendor ID, then from its device name.
/// </summary>
public static class KnownVendors
{
    /// <summary>
    /// vid is compared as lower-case hex, so "04B8" matches no case and only the name is used to
    /// guess.
    /// </summary>
    public static string? LanguageFor(string vid, string? name)
    {
        // Vendor wins over product name - a unit that announces itself as an
        // "ESC/POS Printer" must still be driven in its vendor's language.
        var l = (name ?? "").ToLowerInvariant();
        switch (vid)
        {
            case "04b8": return "ESCPOS";     // Epson
            case "0a5f": return "ZPL";        // Zebra
            case "1203": return "TSPL";       // TSC
            case "0dd4": return "ESCPOS";     // Custom
            case "0416": return "ESCPOS";     // Winbond/Nuvoton
            // STMicro generic: label machines speak TSPL, the rest ESC/POS.
            case "0483":
                // The name is already lower-cased, so these matches ignore case.
                return (l.Contains("label") || l.Contains("xp-4")) ? "TSPL" : "ESCPOS";
            case "20d1": return "TSPL";
            case "0fe6": return "ESCPOS";     // ICS Advent
            case "1fc9": return "ESCPOS";     // NXP
        }
        // The name checks run in order, so a name that mentions both zebra and label gives ZPL.
        if (l.Contains("zebra") || l.Contains("zpl")) return "ZPL";
        if (l.Contains("tsc") || l.Contains("tvs lp") || l.Contains("label") || l.Contains("tspl")) return "TSPL";
        if (l.Contains("receipt") || l.Contains("pos") || l.Contains("thermal")
            || l.Contains("rp3") || l.Contains("tm-")) return "ESCPOS";
        // Null means the language could not be guessed and has to be detected or chosen.
        return null;
    }
}
