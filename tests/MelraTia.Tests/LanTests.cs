using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace FenneRa.PrintUtility.Tests;

/// <summary>The LAN of stubs/lan/lan.sh, up for as long as this collection runs: two copies of the
/// program (a shares, b is the other PC) and two printers (c raw on 9100, d a sheet printer).</summary>
public sealed class Lan : IDisposable
{
    public const string Dir = "/tmp/fennera-lan";
    /// <summary>
    /// The script keeps the LAN up while the inner command runs. That command prints "up", then cat
    /// blocks on stdin until Dispose closes it.
    /// </summary>
    private readonly Process _script = Process.Start(new ProcessStartInfo("sh", $"\"{Path.Combine(Repo.Root, "stubs/lan/lan.sh")}\" sh -c 'echo up; cat >/dev/null'")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;

    /// <summary>
    /// Blocks until the LAN reports up. Any other first line fails the whole collection.
    /// </summary>
    public Lan() => Assert.Equal("up", _script.StandardOutput.ReadLine());

    public void Dispose()
    {
        _script.StandardInput.Close();
        // Gives the script up to 30 s to finish once cat has ended.
        _script.WaitForExit(30_000);
    }
}

[CollectionDefinition("lan")]
public sealed class LanCollection : ICollectionFixture<Lan> { }

/// <summary>A copy of the program on the LAN, reached from inside its namespace.</summary>
public sealed class Pc(string name)
{
    public string Folder => Path.Combine(Lan.Dir, name);
    public string Log => File.ReadAllText(Path.Combine(Folder, "share/PrintUtility/log.txt"));

    public (int Status, JsonNode Body) Send(string method, string path, string json = "")
    {
        // curl runs inside this PC's network namespace and reads the body from stdin. -w appends a
        // newline and the HTTP status after the body.
        using var curl = Process.Start(new ProcessStartInfo("ip", $"netns exec fennera-{name} curl -s -w '\\n%{{http_code}}' -X {method} --data-binary @- 'http://127.0.0.1:9164{path}'")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        curl.StandardInput.Write(json);
        curl.StandardInput.Close();
        var output = curl.StandardOutput.ReadToEnd();
        curl.WaitForExit();
        // Splits at the last newline: the status is after it and the JSON body before it.
        var cut = output.LastIndexOf('\n');
        return (int.Parse(output[(cut + 1)..]), JsonNode.Parse(output[..cut])!);
    }

    /// <summary>Saves a profile and shares it (or not), answering the share's reply.</summary>
    public JsonNode Share(string id, string profile, bool shared = true)
    {
        // The id goes in right after the opening brace, so the profile must already have at least
        // one member. For example {"name":"x"} becomes {"id":"keep","name":"x"}.
        Assert.Equal(200, Send("POST", "/profiles", profile.Insert(1, $"\"id\":\"{id}\",")).Status);
        var (status, body) = Send("POST", $"/profiles/{id}/share", $$"""{"shared":{{(shared ? "true" : "false")}}}""");
        Assert.Equal(200, status);
        return body;
    }
}

[Collection("lan")]
public sealed class LanTests
{
    private readonly Pc _a = new("a"), _b = new("b");

    [Fact]
    public void SharingOpensTheCabledPrintersPortKeepsItAndClosesIt()
    {
        var reply = _a.Share("keep", $$"""{"name":"Till","transport":"usb","address":"{{_a.Folder}}/keep.bin","language":"ESCPOS"}""");
        var port = (int)reply["profile"]!["sharePort"]!;
        Assert.InRange(port, Sharing.FirstPort, Sharing.LastPort);
        Assert.Equal("declined", (string?)reply["firewall"]);   // no PowerShell here to add the rule
        var stop = $$"""{"transport":"tcp","address":"192.168.77.1:{{port}}"}""";
        // B reaches A's share port at 192.168.77.1. A 200 means the port takes connections.
        Assert.Equal(200, _b.Send("POST", "/print/stop", stop).Status);

        _a.Share("keep", $$"""{"name":"Till","transport":"usb","address":"{{_a.Folder}}/keep.bin","language":"ESCPOS"}""", shared: false);
        // After unsharing, the same request fails because the port is closed.
        Assert.Equal(500, _b.Send("POST", "/print/stop", stop).Status);
        // Sharing again gets the same port back.
        Assert.Equal(port, (int)_a.Share("keep", $$"""{"name":"Till","transport":"usb","address":"{{_a.Folder}}/keep.bin","language":"ESCPOS"}""")["profile"]!["sharePort"]!);

        Assert.Equal(200, _a.Send("POST", "/profiles", """{"id":"net","name":"Net","transport":"tcp","address":"10.0.0.5","language":"ESCPOS"}""").Status);
        // A network printer can't be shared: the request answers 400 and canShare is false for it.
        Assert.Equal(400, _a.Send("POST", "/profiles/net/share", "{}").Status);
        var canShare = _a.Send("GET", "/profiles").Body["profiles"]!.AsArray().ToDictionary(p => (string)p!["id"]!, p => (bool)p!["canShare"]!);
        Assert.True(canShare["keep"]);
        Assert.False(canShare["net"]);
    }

