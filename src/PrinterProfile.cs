using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneRa.PrintUtility;

/// <summary>One physical printer, configured once and referenced by role.</summary>
public sealed class PrinterProfile
{
    /// <summary>
    /// Short ids: the first 8 hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    /// <summary>LABEL · RECEIPT · BOTH</summary>
    public string Role { get; set; } = "LABEL";
    /// <summary>usb · tcp · com · spooler</summary>
    public string Transport { get; set; } = "usb";
    public string Address { get; set; } = "";
    /// <summary>TSPL · ZPL · ESCPOS</summary>
    public string Language { get; set; } = "TSPL";
    /// <summary>Print head resolution in dots per inch.</summary>
    public int Dpi { get; set; } = 203;
    /// <summary>Paper width in mm.</summary>
    public double WidthMm { get; set; } = 72;
    /// <summary>Label width in mm; 0 = use WidthMm.</summary>
    public double LabelW { get; set; }
    /// <summary>Label height in mm; 0 = unset.</summary>
    public double LabelH { get; set; }
    public double GapMm { get; set; } = 2;
    public int Darkness { get; set; } = 8;
    public int Speed { get; set; } = 4;
    public bool Cutter { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>True for the transports that take raw printer commands.</summary>
    public bool IsRaw => Transport is "usb" or "tcp" or "com" or "spooler";

    public PrinterProfile With(int? darkness = null, int? speed = null)
    {
        // A shallow copy, so the stored profile keeps its own darkness and speed.
        var p = (PrinterProfile)MemberwiseClone();
        if (darkness is { } d) p.Darkness = d;
        if (speed is { } s) p.Speed = s;
        return p;
    }

    /// <summary>Label size in printer dots.</summary>
    public int PixelWidth => (int)Math.Round((LabelW > 0 ? LabelW : WidthMm) * Dpi / 25.4);
    public int PixelHeight => LabelH <= 0 ? 0 : (int)Math.Round(LabelH * Dpi / 25.4);

    public string? StockKey { get; set; }
    public bool Drawer { get; set; }

    public bool Shared { get; set; }
    public int? SharePort { get; set; }

    /// <summary>2-sided printing. null = printer default.</summary>
    public bool? Duplex { get; set; }
}

/// <summary>printers.json in the settings folder.</summary>
public sealed class ProfileStore
{
    private static string FilePath => Path.Combine(UtilitySettings.Dir, "printers.json");
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly object _gate = new();
    private List<PrinterProfile> _list = Load();
    // Set when printers.json was there but could not be read: the first save keeps it aside.
    private static bool _unread;

    private static List<PrinterProfile> Load()
    {
        // A missing or unreadable file yields an empty list, so the utility still starts; the read
        // error is logged, and an unreadable file is kept aside before the next save.
        try { return File.Exists(FilePath)
            ? JsonSerializer.Deserialize<List<PrinterProfile>>(File.ReadAllText(FilePath), Json) ?? new List<PrinterProfile>()
            : new List<PrinterProfile>(); }
        catch (Exception ex) { Log.Write("printers.json read failed: " + ex.Message); _unread = true; return new List<PrinterProfile>(); }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate while another thread edits the list.
    /// </summary>
    public IReadOnlyList<PrinterProfile> All { get { lock (_gate) return _list.ToList(); } }

    public PrinterProfile? Get(string id) { lock (_gate) return _list.FirstOrDefault(p => p.Id == id); }

    /// <summary>First printer that declares this role, preferring exact role over BOTH.</summary>
    public PrinterProfile? ForRole(string role)
    {
        // An exact role match anywhere in the list wins over an earlier BOTH printer.
        lock (_gate) return _list.FirstOrDefault(p => p.Role == role) ?? _list.FirstOrDefault(p => p.Role == "BOTH");
    }

    public PrinterProfile Upsert(PrinterProfile p)
    {
        lock (_gate)
        {
            int i = _list.FindIndex(x => x.Id == p.Id);
            // Replacing a profile keeps its original creation time.
            if (i >= 0) { p.CreatedAt = _list[i].CreatedAt; _list[i] = p; } else _list.Add(p);
            Save();
            return p;
        }
    }

    public bool Remove(string id)
    {
        lock (_gate) { int n = _list.RemoveAll(p => p.Id == id); if (n > 0) Save(); return n > 0; }
    }

    private void Save()
    {
        // Write errors are logged, not thrown, so the in-memory list can be ahead of the file; until
        // an unreadable file is copied aside (it may still be locked), nothing is written over it.
        try
        {
            Directory.CreateDirectory(UtilitySettings.Dir);
            if (_unread) { UtilitySettings.KeepAside(FilePath); _unread = false; }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_list, Json));
        }
        catch (Exception ex) { Log.Write("printers.json write failed: " + ex.Message); }
    }
}
