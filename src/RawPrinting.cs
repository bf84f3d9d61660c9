using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace FenneRa.PrintUtility;

// ════════════════════════════════════════════════════════════════════════════
// RAW PRINTING
//
//   DRIVER  the printer queue    html → the printer's own driver
//   RAW     bytes to the device  → the printer language this build writes
// ════════════════════════════════════════════════════════════════════════════
public sealed class RawPrinting
{
    private readonly HtmlPrinter _printer;
    private readonly SynchronizationContext _ui;
    public ProfileStore Profiles { get; } = new();

    public RawPrinting(HtmlPrinter printer, SynchronizationContext ui)
    {
        _printer = printer;
        _ui = ui;
    }

    private Task OnUi(Func<Task> work)
    {
        var tcs = new TaskCompletionSource();
        _ui.Post(async _ =>
        {
            try { await work(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    public Task PrintHtml(PrinterProfile p, RawJob job, bool receipt)
        => OnUi(async () =>
        {
            if (p.Language == "DRIVER" || p.Transport == "driver")
            {
                // DRIVER → the printer's own driver, at its own size.
                // Receipts: printable width + 8mm for margins, any height. Labels: label size.
                PaperMm? physical = receipt ? new() { WidthMm = p.WidthMm + 8, HeightMm = 0 }
                                            : new() { WidthMm = p.LabelW, HeightMm = p.LabelH };
                await _printer.PrintAsync(new PrintJob
                {
                    Html = job.Html, PrinterName = p.Address, Copies = job.Copies,
                    Paper = physical?.HeightMm > 0 ? physical : null, Title = job.Title,
                    Duplex = p.Duplex,
                }, null);
                return;
            }

            // A receipt is rendered without the profile's label size.
            PrinterProfile eff = p;
            if (receipt && p.LabelW > 0)
                eff = new PrinterProfile { Id = p.Id, Name = p.Name, Role = p.Role, Transport = p.Transport,
                    Address = p.Address, Language = p.Language, Dpi = p.Dpi,
                    WidthMm = p.WidthMm, LabelW = 0, LabelH = 0,
                    GapMm = p.GapMm, Darkness = p.Darkness, Speed = p.Speed,
                    Cutter = p.Cutter, Drawer = p.Drawer };

            // The paper the job names wins over the profile's label size.
            var paper = job.Paper;
            if (!receipt && paper is { WidthMm: > 0, HeightMm: > 0 })
                eff = new PrinterProfile { Id = p.Id, Name = p.Name, Role = p.Role, Transport = p.Transport,
                    Address = p.Address, Language = p.Language, Dpi = p.Dpi,
                    WidthMm = p.WidthMm, LabelW = job.Paper.WidthMm, LabelH = job.Paper.HeightMm,
                    GapMm = p.GapMm, Darkness = p.Darkness, Speed = p.Speed,
                    Cutter = p.Cutter, Drawer = p.Drawer };

            string html = job.Html;
            if (receipt && job.PageWidthMm > 0 && p.WidthMm > 0 && p.WidthMm < job.PageWidthMm)
            {
                // A page wider than the roll is zoomed down to the roll's width.
                double factor = p.WidthMm / job.PageWidthMm;
                string sheet = $"<style>body{{zoom:{factor.ToString("0.####", CultureInfo.InvariantCulture)}}}</style>";
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                html = head >= 0 ? html.Insert(head + "<head>".Length, sheet) : sheet + html;
            }
            // A caller may only turn a printer down, never up.
            if (job.Darkness is int cd && cd < eff.Darkness) eff = eff.With(Math.Max(0, cd), null);
            if (job.Speed is int cs && cs < eff.Speed) eff = eff.With(null, Math.Max(1, cs));
            var mono = await Raster.RenderAsync(_printer, html,
                eff.PixelWidth, receipt ? 0 : eff.PixelHeight, eff.Dpi, job.Dither);

            byte[] bytes = Languages.Encode(eff.Language, mono, eff, Math.Clamp(job.Copies, 1, 99), receipt);

            if (receipt && job.OpenDrawer && p.Language == "ESCPOS" && p.Drawer)
                bytes = bytes.Concat(Languages.EscPosDrawer()).ToArray();

            Transports.Send(p.Transport, p.Address, bytes);
            Log.Write($"raw {(receipt ? "receipt" : "label")} \"{job.Title ?? "document"}\" → {p.Name} [{p.Language} via {p.Transport}] {mono.Width}×{mono.Height}px ×{job.Copies} D{eff.Darkness} S{eff.Speed}");
        });

    public Task SendRaw(PrinterProfile p, byte[] bytes)
        => OnUi(() => { Transports.Send(p.Transport, p.Address, bytes); return Task.CompletedTask; });

    public Task OpenDrawer(PrinterProfile p)
        => OnUi(() =>
        {
            Transports.Send(p.Transport, p.Address, Languages.EscPosDrawer());
            Log.Write($"drawer → {p.Name} [{p.Language} via {p.Transport}]");
            return Task.CompletedTask;
        });

    // Deliberately a SMALL test page. This proves wiring, darkness and the codec.
    public Task TestPage(PrinterProfile p)
        => OnUi(async () =>
        {
            // Sized to this printer's own label, or its roll width.
            double physW = p.LabelW > 0 ? p.LabelW : p.WidthMm;
            // A label test page fills the label's height.
            string body =
                $"<!doctype html><html><head><meta charset=\"utf-8\"><style>\n"+
                $"html,body{{margin:0;padding:0;background:#fff}} .b{{box-sizing:border-box;"+
                $"width:{physW}mm;" + (p.LabelH > 0 ? $"height:{p.LabelH}mm;" : "") +
                $"padding:2mm;font-family:Arial,sans-serif;color:#000;text-align:center}}\n"+
                $"h1{{font-size:{(p.LabelH > 0 && p.LabelH < 30 ? 9 : 14)}pt;margin:0 0 1mm}} p{{font-size:{(p.LabelH > 0 && p.LabelH < 30 ? 6 : 9)}pt;margin:0}} "+
                $".bar{{height:3mm;background:repeating-linear-gradient(90deg,#000 0 0.5mm,#fff 0.5mm 1mm);margin:1mm 0}}</style></head>\n"+
                $"<body><div class=\"b\"><h1>FenneRa</h1><div class=\"bar\"></div><p>{WebUtility.HtmlEncode(p.Name)}</p>"+
                $"<p>{p.Language} · {p.Dpi} dpi · {(p.LabelW > 0 ? $"{p.LabelW}×{p.LabelH} mm" : $"{p.WidthMm} mm")}</p>"+
                $"<p>{DateTime.Now:dd MMM yyyy, hh:mm tt}</p></div></body></html>";
            // A label-sized profile prints the test page as a label, otherwise as a receipt.
            await PrintHtml(p, new RawJob { Html = body, Title = "test page", Copies = 1 }, p.LabelW <= 0);
        });
}
// ════════════════════════════════════════════════════════════════════════════
// DISCOVERY
// ════════════════════════════════════════════════════════════════════════════
public static class Discovery
{
    public static object All()
    {
        var raw = new List<object>();
        try
        {
            foreach (var d in UsbPrint.Enumerate())
                raw.Add(new
                {
                    transport = "usb", address = d.Path, name = d.Name,
                    vendorId = d.VendorId, productId = d.ProductId,
                    language = KnownVendors.LanguageFor(d.VendorId, d.Name),
                });
        }
        catch (Exception ex) { Log.Write("usb discovery: " + ex.Message); }

        var drivers = new List<object>();
        try
        {
            foreach (var (name, _) in HtmlPrinter.InstalledPrinters())
                drivers.Add(new
                {
                    transport = "spooler", address = name, name,
                    offline = HtmlPrinter.IsOffline(name), language = KnownVendors.LanguageFor("", name),
                    duplex = HtmlPrinter.CanDuplex(name),
                });
        }
        catch (Exception ex) { Log.Write("queue discovery: " + ex.Message); }

        var ports = new List<object>();
        try
        {
            foreach (var port in SerialPort.GetPortNames().OrderBy(x => x))
                ports.Add(new { transport = "com", address = port, name = $"Serial / Bluetooth {port}" });
        }
        catch (Exception ex) { Log.Write("port discovery: " + ex.Message); }

        return new { raw, drivers, ports };
    }
}
