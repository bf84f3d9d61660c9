/*
 * Keeps one off-screen WebView2 inside a borderless, nearly transparent form and uses it to print
 * HTML and to capture HTML as a PNG. The browser environment is created lazily on first use and
 * then reused. PrintAsync and CaptureAsync share one semaphore because both load their HTML into
 * the same view with NavigateToString. Each waits up to 15 seconds for NavigationCompleted before
 * it acts. The static printer helpers read queue details from the registry and
 * System.Drawing.Printing without touching the view, and most of them turn errors into false or
 * null.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace FenneRa.PrintUtility;

/// <summary>
/// One hidden WebView2 kept alive for the whole run, used to print HTML and to capture it as an image.
/// </summary>
public sealed class HtmlPrinter : IDisposable
{
    /// <summary>
    /// CaptureAsync resizes this form before each load, because the docked view's viewport is what
    /// captures measure and scroll; the size is not restored afterwards.
    /// </summary>
    private readonly Form _host;
    private readonly WebView2 _view;
    /// <summary>
    /// Holds the single initialization task, so every caller awaits the same Init.
    /// </summary>
    private Task? _ready;
    /// <summary>
    /// Allows one print or capture at a time, since both navigate the one shared view and change
    /// its zoom and size.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HtmlPrinter()
    {
        // The form is shown rather than left hidden, but it sits far off screen at 1% opacity;
        // 1200×1600 is only the starting viewport.
        _host = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000),
            Width = 1200, Height = 1600, Opacity = .01 };
        _view = new WebView2 { Dock = DockStyle.Fill };
        _host.Controls.Add(_view);
        _host.Show();
    }

    /// <summary>
    /// Starts Init on the first call and hands the same task to every later call; callers reach
    /// this while holding _gate.
    /// </summary>
    private Task EnsureReady() => _ready ??= Init();

    private async Task Init()
    {
        var dir = Path.Combine(UtilitySettings.Dir, "webview2");
        Directory.CreateDirectory(dir);
        // A null browser folder selects the installed WebView2 runtime; the folder created above
        // holds the user data.
        var env = await CoreWebView2Environment.CreateAsync(null, dir);
        await _view.EnsureCoreWebView2Async(env);
        _view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        _view.CoreWebView2.Settings.IsStatusBarEnabled = false;
        Log.Write("WebView2 ready: " + _view.CoreWebView2.Environment.BrowserVersionString);
    }

    // ---------------------------------------------------------------- printers

    private static readonly Regex LocalPort = new(
        @"^(USB\d+|LPT\d+:?|COM\d+:?|DOT4_?\d*|BTH\w*|TS\d+|FILE:|PORTPROMPT:|nul:?|XPSPort:|SHRFAX:)$",
        RegexOptions.IgnoreCase);

    /// <summary>True when the named printer's data goes out over the network.</summary>
    public static bool IsNetworkQueue(string name)
    {
        // A blank name counts as local.
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.StartsWith(@"\\", StringComparison.Ordinal)) return true;          // UNC printers are always a share
        try
        {
            // A missing queue key or an empty Port value also counts as local.
            using var key = QueueKey(name);
            var port = key?.GetValue("Port") as string;
            if (string.IsNullOrWhiteSpace(port)) return false;
            // "USB007", "LPT1:", "nul:", "PORTPROMPT:" and friends are local.
            return !port.Split(',', StringSplitOptions.RemoveEmptyEntries)
                       .Any(p => LocalPort.IsMatch(p.Trim()));
        }
        catch { return false; }
    }

    /// <summary>The queue's own key, where Windows keeps its port and attributes; null when there is none.</summary>
    internal static RegistryKey? QueueKey(string name)
        => Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name);

    /// <summary>True when the queue is set to "use printer offline" (PRINTER_ATTRIBUTE_WORK_OFFLINE).</summary>
    public static bool IsOffline(string name)
    {
        try
        {
            using var key = QueueKey(name);
            // Any other attribute bits are ignored, and a missing key or a non-integer value reads
            // as online.
            return key?.GetValue("Attributes") is int attributes && (attributes & 0x400) != 0;
        }
        catch { return false; }
    }

    /// <summary>For the dialog: true yes / false no / null when unknown.</summary>
    public static bool? CanDuplex(string name)
    {
        // Any exception from the printer query becomes null, the "unknown" answer.
        try { return new PrinterSettings { PrinterName = name }.CanDuplex; }
        catch { return null; }
    }

    /// <summary>Installed printers with the current default flagged, for the printer picker.</summary>
    public static IReadOnlyList<(string Name, bool Default)> InstalledPrinters()
    {
        // When the default-printer lookup throws, def stays empty and no entry is flagged.
        var def = "";
        try { def = new PrinterSettings().PrinterName; } catch { }
        var list = new List<(string, bool)>();
        // The comparison with == is case-sensitive.
        foreach (string p in PrinterSettings.InstalledPrinters) list.Add((p, p == def));
        return list;
    }

    /// <summary>
    /// Prints the job's HTML through WebView2's own print path to the chosen Windows printer.
    /// </summary>
    public async Task PrintAsync(PrintJob job, string? fallbackPrinter)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureReady();
            // The job's own printer wins over the fallback. When both are blank, PrinterName is
            // left unset below and WebView2 uses its default printer.
            var printer = string.IsNullOrWhiteSpace(job.PrinterName) ? fallbackPrinter : job.PrinterName;
            // Contains is an exact, case-sensitive match against the installed names, so the name
            // must be spelled as Windows lists it.
            if (!string.IsNullOrWhiteSpace(printer)
                && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer))
                throw new InvalidOperationException($"Printer \"{printer}\" is not installed on this PC.");

            var loaded = new TaskCompletionSource<bool>();
            // The handler unsubscribes itself on the first completion and passes on e.IsSuccess;
            // TrySetResult ignores any later result.
            void done(object? s, CoreWebView2NavigationCompletedEventArgs e)
            {
                _view.CoreWebView2.NavigationCompleted -= done;
                loaded.TrySetResult(e.IsSuccess);
            }
            _view.CoreWebView2.NavigationCompleted += done;
            _view.CoreWebView2.NavigateToString(job.Html);
            // Both a 15-second timeout and a failed navigation throw; the finally block still
            // releases _gate.
            if (await Task.WhenAny(loaded.Task, Task.Delay(15000)) != loaded.Task || !loaded.Task.Result)
                throw new InvalidOperationException("The page did not finish loading.");
            await Task.Delay(150);

            var s = _view.CoreWebView2.Environment.CreatePrintSettings();
            if (!string.IsNullOrWhiteSpace(printer)) s.PrinterName = printer;
            // Copies are clamped to 1..99, so 0 or a negative count prints once and 150 prints 99.
            s.Copies = Math.Clamp(job.Copies, 1, 99);
            s.ShouldPrintBackgrounds = true;
            s.ShouldPrintHeaderAndFooter = false;
            s.ScaleFactor = 1;
            s.Orientation = job.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            // WebView2 takes margins and page size in inches, so millimetres are divided by 25.4:
            // a 10 mm margin becomes 0.394 in, and A4 (210×297 mm) becomes 8.27×11.69 in.
            var m = job.MarginMm / 25.4;
            s.MarginTop = s.MarginBottom = s.MarginLeft = s.MarginRight = m;
            // A custom page size is applied only when both dimensions are positive; otherwise the
            // printer's own paper size stays.
            if (job.Paper is { WidthMm: > 0, HeightMm: > 0 })
            { s.PageWidth = job.Paper.WidthMm / 25.4; s.PageHeight = job.Paper.HeightMm / 25.4; }
            // Duplex is requested only when it is explicitly true; null and false keep the
            // default. A runtime that rejects the property logs it and still prints.
            if (job.Duplex == true) try { s.Duplex = CoreWebView2PrintDuplex.TwoSidedLongEdge; }
                catch (Exception ex) { Log.Write("duplex not available in this WebView2: " + ex.Message); }
            if (job.Monochrome) try { s.ColorMode = CoreWebView2PrintColorMode.Grayscale; }
                catch (Exception ex) { Log.Write("grayscale not available in this WebView2: " + ex.Message); }

            // Only PrinterUnavailable and OtherError are turned into exceptions; every other
            // status returns normally after it is logged.
            var status = await _view.CoreWebView2.PrintAsync(s);
            Log.Write($"print \"{job.Title ?? "document"}\" → {printer ?? "default printer"} "
                + $"×{s.Copies} {(job.Paper == null ? "" : $"{job.Paper.WidthMm}×{job.Paper.HeightMm}mm ")}{(job.Duplex == true ? "both sides " : "")}{(job.Monochrome ? "black & white " : "")}= {status}");
            if (status == CoreWebView2PrintStatus.PrinterUnavailable)
                throw new InvalidOperationException($"Printer \"{printer ?? "default"}\" is not available.");
            if (status == CoreWebView2PrintStatus.OtherError)
                throw new InvalidOperationException("Windows could not print the document.");
        }
        finally { _gate.Release(); }
    }

    // ------------------------------------------------------------ screenshots

    private const string NoScrollbars = "<style>html{scrollbar-width:none!important}"
        + "::-webkit-scrollbar{display:none!important;width:0!important;height:0!important}</style>";

    /// <summary>
    /// Inserts the style right after the first literal "&lt;head&gt;" (6 characters), so
    /// "&lt;html&gt;&lt;head&gt;&lt;title&gt;" gets it before &lt;title&gt;. Without that exact
    /// tag, the style is prepended to the whole document.
    /// </summary>
    private static string WithNoScrollbars(string html)
    {
        var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        return head < 0 ? NoScrollbars + html : html.Insert(head + 6, NoScrollbars);
    }

    /// <summary>
    /// ExecuteScriptAsync returns the result as JSON. A plain number parses with the invariant
    /// culture, and anything else (null, a quoted string) yields 0, which callers treat as unknown.
    /// </summary>
    private async Task<double> Number(string script)
        => double.TryParse(await _view.CoreWebView2.ExecuteScriptAsync(script),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)
            ? d : 0;

    /// <summary>
    /// Captures only the currently visible viewport; the stream is rewound so readers start at byte
    /// 0, and the caller disposes it.
    /// </summary>
    private async Task<MemoryStream> Shot()
    {
        var ms = new MemoryStream();
        await _view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// The page as a PNG. When the page is taller than the window can show, the page is
    /// scrolled one window at a time and the newly exposed rows are stitched together.
    /// cssHeight ≤ 0 ⇒ the page's own full height.
    /// </summary>
    public async Task<Stream> CaptureAsync(string html, int cssWidth, int cssHeight, double scale)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureReady();
            var loaded = new TaskCompletionSource<bool>();
            void done(object? s, CoreWebView2NavigationCompletedEventArgs e)
            { _view.CoreWebView2.NavigationCompleted -= done; loaded.TrySetResult(e.IsSuccess); }
            _view.CoreWebView2.NavigationCompleted += done;
            // The window size follows the zoom: a cssWidth of 576 at scale 1.5 gives ceil(864) + 2
            // = 866 px. A height of at least 100 CSS px gives cssHeight ≤ 0 a usable window before
            // the real height is measured. The zoom returns to 1 when the call ends.
            _view.ZoomFactor = scale;
            _host.Width = (int)Math.Ceiling(cssWidth * scale) + 2;
            _host.Height = (int)Math.Ceiling(Math.Max(cssHeight, 100) * scale) + 2;
            _view.CoreWebView2.NavigateToString(WithNoScrollbars(html));
            if (await Task.WhenAny(loaded.Task, Task.Delay(15000)) != loaded.Task || !loaded.Task.Result)
                throw new InvalidOperationException("The page did not finish loading.");
            await Task.Delay(120);                       // let any run-time layout pass finish

            double want = cssHeight;
            if (cssHeight <= 0)
            {
                // The form is grown to the measured height, but it may end up shorter than
                // requested; the tiling path below covers that case.
                want = await Number("document.documentElement.scrollHeight");
                if (want > 0)
                {
                    _host.Height = (int)Math.Ceiling(want * scale) + 2;
                    await Task.Delay(120);
                }
            }
            // viewH is the CSS height actually visible. If it is unknown, or it covers the page
            // within 1 px (viewH 999.5 for want 1000), a single shot is enough.
            double viewH = await Number("window.innerHeight");
            if (want <= 0 || viewH <= 0 || viewH + 1 >= want)
                return await Shot();

            // The window is shorter than the page: scroll down a window at a time and keep the new rows.
            Bitmap? whole = null;
            Graphics? g = null;
            try
            {
                int tiles = 0, drawn = 0;
                double y = 0;
                // Tiles continue until the page height is covered, with 400 tiles as a hard stop.
                while (y < want - 0.5 && tiles < 400)
                {
                    // The scroll target is formatted invariantly, so a fraction is written as
                    // "1234.5" and never as "1234,5".
                    await _view.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0,"
                        + y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")");
                    await Task.Delay(90);
                    double top = await Number("window.scrollY");
                    // The browser clamps scrolling at the bottom, so top can be less than y, and
                    // fresh is the number of CSS px not yet drawn. For want 2500 and viewH 1000,
                    // tiles 1 and 2 give 1000 each, and the third scrolls to 1500 instead of 2000,
                    // giving 500.
                    double fresh = top + viewH - y;
                    if (fresh <= 0.5)
                        break;
                    using (var shot = await Shot())
                    using (var tile = new Bitmap(shot))
                    {
                        // Device pixels per CSS pixel, including zoom and display scaling: a 1500
                        // px tile for a viewH of 1000 gives 1.5.
                        double perCss = tile.Height / viewH;
                        if (whole == null)
                        {
                            // The canvas is sized once from the first tile and starts white.
                            // Nearest-neighbour drawing with a half-pixel offset copies pixels one
                            // to one.
                            whole = new Bitmap(tile.Width, Math.Max(1, (int)Math.Ceiling(want * perCss)), PixelFormat.Format32bppArgb);
                            g = Graphics.FromImage(whole);
                            g.Clear(Color.White);
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                        }
                        // Capping rows by the tile height and by the canvas rows still free keeps
                        // rounding from overrunning the canvas.
                        int rows = Math.Min(tile.Height, Math.Min((int)Math.Round(fresh * perCss), whole.Height - drawn));
                        if (rows <= 0)
                            break;
                        // Copies the bottom rows of the tile, which are the newly exposed part,
                        // into the next free rows of the canvas.
                        g!.DrawImage(tile, new Rectangle(0, drawn, tile.Width, rows),
                            new Rectangle(0, tile.Height - rows, tile.Width, rows), GraphicsUnit.Pixel);
                        drawn += rows;
                        // The next scroll target is just below what is now visible.
                        y = top + viewH;
                    }
                    tiles++;
                }
                Log.Write($"capture in {tiles} tiles: page {want:0}px tall, window shows {viewH:0}px (the screen caps the window)");
                // The caller owns the returned stream; the canvas and its Graphics are disposed in
                // the finally block after saving.
                var png = new MemoryStream();
                whole!.Save(png, ImageFormat.Png);
                png.Position = 0;
                return png;
            }
            finally
            {
                g?.Dispose();
                whole?.Dispose();
            }
        }
        finally { _view.ZoomFactor = 1; _gate.Release(); }
    }

    public void Dispose()
    {
        _view.Dispose();
        _host.Dispose();
    }
}
