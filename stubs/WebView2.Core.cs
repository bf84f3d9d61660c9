// Stand-in for Microsoft.Web.WebView2.Core, compiled into MelraTia.exe: Edge's WebView2 runtime
// does not run here. It has only the members HtmlPrinter calls and hands the work to Debian's
// Chromium, headless, over the DevTools protocol: the page is Chromium's page, a capture is its
// screenshot of the viewport, and printing is Chromium's PDF handed to a CUPS queue with lp.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PrintOrientation { Portrait, Landscape }
public enum CoreWebView2PrintDuplex { Default, OneSided, TwoSidedLongEdge, TwoSidedShortEdge }
public enum CoreWebView2PrintColorMode { Default, Color, Grayscale }
public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

/// <summary>Sizes in inches, as WebView2 takes them; the defaults are WebView2's own.</summary>
public sealed class CoreWebView2PrintSettings
{
    public string PrinterName { get; set; } = "";
    public int Copies { get; set; } = 1;
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public double ScaleFactor { get; set; } = 1;
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double MarginTop { get; set; } = 0.4;
    public double MarginBottom { get; set; } = 0.4;
    public double MarginLeft { get; set; } = 0.4;
    public double MarginRight { get; set; } = 0.4;
    public CoreWebView2PrintDuplex Duplex { get; set; }
    public CoreWebView2PrintColorMode ColorMode { get; set; }
}

public sealed class CoreWebView2Environment
{
    internal string Browser { get; }
    internal string UserDataFolder { get; }
    public string BrowserVersionString { get; internal set; } = "";

    private CoreWebView2Environment(string browser, string userDataFolder)
    {
        Browser = browser;
        UserDataFolder = userDataFolder;
    }

