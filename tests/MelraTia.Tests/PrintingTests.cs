using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace FenneRa.PrintUtility.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so they can share the App fixture's
/// settings, profiles and printer queues.
/// </summary>
[Collection("app")]
public sealed class PrintingTests(App app) : IAsyncLifetime
{
    /// <summary>
    /// This runs before every test. Each test starts with no profiles, no chosen default printer
    /// and no chosen bill printer, so the Windows default and the role lookups apply.
    /// </summary>
    public async Task InitializeAsync()
    {
        await app.ClearProfiles();
        app.Settings.DefaultPrinter = null;
        app.Settings.BillPrinterId = null;
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// The markup uses single quotes only, because these strings are pasted unescaped into the JSON
    /// request bodies below.
    /// </summary>
    private const string Receipt = "<html><head></head><body style='margin:0;font:24px serif'><b>FenneRa</b><p>Total 12.50</p></body></html>";
    private const string Label = "<html><head></head><body style='margin:0;font:30px sans-serif'>SKU 1234</body></html>";

    /// <summary>What the encoder makes of the page, rendered by the program's own HtmlPrinter.</summary>
    private async Task<byte[]> Encoded(PrinterProfile eff, string html, bool receipt, int copies = 1)
    {
        // A receipt is rendered with height 0, so the page grows to its content. A label is
        // rendered at the profile's pixel height. Rendering runs on the UI thread, without
        // dithering.
        var mono = await app.OnUi(() => Raster.RenderAsync(app.Printer, html, eff.PixelWidth, receipt ? 0 : eff.PixelHeight, eff.Dpi, false));
        return Languages.Encode(eff.Language, mono, eff, copies, receipt);
    }

    /// <summary>The PDF's page is the size in millimetres, to within a point of Chromium's rounding.</summary>
    private static void PageIs(byte[] pdf, double widthMm, double heightMm)
    {
        // MediaBox is in points (1/72 inch), so millimetres become mm × 72 / 25.4. For example, A4
        // is 210 × 297 mm, which is about 595.3 × 841.9 points. The check allows ±1 point.
        var box = Regex.Match(Encoding.ASCII.GetString(pdf), @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
        Assert.InRange(double.Parse(box.Groups[1].Value) - widthMm * 72 / 25.4, -1, 1);
        Assert.InRange(double.Parse(box.Groups[2].Value) - heightMm * 72 / 25.4, -1, 1);
    }

    [Fact]
    public async Task HtmlLandsOnTheNamedQueueAsAPdfAndEveryProfileForItGetsTheResult()
    {
        var a4 = await app.Profile("""{"name":"Office","transport":"spooler","address":"Office_A4","language":"DRIVER"}""");
        // This profile names a queue that is not installed, so printing to "Nowhere" fails and the
        // failure is recorded against this profile.
        var gone = await app.Profile("""{"name":"Old","transport":"driver","address":"Nowhere","language":"DRIVER"}""");
        var queue = new Queue("Office_A4");

        var (status, _) = await app.Send("POST", "/print/html", """{"html":"<h1>Invoice</h1>","printerName":"Office_A4","copies":2,"paper":{"widthMm":210,"heightMm":297}}""");
        Assert.Equal(200, status);
        var (pdf, options) = queue.Next();
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        PageIs(pdf, 210, 297);
        Assert.Contains("copies=2", options);
        // Results are kept per profile id. Every profile whose address is the printed queue gets
        // this job's result.
        Assert.Equal("OK", PrintResults.Get(a4)?.Result);

        var (failed, body) = await app.Send("POST", "/print/html", """{"html":"<p>x</p>","printerName":"Nowhere"}""");
        Assert.Equal(500, failed);
        Assert.Contains("is not installed on this PC", (string?)body["error"]);
        Assert.Equal("FAILED", PrintResults.Get(gone)?.Result);
    }

    [Fact]
    public async Task TestPageGoesToTheNamedPrinterOrElseTheDefault()
    {
        var raw = new Queue("Receipt_Raw");
        var a4 = new Queue("Office_A4");
        Assert.Equal(200, (await app.Send("POST", "/print/test?printer=Receipt_Raw", "")).Status);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(raw.Next().Bytes, 0, 4));
        // With no printer named, the page goes to the Windows default, which is Office_A4 here.
        Assert.Equal(200, (await app.Send("POST", "/print/test", "")).Status);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(a4.Next().Bytes, 0, 4));
    }

