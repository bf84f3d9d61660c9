using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FenneRa.PrintUtility;

/// <summary>
/// Writes a job's bytes to where the printer is: a network socket, a serial port, a USB device
/// path, or a Windows queue as a RAW document. What the bytes mean is the printer's business.
/// </summary>
public static class Transports
{
    /// <summary>The raw printing port when the address names none.</summary>
    public const int RawPort = 9100;

    public static void Send(string transport, string address, byte[] bytes)
    {
        switch (transport)
        {
            case "tcp": Tcp(address, bytes); break;
            case "com": Com(address, bytes); break;
            case "usb": Usb(address, bytes); break;
            case "spooler": Spooler(address, bytes); break;
            default: throw new InvalidOperationException($"Unknown transport \"{transport}\".");
        }
    }

    /// <summary>A connected client, or a TimeoutException once <paramref name="timeoutMs"/> has passed.</summary>
    public static TcpClient Connect(string host, int port, int timeoutMs)
    {
        var c = new TcpClient();
        try
        {
            var connect = c.ConnectAsync(host, port);
            if (Task.WhenAny(connect, Task.Delay(timeoutMs)).GetAwaiter().GetResult() != connect)
                throw new TimeoutException($"{host}:{port} did not answer within {timeoutMs / 1000.0:0.#} s.");
            connect.GetAwaiter().GetResult();
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>"host" or "host:port"; <paramref name="defaultPort"/> when it names none.</summary>
    public static (string Host, int Port) HostAndPort(string address, int defaultPort)
    {
        var colon = address.LastIndexOf(':');
        return (colon > 0 ? address[..colon] : address, colon > 0 && int.TryParse(address[(colon + 1)..], out var p) ? p : defaultPort);
    }

    /// <summary>"host" or "host:port". The send side is shut once the bytes are out, so a shared
    /// printer on another PC sees where the job ends.</summary>
    private static void Tcp(string address, byte[] bytes)
    {
        var (host, port) = HostAndPort(address, RawPort);
        using var c = Connect(host, port, 5000);
        using var s = c.GetStream();
        s.Write(bytes, 0, bytes.Length);
        s.Flush();
        c.Client.Shutdown(SocketShutdown.Send);
    }

    private static void Com(string address, byte[] bytes)
    {
        using var port = new SerialPort(address) { WriteTimeout = 30_000 };
        port.Open();
        port.Write(bytes, 0, bytes.Length);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    /// <summary>The device path UsbPrint found. .NET Framework's FileStream refuses a Windows device
    /// path, so there it is opened with CreateFile.</summary>
    private static void Usb(string address, byte[] bytes)
    {
        if (OperatingSystem.IsWindows())
        {
            // GENERIC_WRITE, shared for reading and writing, OPEN_EXISTING.
            var handle = CreateFileW(address, 0x40000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            using var device = new FileStream(handle, FileAccess.Write);
            device.Write(bytes, 0, bytes.Length);
            return;
        }
        using var file = new FileStream(address, FileMode.Truncate, FileAccess.Write);
        file.Write(bytes, 0, bytes.Length);
    }

    // ── the Windows queue, as a RAW document ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string DocName = "FenneRa raw job";
        public string? OutputFile;
        public string DataType = "RAW";
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinterW(IntPtr printer, int level, [In] DocInfo doc);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    /// <summary>Through winspool on Windows; elsewhere through CUPS, with lp's raw option.</summary>
    private static void Spooler(string queue, byte[] bytes)
    {
        if (!OperatingSystem.IsWindows())
        {
            using var lp = Process.Start(new ProcessStartInfo("lp", $"-d \"{queue}\" -o raw")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            lp.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            lp.StandardInput.Close();
            lp.StandardOutput.ReadToEnd();
            var err = lp.StandardError.ReadToEnd();
            lp.WaitForExit();
            if (lp.ExitCode != 0) throw new InvalidOperationException($"Printer \"{queue}\" did not take the job: {err.Trim()}");
            return;
        }
        if (!OpenPrinterW(queue, out var h, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Printer \"{queue}\" is not installed on this PC.");
        try
        {
            if (StartDocPrinterW(h, 1, new DocInfo()) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!WritePrinter(h, bytes, bytes.Length, out var written) || written != bytes.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Printer \"{queue}\" took only part of the job.");
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
