using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace FenneRa.PrintUtility.Tests;

internal static class Wait
{
    /// <summary>Polls until the answer is not null, for at most 30 s.</summary>
    public static async Task<T> Until<T>(Func<Task<T?>> answer, string what) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; await Task.Delay(100))
            if (await answer() is { } a) return a;
        throw new TimeoutException("waited in vain for " + what);
    }

    public static T For<T>(Func<T?> answer, string what) where T : class
        => Until(() => Task.FromResult(answer()), what).GetAwaiter().GetResult();

    public static async Task<T> Within<T>(Task<T> task, int seconds = 30)
        => await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task ? await task : throw new TimeoutException();
}

/// <summary>A network printer: a listener on this machine that keeps what each connection sends.</summary>
public sealed class TcpPrinter : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public TcpPrinter() => _listener.Start();

    public string Address => "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Task<byte[]> NextJob() => Wait.Within(Task.Run(async () =>
    {
        using var c = await _listener.AcceptTcpClientAsync();
        using var s = c.GetStream();
        using var job = new MemoryStream();
        await s.CopyToAsync(job);
        return job.ToArray();
    }));

    public void Dispose() => _listener.Stop();
}

/// <summary>A serial printer: one end of a socat pty pair, whatever reaches it kept in a file.</summary>
public sealed class SerialPrinter : IDisposable
{
    private readonly Process _socat;
    public string Address { get; } = "/tmp/fennera-com-" + Guid.NewGuid().ToString("N")[..8];

    public SerialPrinter()
    {
        _socat = Process.Start(new ProcessStartInfo("socat", $"-u PTY,raw,echo=0,link={Address} CREATE:{Address}.out") { UseShellExecute = false })!;
        Wait.For(() => File.Exists(Address) ? "" : null, "the pty");
    }

    public byte[] Received(int length)
        => Wait.For(() => File.Exists(Address + ".out") && new FileInfo(Address + ".out").Length >= length ? File.ReadAllBytes(Address + ".out") : null, "the serial job");

    public void Dispose()
    {
        try { _socat.Kill(); } catch { }
        File.Delete(Address + ".out");
    }
}

/// <summary>A CUPS queue set up by stubs/setup.sh: the jobs its keep backend has kept since this was made.</summary>
public sealed class Queue(string name)
{
    private readonly string _dir = "/var/spool/fennera/" + name;
    private readonly HashSet<string> _seen = new(Directory.Exists("/var/spool/fennera/" + name) ? Directory.GetFiles("/var/spool/fennera/" + name, "*.job") : []);

    /// <summary>The next job's bytes and the options CUPS gave it.</summary>
    public (byte[] Bytes, string Options) Next()
    {
        var job = Wait.For(() => Directory.Exists(_dir) ? Directory.GetFiles(_dir, "*.job").FirstOrDefault(f => !_seen.Contains(f)) : null, "a job on " + _dir);
        _seen.Add(job);
        var options = Path.ChangeExtension(job, ".options");
        return (File.ReadAllBytes(job), Wait.For(() => File.Exists(options) ? File.ReadAllText(options) : null, "its options"));
    }
}