    [Fact]
    public async Task TrayPicksTheDefaultPrinterAndPrintsItsTestPageThere()
    {
        var menu = app.Field<NotifyIcon>("_tray").ContextMenuStrip;
        ToolStripMenuItem Item(ToolStripItemCollection items, string text) => items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith(text));
        var printers = await app.OnUi(() =>
        {
            // Calls the protected OnOpening as if the menu were shown, so the "Default printer"
            // submenu is filled without opening a window.
            typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(menu, [new CancelEventArgs()]);
            return Task.FromResult(Item(menu.Items, "Default printer").DropDownItems);
        });
        Assert.Equal("Office_A4  (Windows default)", Item(printers, "Office_A4").Text);
        // This is checked because InitializeAsync left DefaultPrinter null.
        Assert.True(Item(printers, "Use the Windows default").Checked);

        var raw = new Queue("Receipt_Raw");
        // Choosing a printer saves it as the default, so the test page clicked next goes to
        // Receipt_Raw.
        await app.OnUi(() => { Item(printers, "Receipt_Raw").PerformClick(); Item(menu.Items, "Print a test page").PerformClick(); return Task.FromResult(0); });
        Assert.Equal("Receipt_Raw", UtilitySettings.Load().DefaultPrinter);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(raw.Next().Bytes, 0, 4));

        await app.OnUi(() => { Item(printers, "Use the Windows default").PerformClick(); return Task.FromResult(0); });
        Assert.Null(UtilitySettings.Load().DefaultPrinter);
    }

    [Fact]
    public async Task DevicesListTheQueuesAndSerialPortsWhileUsbDiscoveryFailsQuietly()
    {
        var (status, body) = await app.Send("GET", "/devices");
        Assert.Equal(200, status);
        // Keyed by address. ToDictionary throws if two drivers share one address.
        var drivers = body["devices"]!["drivers"]!.AsArray().ToDictionary(d => (string)d!["address"]!, d => (bool)d!["offline"]!);
        Assert.False(drivers["Office_A4"]);
        Assert.False(drivers["Receipt_Raw"]);
        Assert.Empty(body["devices"]!["raw"]!.AsArray());
        Assert.All(body["devices"]!["ports"]!.AsArray(), p => Assert.Equal("com", (string?)p!["transport"]));
        // A failed USB discovery still answers 200. It only leaves this line in the log.
        Assert.Contains("usb discovery: ", File.ReadAllText(UtilitySettings.LogPath));
    }

    [Fact]
    public async Task ReceiptReachesANetworkPrinterAsTheEncodersBytesWithTheDrawerKick()
    {
        using var printer = new TcpPrinter();
        // With $$ raw strings, single braces stay literal JSON and only {{...}} is interpolated.
        var id = await app.Profile($$"""{"name":"Till","transport":"tcp","address":"{{printer.Address}}","language":"ESCPOS","role":"BILL","widthMm":72,"drawer":true}""");
        // The wait for the next job starts before the request is sent.
        var job = printer.NextJob();

        var (status, body) = await app.Send("POST", "/print/receipt", $$"""{"html":"{{Receipt}}","copies":2,"openDrawer":true}""");
        Assert.Equal(200, status);
        Assert.Equal("Till", (string?)body["printer"]);
        // Both copies come from one encode call. The drawer kick bytes follow once, after them.
        var expected = (await Encoded(app.Raw.Profiles.Get(id)!, Receipt, receipt: true, copies: 2)).Concat(Languages.EscPosDrawer());
        Assert.Equal(expected, await job);
        Assert.Equal("OK", PrintResults.Get(id)?.Result);
    }

    [Theory]
    [InlineData("com", "TSPL")]
    [InlineData("usb", "ZPL")]
    [InlineData("spooler", "EPL")]
    public async Task LabelReachesTheDeviceAsTheEncodersBytes(string transport, string language)
    {
        // Only the com case needs a serial printer. Disposing a null in using does nothing.
        using var serial = transport == "com" ? new SerialPrinter() : null;
        // For usb the address is a file, and the job's bytes are read back from it.
        var usb = Path.GetTempFileName();
        var queue = new Queue("Receipt_Raw");
        var address = transport switch { "com" => serial!.Address, "usb" => usb, _ => "Receipt_Raw" };
        var id = await app.Profile($$"""{"name":"Labels","transport":"{{transport}}","address":"{{address}}","language":"{{language}}","role":"LABEL","labelW":50,"labelH":25}""");

        Assert.Equal(200, (await app.Send("POST", "/print/label", $$"""{"html":"{{Label}}"}""")).Status);
        var expected = await Encoded(app.Raw.Profiles.Get(id)!, Label, receipt: false);
        // The serial read takes exactly as many bytes as the encoder made.
        var got = transport switch { "com" => serial!.Received(expected.Length), "usb" => File.ReadAllBytes(usb), _ => queue.Next().Bytes };
        Assert.Equal(expected, got);
        File.Delete(usb);
    }

    [Fact]
    public async Task DriverProfilePrintsOnItsQueueAtItsOwnLabelSize()
    {
        var queue = new Queue("Office_A4");
        await app.Profile("""{"name":"Shipping","transport":"spooler","address":"Office_A4","language":"DRIVER","role":"LABEL","labelW":100,"labelH":150}""");
        Assert.Equal(200, (await app.Send("POST", "/print/label", $$"""{"html":"{{Label}}"}""")).Status);
        // A DRIVER-language profile is sent a PDF, at the profile's label size rather than a paper
        // size.
        PageIs(queue.Next().Bytes, 100, 150);
    }

    [Fact]
    public async Task ReceiptsAndLabelsNeedHtmlAndAPrinterForTheRole()
    {
        var (status, body) = await app.Send("POST", "/print/label", $$"""{"html":"{{Label}}"}""");
        // With no profile for the LABEL role this is 404. HTML that is only whitespace is refused
        // with 400.
        Assert.Equal((404, "no label printer is set up on this PC"), (status, (string?)body["error"]));
        Assert.Equal(400, (await app.Send("POST", "/print/receipt", """{"html":" "}""")).Status);
    }

    [Fact]
    public async Task DrawerOpensOnTheChosenBillPrinterElseTheFirstWithADrawer()
    {
        // There are no profiles yet, so no drawer can be opened.
        Assert.Equal(404, (await app.Send("POST", "/drawer/open", "")).Status);
        using var first = new TcpPrinter();
        using var second = new TcpPrinter();
        // Labels is added first and has a drawer, yet One is the profile expected to be chosen
        // below.
        await app.Profile("""{"name":"Labels","transport":"usb","address":"/dev/null","language":"TSPL","role":"BOTH","drawer":true}""");
        await app.Profile($$"""{"name":"One","transport":"tcp","address":"{{first.Address}}","language":"ESCPOS","role":"BILL","drawer":true}""");
        var two = await app.Profile($$"""{"name":"Two","transport":"tcp","address":"{{second.Address}}","language":"ESCPOS","role":"BOTH","drawer":true}""");

        var kick = first.NextJob();
        Assert.Equal("One", (string?)(await app.Send("POST", "/drawer/open", "")).Body["printer"]);
        Assert.Equal(Languages.EscPosDrawer(), await kick);

        // A chosen bill printer wins over the first profile with a drawer.
        app.Settings.BillPrinterId = two;
        kick = second.NextJob();
        Assert.Equal("Two", (string?)(await app.Send("POST", "/drawer/open", "")).Body["printer"]);
        Assert.Equal(Languages.EscPosDrawer(), await kick);
    }

    [Fact]
    public async Task LanguageTestStopAndCalibrateSpeakToTheDevice()
    {
        using var printer = new TcpPrinter();
        // The probe carries the same sizes as the request, so the expected identifying bytes can
        // be built locally.
        var probe = new PrinterProfile { LabelW = 40, LabelH = 30, GapMm = 3, Dpi = 300 };

        // The two jobs are awaited in order, ZPL then EPL, matching the order of "languages".
        var jobs = Task.Run(async () => new[] { await printer.NextJob(), await printer.NextJob() });
        var (status, body) = await app.Send("POST", "/print/languages/test", $$"""{"transport":"tcp","address":"{{printer.Address}}","languages":["ZPL","EPL"],"labelW":40,"labelH":30,"gapMm":3,"dpi":300}""");
        Assert.Equal(200, status);
        Assert.Equal(["ZPL", "EPL"], body["tested"]!.AsArray().Select(l => (string)l!));
        Assert.Equal([Languages.IdentifyingTest("ZPL", probe), Languages.IdentifyingTest("EPL", probe)], await jobs);

        var stop = printer.NextJob();
        Assert.Equal(200, (await app.Send("POST", "/print/stop", $$"""{"transport":"tcp","address":"{{printer.Address}}","languages":["TSPL"]}""")).Status);
        Assert.Equal(Languages.Stop("TSPL"), await stop);
        // A stop request without a transport is refused.
        Assert.Equal(400, (await app.Send("POST", "/print/stop", """{"address":"x"}""")).Status);

        var tspl = await app.Profile($$"""{"name":"Tags","transport":"tcp","address":"{{printer.Address}}","language":"TSPL","labelW":40,"labelH":30,"gapMm":3}""");
        var calibrate = printer.NextJob();
        Assert.Equal(200, (await app.Send("POST", $"/profiles/{tspl}/calibrate", "")).Status);
        Assert.Equal(Languages.Calibrate("TSPL", app.Raw.Profiles.Get(tspl)!), await calibrate);

        var escpos = await app.Profile($$"""{"name":"Till","transport":"tcp","address":"{{printer.Address}}","language":"ESCPOS"}""");
        (status, body) = await app.Send("POST", $"/profiles/{escpos}/calibrate", "");
        Assert.Equal((500, "Only label printers (TSPL, EPL, ZPL) can measure their roll."), (status, (string?)body["error"]));
    }

    [Fact]
    public async Task ProfileTestPageIsALabelOnALabelPrinter()
    {
        using var printer = new TcpPrinter();
        var id = await app.Profile($$"""{"name":"Tags","transport":"tcp","address":"{{printer.Address}}","language":"TSPL","labelW":40,"labelH":30}""");
        var job = printer.NextJob();
        Assert.Equal(200, (await app.Send("POST", $"/profiles/{id}/test", "")).Status);
        var text = Encoding.ASCII.GetString(await job);
        Assert.StartsWith("SIZE 40 mm,30 mm\r\n", text);
        // The BITMAP row width in bytes is PixelWidth rounded up to whole bytes.
        Assert.Contains($"BITMAP 0,0,{(app.Raw.Profiles.Get(id)!.PixelWidth + 7) / 8},240,0,", text);
    }

    [Fact]
    public async Task EffectiveProfileDropsTheLabelForReceiptsTakesTheJobsPaperAndOnlyTurnsDown()
    {
        using var printer = new TcpPrinter();
        var id = await app.Profile($$"""{"name":"Both","transport":"tcp","address":"{{printer.Address}}","language":"TSPL","role":"BOTH","widthMm":58,"labelW":40,"labelH":30,"darkness":8,"speed":4}""");

        var job = printer.NextJob();
        await app.Send("POST", "/print/receipt", $$"""{"profileId":"{{id}}","html":"{{Receipt}}","darkness":3,"speed":9}""");
        var receipt = Encoding.ASCII.GetString(await job);
        // A receipt on a BOTH profile uses the 58 mm roll width, not the label, and sends no
        // LIMITFEED.
        Assert.StartsWith("SIZE 58 mm,", receipt);
        Assert.DoesNotContain("LIMITFEED", receipt);
        // Darkness 3 is below the profile's 8, so it is taken. Speed 9 is above 4, so the
        // profile's 4 stays.
        Assert.Contains("DENSITY 3\r\nSPEED 4\r\n", receipt);

        job = printer.NextJob();
        await app.Send("POST", "/print/label", $$"""{"profileId":"{{id}}","html":"{{Label}}","paper":{"widthMm":30,"heightMm":20},"darkness":12,"speed":2}""");
        var label = Encoding.ASCII.GetString(await job);
        Assert.StartsWith("SIZE 30 mm,20 mm\r\n", label);
        // Now darkness 12 is capped at 8, while speed 2 is taken.
        Assert.Contains("DENSITY 8\r\nSPEED 2\r\n", label);
        // At 8 dots per mm, 30 mm is 240 dots, or 30 bytes per row, and 20 mm is 160 rows.
        Assert.Contains("BITMAP 0,0,30,160,0,", label);
    }

    [Fact]
    public async Task ReceiptWiderThanTheRollIsZoomedToItsWidth()
    {
        using var printer = new TcpPrinter();
        await app.Profile($$"""{"name":"Narrow","transport":"tcp","address":"{{printer.Address}}","language":"ESCPOS","role":"BILL","widthMm":58,"cutter":false}""");
        var job = printer.NextJob();
        const string half = "<html><head></head><body style='margin:0'><div style='width:40mm;height:20mm;background:#000'></div></body></html>";
        await app.Send("POST", "/print/receipt", $$"""{"html":"{{half}}","pageWidthMm":80}""");
        var bytes = await job;

        // The first row of the 58 mm image: 40 of the 80 mm page is black, so half of the roll's width.
        var stride = bytes[9] | bytes[10] << 8;
        // Bytes 9–10 hold the row width in bytes, low byte first. Row pixels start at byte 13,
        // most significant bit leftmost.
        var black = Enumerable.Range(0, stride * 8).Count(x => (bytes[13 + x / 8] & 0x80 >> x % 8) != 0);
        // 58 mm at 203 dpi is about 463.5 dots. Half is about 232, and 47–53% of the width is
        // accepted.
        Assert.InRange(black / (58 * 203 / 25.4), 0.47, 0.53);
    }
}