    [Fact]
    public void ARawJobFromTheOtherPcPrintsHereAndAnOutsiderIsRefused()
    {
        var usb = Path.Combine(_a.Folder, "raw.bin");
        File.WriteAllBytes(usb, []);
        var port = (int)_a.Share("raw", $$"""{"name":"Kitchen","transport":"usb","address":"{{usb}}","language":"ESCPOS"}""")["profile"]!["sharePort"]!;

        Assert.Equal(200, _b.Send("POST", "/print/languages/test", $$"""{"transport":"tcp","address":"192.168.77.1:{{port}}","languages":["ESCPOS"]}""").Status);
        var expected = Languages.IdentifyingTest("ESCPOS", new PrinterProfile());
        Assert.Equal(expected, Wait.For(() => File.ReadAllBytes(usb) is { Length: > 0 } b ? b : null, "the shared job"));
        // The log names B's address as the sender and gives the job's byte count.
        Assert.Contains($"shared job from 192.168.77.2 → Kitchen ({expected.Length} bytes)", _a.Log);

        // Sent from namespace c with a source outside the private ranges. It must be refused and
        // the file left as it was.
        using (var outsider = Process.Start(new ProcessStartInfo("ip", $"netns exec fennera-c socat -u - TCP:203.0.113.1:{port},bind=203.0.113.5") { UseShellExecute = false, RedirectStandardInput = true })!)
        {
            outsider.StandardInput.Write("not from here");
            outsider.StandardInput.Close();
            outsider.WaitForExit(10_000);
        }
        Wait.For(() => _a.Log.Contains("share refused 203.0.113.5 (not the local network)") ? "" : null, "the refusal");
        Assert.Equal(expected, File.ReadAllBytes(usb));
    }

    [Fact]
    public void ASharedA4PrinterPrintsThePagesOfTheOtherPcOrSaysWhyNot()
    {
        var port = (int)_a.Share("sheet", """{"name":"Office","transport":"spooler","address":"Office_A4","language":"DRIVER"}""")["profile"]!["sharePort"]!;
        var peer = $"192.168.77.1:{port}";
        Assert.Equal(200, _b.Send("POST", "/profiles", $$"""{"id":"peer","name":"Office on A","transport":"tcp","address":"{{peer}}","language":"DRIVER"}""").Status);
        // Made before printing, so jobs already in the queue are skipped.
        var queue = new Queue("Office_A4");

        Assert.Equal(200, _b.Send("POST", "/print/html", $$"""{"html":"<h1>From B</h1>","printerName":"{{peer}}"}""").Status);
        // A sheet printer's job reaches the CUPS queue as a PDF.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(queue.Next().Bytes, 0, 4));
        Assert.Equal(200, _b.Send("POST", $"/print/test?printer={peer}").Status);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(queue.Next().Bytes, 0, 4));

        port = (int)_a.Share("gone", """{"name":"Gone","transport":"spooler","address":"Gone_Queue","language":"DRIVER"}""")["profile"]!["sharePort"]!;
        Assert.Equal(200, _b.Send("POST", "/profiles", $$"""{"id":"gone","name":"Gone on A","transport":"tcp","address":"192.168.77.1:{{port}}","language":"DRIVER"}""").Status);
        var (status, body) = _b.Send("POST", "/print/html", $$"""{"html":"<p>x</p>","printerName":"192.168.77.1:{{port}}"}""");
        // The error from A comes back with A's address in front.
        Assert.Equal((500, "192.168.77.1: Printer \"Gone_Queue\" is not installed on this PC."), (status, (string?)body["error"]));
    }

    [Fact]
    public void TheOtherPcFindsWhatIsSharedButNotItsOwn()
    {
        // Three more sharing PCs answer from c, named as nothing b's name server answers for: each
        // name waits out its lookup, and none of them keeps the others unheard.
        File.WriteAllLines(Path.Combine(Lan.Dir, "c/far.txt"), Enumerable.Range(1, 3).Select(n => $$"""{"installId":"far-{{n}}","machine":"till-{{n}}","printers":[]}"""));
        // Answers each discovery datagram from c with the three lines, 0.1 s apart.
        using var far = Process.Start(new ProcessStartInfo("ip", $"netns exec fennera-c socat UDP-RECVFROM:{Sharing.DiscoveryPort},fork \"SYSTEM:while read l; do echo $l; sleep 0.1; done < {Lan.Dir}/c/far.txt\"") { UseShellExecute = false })!;
        _a.Share("found", $$"""{"name":"Front desk","transport":"usb","address":"{{_a.Folder}}/found.bin","language":"TSPL"}""");
        _b.Share("mine", $$"""{"name":"B's own","transport":"usb","address":"{{_b.Folder}}/mine.bin","language":"TSPL"}""");

        var found = _b.Send("GET", "/network/printers").Body["found"]!.AsArray();
        far.Kill();
        // All three fake PCs answer from c's address.
        Assert.Equal(["192.168.77.3", "192.168.77.3", "192.168.77.3"], found.Where(f => ((string?)f!["machine"])!.StartsWith("till-")).Select(f => (string?)f!["host"]));
        var pc = Assert.Single(found, f => (string?)f!["address"] == "192.168.77.1")!;
        Assert.Contains("Front desk", pc["printers"]!.AsArray().Select(p => (string?)p!["name"]));
        // The count is three from c plus A. B's own share is not listed.
        Assert.Equal(4, found.Count);
    }