    /// <summary>Chromium from the given folder, or the one on PATH; nothing starts until a view asks.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment(
            browserExecutableFolder is null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"),
            userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2")));

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public sealed class CoreWebView2
{
    private readonly Process _shell;
    private readonly string _profile;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly Func<(int Width, int Height, double Zoom)> _viewport;
    private (int Width, int Height, double Zoom) _fitted;
    private TaskCompletionSource<bool> _loaded = new();
    private int _lastId;

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    private CoreWebView2(CoreWebView2Environment env, Process shell, string profile, Func<(int, int, double)> viewport)
    {
        Environment = env;
        _shell = shell;
        _profile = profile;
        _viewport = viewport;
    }

    /// <summary>Starts Chromium with a profile of its own and opens its page's DevTools socket. The
    /// shell around it ends the browser once its input closes, so a copy that dies leaves none behind.</summary>
    internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, Func<(int, int, double)> viewport)
    {
        var profile = Path.Combine(env.UserDataFolder, "EBWebView-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        var shell = Process.Start(new ProcessStartInfo("/bin/sh",
            "-c '\"$0\" --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
            + " --disable-component-update --disable-sync --hide-scrollbars --remote-debugging-port=0"
            + " --user-data-dir=\"$1\" about:blank >/dev/null 2>&1 & b=$!; cat >/dev/null; kill $b; wait $b'"
            + $" \"{env.Browser}\" \"{profile}\"")
            { UseShellExecute = false, RedirectStandardInput = true })!;
        var view = new CoreWebView2(env, shell, profile, viewport);
        try { await view.ConnectAsync(); }
        catch { view.Close(); throw; }
        return view;
    }

    private async Task ConnectAsync()
    {
        var portFile = Path.Combine(_profile, "DevToolsActivePort");
        var until = DateTime.UtcNow.AddSeconds(30);
        string[] lines = [];
        while (lines.Length < 2 || lines[0].Length == 0)
        {
            if (_shell.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("Chromium did not start.");
            await Task.Delay(100);
            try { lines = File.ReadAllLines(portFile); } catch (IOException) { }
        }
        using var http = new HttpClient();
        var pages = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{lines[0]}/json/list"))!.AsArray();
        var page = pages.First(p => (string?)p!["type"] == "page")!;
        await _socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]!), CancellationToken.None);
        _ = Task.Run(ReceiveAsync);
        await CallAsync("Page.enable");
        Environment.BrowserVersionString = (string?)(await CallAsync("Browser.getVersion"))?["product"] ?? "";
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult part;
                do
                {
                    part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, part.Count);
                } while (!part.EndOfMessage);
                if (part.MessageType == WebSocketMessageType.Close) break;

                var m = JsonNode.Parse(message.ToArray())!;
                if (m["id"] is { } id && _pending.TryRemove((int)id, out var call))
                {
                    if (m["error"] is { } error) call.TrySetException(new InvalidOperationException((string?)error["message"]));
                    else call.TrySetResult(m["result"]);
                }
                else if ((string?)m["method"] == "Page.loadEventFired") _loaded.TrySetResult(true);
            }
        }
        catch { }
        foreach (var call in _pending.Values) call.TrySetException(new InvalidOperationException("Chromium went away."));
    }

    private async Task<JsonNode?> CallAsync(string method, object? args = null)
    {
        var id = Interlocked.Increment(ref _lastId);
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = args ?? new { } });
        await _sending.WaitAsync();
        try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sending.Release(); }
        return await answer.Task;
    }

    /// <summary>The viewport is the control's size in device pixels at its zoom: CSS pixels are
    /// device pixels over the zoom, and the zoom is the device scale.</summary>
    private async Task FitAsync()
    {
        var now = _viewport();
        if (now == _fitted) return;
        _fitted = now;
        await CallAsync("Emulation.setDeviceMetricsOverride", new
        {
            width = Math.Max(1, (int)Math.Round(now.Width / now.Zoom)),
            height = Math.Max(1, (int)Math.Round(now.Height / now.Zoom)),
            deviceScaleFactor = now.Zoom,
            mobile = false,
        });
    }

    /// <summary>Loads the page as a data: address; NavigationCompleted follows once it has loaded.</summary>
    public void NavigateToString(string htmlContent) => _ = NavigateAsync(htmlContent);

    private async Task NavigateAsync(string html)
    {
        bool ok;
        try
        {
            await FitAsync();
            _loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var r = await CallAsync("Page.navigate", new { url = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)) });
            ok = r?["errorText"] is null && await Task.WhenAny(_loaded.Task, Task.Delay(30_000)) == _loaded.Task;
        }
        catch { ok = false; }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
    }

    /// <summary>The result as JSON text; undefined, or a script that throws, answers "null".</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        await FitAsync();
        var r = await CallAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        return r?["exceptionDetails"] is null && r?["result"]?["value"] is { } value ? value.ToJsonString() : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        await FitAsync();
        var r = await CallAsync("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
        var bytes = Convert.FromBase64String((string)r!["data"]!);
        await imageStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>Chromium's PDF of the page, handed to the named CUPS queue (the default one when
    /// empty) with lp.</summary>
    public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings s)
    {
        var r = await CallAsync("Page.printToPDF", new
        {
            landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape,
            displayHeaderFooter = s.ShouldPrintHeaderAndFooter,
            printBackground = s.ShouldPrintBackgrounds,
            scale = s.ScaleFactor,
            paperWidth = s.PageWidth, paperHeight = s.PageHeight,
            marginTop = s.MarginTop, marginBottom = s.MarginBottom, marginLeft = s.MarginLeft, marginRight = s.MarginRight,
        });
        if (s.PrinterName.Length > 0 && Run("lpstat", $"-p \"{s.PrinterName}\"") != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
        var pdf = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(pdf, Convert.FromBase64String((string)r!["data"]!));
            var options = (s.PrinterName.Length > 0 ? $"-d \"{s.PrinterName}\" " : "") + $"-n {s.Copies}"
                + (s.Duplex == CoreWebView2PrintDuplex.TwoSidedLongEdge ? " -o sides=two-sided-long-edge"
                    : s.Duplex == CoreWebView2PrintDuplex.TwoSidedShortEdge ? " -o sides=two-sided-short-edge"
                    : s.Duplex == CoreWebView2PrintDuplex.OneSided ? " -o sides=one-sided" : "")
                + (s.ColorMode == CoreWebView2PrintColorMode.Grayscale ? " -o print-color-mode=monochrome" : "");
            return Run("lp", $"{options} \"{pdf}\"") == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
        }
        finally { File.Delete(pdf); }
    }

    private static int Run(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    internal void Close()
    {
        try { _socket.Dispose(); } catch { }
        try { _shell.StandardInput.Close(); _shell.WaitForExit(5000); } catch { }
        try { Directory.Delete(_profile, true); } catch { }
    }
}
