// Stand-in for Microsoft.Web.WebView2.WinForms, compiled into MelraTia.exe: the WebView2 control.
// Its size and zoom are the viewport of the headless Chromium page behind it (WebView2.Core.cs).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public double ZoomFactor { get; set; } = 1;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        // Windows keeps a window within the screen's height, so the page sees at most that much.
        CoreWebView2 = await CoreWebView2.StartAsync(environment, () => (Width, Math.Min(Height, Screen.FromControl(this).Bounds.Height), ZoomFactor));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