    [Fact]
    public void TheScanFindsRawAndSheetPrintersAndOffersThemAgainAsleep()
    {
        JsonNode Found(string ip) => _b.Send("GET", "/network/devices").Body["found"]!.AsArray().Single(f => (string?)f!["ip"] == ip)!;
        var devices = _b.Send("GET", "/network/devices").Body["found"]!.AsArray().ToDictionary(f => (string)f!["ip"]!);
        // .3 is c, the raw printer, and .4 is d, the sheet printer.
        Assert.Equal(["192.168.77.3", "192.168.77.4"], devices.Keys.OrderBy(k => k));
        Assert.Equal(("raw", false), ((string?)devices["192.168.77.3"]!["method"], (bool)devices["192.168.77.3"]!["asleep"]!));
        Assert.Equal(("sheet", "Office Laser"), ((string?)devices["192.168.77.4"]!["method"], (string?)devices["192.168.77.4"]!["name"]));

        // Killing c's listener, found by the pid its script wrote, leaves it listed but flagged
        // asleep and remembered in network-printers.json.
        Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Lan.Dir, "c/pid")).Trim())).Kill();
        Assert.True((bool)Found("192.168.77.3")["asleep"]!);
        Assert.Contains("192.168.77.3", File.ReadAllText(Path.Combine(_b.Folder, "share/PrintUtility/network-printers.json")));
    }
}

public sealed class NetworkRulesTests
{
    [Fact]
    public void MdnsAnswersAreReadThroughCompressionPointers()
    {
        // Each label gets a length byte, and the name ends with a zero byte. "_ipp._tcp.local"
        // becomes 4 _ipp 4 _tcp 5 local 0, which is 17 bytes.
        static byte[] Labels(string dotted) => dotted.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray();
        // The type is two bytes, the class 0x8001 (cache-flush bit with IN) and the TTL 120 s. The
        // data length has a zero high byte, so data must stay under 256 bytes.
        static byte[] Record(byte[] owner, int type, byte[] data) => owner.Concat(new byte[] { 0, (byte)type, 0x80, 1, 0, 0, 0, 120, 0, (byte)data.Length }).Concat(data).ToArray();

        var service = Labels("_ipp._tcp.local");
        // The PTR data is the 12-byte label "Office Laser" followed by a pointer to offset 12. The
        // service name starts there, right after the 12-byte header.
        var ptr = Record(service, 12, [.. new[] { (byte)12 }, .. Encoding.ASCII.GetBytes("Office Laser"), 0xC0, 12]);
        // The owner points at the PTR's data: 12 header bytes + 17 name bytes + 10 fixed bytes =
        // offset 39. The data holds priority 0, weight 0, port 2·256+119 = 631, then the target
        // name.
        var srv = Record([0xC0, (byte)(12 + service.Length + 10)], 33, [0, 0, 0, 0, 2, 119, .. Labels("printer.local")]);
        var pdl = Record(Labels("_pdl-datastream._tcp.local"), 16, [0]);
        // Header: id 0, flags 0x8400 (response, authoritative), no questions, three answers.
        byte[] answer = [0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0, .. ptr, .. srv, .. pdl];

        var read = typeof(NetworkScan).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(("Office Laser", true, true), ((string?, bool, bool))read.Invoke(null, [answer])!);
        answer[2] = 0;   // a question, not an answer
        Assert.Equal((null, false, false), ((string?, bool, bool))read.Invoke(null, [answer])!);
    }

    /// <summary>
    /// Loopback, private, link-local and unique-local ranges count as local, and an IPv4-mapped
    /// address is judged by its IPv4 part. 172.32 and 192.169 sit just outside the private ranges.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("192.168.77.2", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("::ffff:192.168.1.9", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.169.0.1", false)]
    [InlineData("203.0.113.5", false)]
    [InlineData("2001:db8::1", false)]
    public void OnlyTheLocalNetworkMayPrintOnASharedPrinter(string address, bool local)
        => Assert.Equal(local, typeof(Sharing).GetMethod("Local", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [IPAddress.Parse(address)]));
}
