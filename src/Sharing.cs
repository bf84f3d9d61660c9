using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FenneRa.PrintUtility;

/// <summary>Share a printer on this PC so other PCs on the network can print to it.</summary>
/// <remarks>
/// • A shared printer is a numbered port; a job sent to it is just the bytes the printer itself prints —
///   ESC/POS or TSPL — exactly as with a direct USB port. A shared A4 printer is sent an HTML page instead.
/// • Other copies of the utility find it without any typing: a UDP broadcast on 9169 asks, each utility answers with
///   its printers.
/// • Nothing is re-spooled, formatted or cleaned up: what the receipt looked like on this PC is what prints there.
/// </remarks>
public sealed class Sharing
{
	public const int DiscoveryPort = 9169;
	public const int FirstPort = 9170;
	/// <summary>
	/// The TCP range 9170–9189 (twenty ports) and the discovery port must match the firewall rules
	/// below.
	/// </summary>
	public const int LastPort = 9189;
	/// <summary>
	/// Asker and answerer compare this text exactly, after trimming, so every copy must use the
	/// same string.
	/// </summary>
	const string Ask = "FENNERA-PRINTERS?";

	readonly RawPrinting _raw;
	readonly Func<UtilitySettings> _settings;
	readonly Func<PrintJob, Task> _printHtml;
	readonly object _gate = new();

	readonly Dictionary<string, (TcpListener Listener, int Port)> _open = new();
	CancellationTokenSource _stop = new();
	UdpClient? _udp;
	const string RuleName = "FenneRa Print Utility — shared printers";      // older name; removed on a repair
	const string PortRule = "FenneRa Print Utility — shared printer ports"; // discovery + jobs, this subnet only
	const int MaxJob = 32 << 20;
	const string HtmlMark = "FENNERA-HTML\n";
	static bool? _firewall;

	public Sharing(RawPrinting raw, Func<UtilitySettings> settings, Func<PrintJob, Task> printHtml)
	{
		_raw = raw; _settings = settings; _printHtml = printHtml;
	}

	/// <summary>What can be handed on: raw USB and COM ports, and the Windows queues of this PC — but not a queue
	/// that is itself a network printer.</summary>
	public static bool Shareable(PrinterProfile p) =>
		(p.Language == "DRIVER"
			? p.Transport is "driver" or "spooler"
			: p.Transport is "usb" or "com" or "spooler")
			&& !(p.Transport is "driver" or "spooler" && HtmlPrinter.IsNetworkQueue(p.Address));

	/// <summary>A shared A4 printer seen from another copy: what crosses the network is an HTML page that is rendered
	/// and printed by the copy that has the printer. Raw bytes are passed through, as before.</summary>
	public static bool IsPeerSheet(PrinterProfile p) =>
		p.Transport == "tcp" && p.Language == "DRIVER";

	/// <summary>Make the listeners match the data: one per shared printer, nothing else.</summary>
	public void Apply()
	{
		lock (_gate)
		{
			var want = _raw.Profiles.All
				.Where(p => p.Shared && Shareable(p))
				.ToList();

			// — close what is no longer wanted or has moved —
			foreach (var id in _open.Keys.ToList())
			{
				var p = want.FirstOrDefault(x => x.Id == id);
				// When a printer's port has changed, its listener is closed here and reopened on
				// the new port by the loop below.
				if (p is null || p.SharePort != _open[id].Port)
				{
					// Stopping the listener makes AcceptTcpClientAsync throw, which ends that
					// printer's Accept loop.
					try { _open[id].Listener.Stop(); } catch { }
					_open.Remove(id);
					Log.Write("share closed: " + id);
				}
			}

			// — open what is new —
			foreach (var p in want)
			{
				// A shared printer with no port assigned gets no listener.
				if (_open.ContainsKey(p.Id) || p.SharePort is not int port) continue;
				try
				{
					var l = new TcpListener(IPAddress.Any, port);
					l.Start();
					_open[p.Id] = (l, port);
					_ = Task.Run(() => Accept(l, p.Id));
					Log.Write($"share open: {p.Name} on port {port}");
				}
				catch (Exception e) { Log.Write($"share {p.Name} port {port}: {e.Message}"); }
			}

			// a port is only reachable once the firewall allows it inbound — check once, if not yet known
			if (_open.Count > 0 && FirewallState is null)
				_ = Task.Run(FirewallOk);

			// — discovery, for as long as anything is shared —
			if (_open.Count > 0 && _udp is null)
			{
				try
				{
					_udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort)) { EnableBroadcast = true };
					// Local copies are taken so the task keeps its own client even after _udp is
					// later set to null.
					var udp = _udp; var t = _stop.Token;
					_ = Task.Run(() => Answer(udp, t));
					Log.Write($"share discovery on UDP {DiscoveryPort}");
				}
				catch (Exception e) { Log.Write("share discovery: " + e.Message); _udp = null; }
			}
			else if (_open.Count == 0 && _udp is not null)
			{
				// Disposing the client makes ReceiveAsync throw, which ends the Answer loop.
				try { _udp.Dispose(); } catch { }
				_udp = null;
			}
		}
	}

	public void Stop()
	{
		// Cancelling before taking the lock lets the Answer loop stop without waiting for Apply.
		_stop.Cancel();
		lock (_gate)
		{
			foreach (var (l, _) in _open.Values)
			{
				try { l.Stop(); } catch { }
			}
			_open.Clear();
			try { _udp?.Dispose(); } catch { }
			_udp = null;
		}
	}

	public int FreePort(string forId)
	{
		var used = _raw.Profiles.All
			.Where(p => p.Id != forId && p.Shared && p.SharePort is not null)
			.Select(p => p.SharePort!.Value).ToHashSet();
		// Returns the lowest port in 9170–9189 not held by another shared printer. This printer's
		// own current port counts as free, so picking again can keep it.
		for (int p = FirstPort; p <= LastPort; p++)
			if (!used.Contains(p)) return p;
		throw new InvalidOperationException("Twenty printers are shared from this PC already.");
	}

	// ------------------------------------------------------------------ the listeners

	/// <summary>Only the local network is offered: a LAN printer share has no business with the internet.</summary>
	static bool Local(IPAddress a)
	{
		if (IPAddress.IsLoopback(a)) return true;
		// A dual-mode socket reports IPv4 peers as mapped IPv6, so they are unwrapped before the
		// byte checks.
		if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
		if (a.AddressFamily == AddressFamily.InterNetworkV6)
			return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal
				|| (a.GetAddressBytes()[0] & 0xFE) == 0xFC; // unique-local
		var b = a.GetAddressBytes();
		// The IPv4 ranges accepted are 10/8, 172.16–172.31, 192.168/16 and 169.254/16.
		return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
			|| (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
	}

	async Task Accept(TcpListener l, string id)
	{
		while (true)
		{
			TcpClient c;
			try { c = await l.AcceptTcpClientAsync(); }
			catch { break; }
			_ = Task.Run(() => Serve(c, id));
		}
	}

	async Task Serve(TcpClient c, string id)
	{
		using (c)
		{
			var from = (c.Client.RemoteEndPoint as IPEndPoint)?.Address;
			if (from is null || !Local(from))
			{
				Log.Write($"share refused {from} (not the local network)");
				return;
			}
			var p = _raw.Profiles.Get(id);
			// The profile is read again on every connection, so a share turned off after its
			// listener opened refuses jobs at once.
			if (p is null || !p.Shared) return;
			try
			{
				using var s = c.GetStream();
				using var ms = new MemoryStream();
				var buf = new byte[65536];
				while (true)
				{
					// The 30 seconds apply to each read, not the whole job, so a slow but steady
					// sender is never cut off.
					using var cut = new CancellationTokenSource(TimeSpan.FromSeconds(30)); // a client that stops talking is gone
					int n = await s.ReadAsync(buf, cut.Token);
					if (n == 0) break;
					ms.Write(buf, 0, n);
					// This is checked after each append, so a job can pass 32 MiB (33,554,432
					// bytes) by up to one 64 KiB buffer before it is refused.
					if (ms.Length > MaxJob) throw new InvalidOperationException("job too large");
				}
				// A connection that sends nothing, such as a port probe, prints nothing and
				// records no result.
				if (ms.Length == 0) return;
				Updater.MarkJob();
				// an A4 printer is handed a page, not printer bytes
				if (p.Language == "DRIVER") { await ServeHtml(s, ms.ToArray(), p, from); return; }
				await _raw.SendRaw(p, ms.ToArray());
				PrintResults.Record(p.Id, true);
				Log.Write($"shared job from {from} → {p.Name} ({ms.Length:N0} bytes)");
			}
			catch (Exception e)
			{
				PrintResults.Record(p.Id, false);
				Log.Write($"shared job from {from} → {p.Name}: {e.Message}");
			}
		}
	}

	/// <summary>A shared A4 printer is passed the page, not printer bytes, and this copy prints it on its own queue.
	/// Answers whether it printed; the caller closes the connection.</summary>
	async Task ServeHtml(NetworkStream s, byte[] bytes, PrinterProfile p, IPAddress? from)
	{
		string reply;
		try
		{
			var text = Encoding.UTF8.GetString(bytes);
			if (!text.StartsWith(HtmlMark, StringComparison.Ordinal))
				throw new InvalidOperationException("not a FenneRa paper (this printer prints pages, not printer bytes)");
			var job = JsonSerializer.Deserialize<PrintJob>(text[HtmlMark.Length..], new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
				?? throw new InvalidOperationException("empty job");
			if (string.IsNullOrWhiteSpace(job.Html)) throw new InvalidOperationException("the paper is empty");
			// The job always goes to this PC's own queue, whatever queue name the sender put in
			// it.
			job.PrinterName = p.Address;
			// The sender's duplex choice wins; this printer's setting only fills it in when the
			// sender left it unset.
			job.Duplex ??= p.Duplex;
			job.Title = $"{job.Title ?? "document"} (from {from})";
			await _printHtml(job);
			PrintResults.Record(p.Id, true);
			Log.Write($"shared A4 job from {from} → {p.Name} ({bytes.Length:N0} bytes)");
			reply = "OK\n";
		}
		catch (Exception e)
		{
			PrintResults.Record(p.Id, false);
			Log.Write($"shared A4 job from {from} → {p.Name}: {e.Message}");
			// Newlines are flattened so the reply stays one line; the sender stops reading at the
			// first newline.
			reply = "ERR " + e.Message.Replace('\n', ' ') + "\n";
		}
		try { await s.WriteAsync(Encoding.UTF8.GetBytes(reply)); await s.FlushAsync(); } catch { }
	}

	/// <summary>Pass a page to the copy that has the shared A4 printer, and wait for it to say whether it printed.</summary>
	public static async Task SendHtmlAsync(string address, PrintJob job)
	{
		var (host, port) = Transports.HostAndPort(address, FirstPort);
		using var c = await Task.Run(() => Transports.Connect(host, port, 5000));
		using var s = c.GetStream();

		var bytes = Encoding.UTF8.GetBytes(HtmlMark + JsonSerializer.Serialize(job,
			new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
		await s.WriteAsync(bytes);
		await s.FlushAsync();
		// Half-closing the send side is what ends the job: the receiver reads until a read returns
		// 0, so without it the receiver waits 30 seconds and then prints nothing.
		c.Client.Shutdown(SocketShutdown.Send);   // the whole paper is the whole job: nothing more will come

		// the sender waits as long as printing may take; "OK" means it did print
		var buf = new byte[2048];
		var got = new StringBuilder();
		using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(120));
		try
		{
			do
			{
				var n = await s.ReadAsync(buf, wait.Token);
				if (n == 0) break;
				got.Append(Encoding.UTF8.GetString(buf, 0, n));
			} while (!got.ToString().Contains('\n'));
		}
		catch (OperationCanceledException)
		{ throw new InvalidOperationException($"{host} took the paper but did not say it printed."); }

		var reply = got.ToString().Trim();
		if (reply == "OK") return;
		if (reply.StartsWith("ERR ", StringComparison.Ordinal)) throw new InvalidOperationException($"{host}: {reply[4..]}");
		throw new InvalidOperationException($"{host} did not take the paper — update FenneRa Print Utility on that PC to 2.5.0 or newer.");
	}

	// ------------------------------------------------------------------ discovery

	object Announce()
	{
		// Only printers that pass Shareable and have a port are listed, the same set Apply opens
		// listeners for.
		var s = _settings();
		return new
		{
			app = "FenneRa Print Utility", version = PrintServer.Version,
			installId = s.InstallId, machine = Environment.MachineName,
			printers = _raw.Profiles.All.Where(p => p.Shared && Shareable(p) && p.SharePort is not null)
				.Select(p => new { p.Id, p.Name, p.Role, p.Language, p.Dpi, p.WidthMm, p.LabelW, p.LabelH,
								   p.GapMm, p.StockKey, p.Darkness, p.Speed, p.Cutter, port = p.SharePort, p.Duplex }).ToList()
		};
	}

	async Task Answer(UdpClient udp, CancellationToken token)
	{
		var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
		while (!token.IsCancellationRequested)
		{
			UdpReceiveResult r;
			try { r = await udp.ReceiveAsync(token); } catch { break; }
			try
			{
				// Requests from outside the local network get no answer at all.
				if (!Local(r.RemoteEndPoint.Address)) continue;
				if (Encoding.ASCII.GetString(r.Buffer).Trim() != Ask) continue;
				var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Announce(), opts));
				await udp.SendAsync(payload, payload.Length, r.RemoteEndPoint);
			}
			catch (Exception e) { Log.Write("share discovery reply: " + e.Message); }
		}
	}

	/// <summary>Ask the network who shares. Any number of answers trickle back for about a second and a half; each
	/// copy answers once, and says where to reach it.</summary>
	public static async Task<List<object>> FindAsync(string ownInstallId)
	{
		var found = new Dictionary<string, Task<object>>();
		// Port 0 picks a free local port; answers come back to it, not to 9169.
		using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
		var ask = Encoding.ASCII.GetBytes(Ask);

		foreach (var target in BroadcastAddresses())
		{
			try { await udp.SendAsync(ask, ask.Length, new IPEndPoint(target, DiscoveryPort)); }
			catch (Exception e) { Log.Write($"find shared printers via {target}: {e.Message}"); }
		}

		var until = DateTime.UtcNow.AddMilliseconds(1500);
		while (DateTime.UtcNow < until)
		{
			// Each receive waits only for what is left of the 1.5 seconds, so the whole search
			// stays within that time.
			using var wait = new CancellationTokenSource(until - DateTime.UtcNow);
			UdpReceiveResult r;
			try { r = await udp.ReceiveAsync(wait.Token); } catch { break; }
			try
			{
				using var doc = JsonDocument.Parse(r.Buffer);
				var root = doc.RootElement;
				var install = root.TryGetProperty("installId", out var id) ? id.GetString() ?? "" : "";
				var machine = root.TryGetProperty("machine", out var mc) ? mc.GetString() ?? "" : "";
				// Hearing our own broadcast is skipped only when an install id is present; an
				// empty id never matches.
				if (install.Length > 0 && install == ownInstallId) continue; // our own answer, heard back

				var ip = r.RemoteEndPoint.Address.IsIPv4MappedToIPv6
						? r.RemoteEndPoint.Address.MapToIPv4() : r.RemoteEndPoint.Address;
				// a computer is found by its name where that name leads back to it: an address may change;
				// the address is the fallback. The name is looked up while later answers are read, so a slow
				// one leaves none of them unread.
				var named = ResolvesTo(machine, ip);
				// If one copy answers twice, the later answer replaces the earlier one under the
				// same key.
				var key = install.Length > 0 ? install : ip.ToString();   // install id wins — never conflate two shops

				var version = root.TryGetProperty("version", out var running) ? running.GetString() : null;
				// Clone is needed because the document is disposed at the end of this iteration,
				// while the element is read later inside the task.
				var printers = root.GetProperty("printers").Clone();
				found[key] = Task.Run(async () => (object)new { machine, address = ip.ToString(), host = await named ? machine : ip.ToString(), version, printers });
			}
			catch (Exception e) { Log.Write($"find shared printers: a bad answer from {r.RemoteEndPoint}: {e.Message}"); }
		}
		// Name lookups still running are awaited here; each is bounded by ResolvesTo's one-second
		// limit.
		return (await Task.WhenAll(found.Values)).ToList();
	}

	/// <summary>Does this computer's name lead to that address? A lookup that takes longer than a second counts as no.</summary>
	static async Task<bool> ResolvesTo(string machine, IPAddress ip)
	{
		if (string.IsNullOrWhiteSpace(machine)) return false;
		try
		{
			var lookup = Dns.GetHostAddressesAsync(machine);
			// A lookup that loses the race keeps running in the background; its result is ignored.
			if (await Task.WhenAny(lookup, Task.Delay(1000)) != lookup) return false; // one slow name must not hold up the find
			return lookup.Result.Any(a => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).Equals(ip));
		}
		catch { return false; }
	}

	/// <summary>The limited broadcast plus every subnet's own broadcast — 255.255.255.255 alone does not reach a
	/// router with several networks behind it.</summary>
	static IEnumerable<IPAddress> BroadcastAddresses()
	{
		var list = new List<IPAddress> { IPAddress.Broadcast };
		try
		{
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				// every subnet on the card — a second address with a different mask is a different broadcast
				foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
				{
					if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null) continue;
					var ip = unicast.Address.GetAddressBytes(); var mask = unicast.IPv4Mask.GetAddressBytes();
					var bcast = new byte[4];
					for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
					var b = new IPAddress(bcast);
					if (!list.Contains(b)) list.Add(b);
				}
			}
		}
		catch (Exception e) { Log.Write("broadcast addresses: " + e.Message); }
		return list;
	}

	// ------------------------------------------------------------------ the firewall

	/// <summary>Let other PCs reach the shared ports, and confine it to the local network while doing so.</summary>
	public static string EnsureFirewall()
	{
		try
		{
			// When the rules already work, this returns before anything elevated runs, so no
			// prompt is shown.
			if (FirewallOk() == true) return "present";
			// drop blocks on the program and the old rules, then allow the ports from this subnet only
			var repair = PowerShell($@"
$ErrorActionPreference = 'SilentlyContinue'
Get-NetFirewallApplicationFilter | Where-Object {{ $_.Program -like '*MelraTia*' }} | Get-NetFirewallRule | Where-Object {{ $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' }} | Remove-NetFirewallRule
Remove-NetFirewallRule -DisplayName '{RuleName}'
Remove-NetFirewallRule -DisplayName '{PortRule}'
New-NetFirewallRule -DisplayName '{PortRule}' -Direction Inbound -Action Allow -Protocol TCP -LocalPort {FirstPort}-{LastPort} -RemoteAddress LocalSubnet -Profile Any | Out-Null
New-NetFirewallRule -DisplayName '{PortRule}' -Direction Inbound -Action Allow -Protocol UDP -LocalPort {DiscoveryPort} -RemoteAddress LocalSubnet -Profile Any | Out-Null
exit 0", elevated: true);
			// The script always ends with exit 0 and ignores its own errors, so only this re-check
			// shows whether the rules took. An exit of -1 means elevation was declined.
			var healthy = FirewallOk();
			Log.Write($"firewall repair: exit {repair}, ok={healthy}");
			_firewall = healthy;
			// An unknown state (null) counts as added; only a definite false after a zero exit
			// gives "declined".
			return repair == 0 && healthy != false ? "added" : "declined";
		}
		catch (Exception e) { Log.Write("firewall rule: " + e.Message); return "declined"; }
	}

	/// <summary>null until a port has actually been opened — don't say "blocked" about a PC that shares nothing.</summary>
	public static bool? FirewallState => _firewall;

	/// <summary>Present and effective: both port rules are enabled and no enabled inbound block names the program.
	/// null when it could not be checked.</summary>
	public static bool? FirewallOk()
	{
		try
		{
			var r = PowerShell($@"
$ErrorActionPreference = 'SilentlyContinue'
$ok = @(Get-NetFirewallRule -DisplayName '{PortRule}' | Where-Object {{ $_.Enabled -eq 'True' }}).Count -ge 2
$blk = @(Get-NetFirewallApplicationFilter | Where-Object {{ $_.Program -like '*MelraTia*' }} | Get-NetFirewallRule | Where-Object {{ $_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' }}).Count
if ($ok -and $blk -eq 0) {{ exit 0 }} else {{ exit 3 }}", elevated: false);
			// Exit 3 means checked and not effective. Any other code, including -1 when PowerShell
			// could not run, leaves the state unknown.
			_firewall = r switch { 0 => true, 3 => false, _ => null };
			return _firewall;
		}
		catch (Exception e) { Log.Write("firewall check: " + e.Message); return null; }
	}

	/// <summary>Run a PowerShell snippet elevated (or as this user). Exit code, -1 if it could not be started.</summary>
	internal static int PowerShell(string script, bool elevated)
	{
		// -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
		var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
		try
		{
			var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
				"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
			{ UseShellExecute = elevated, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
			// The runas verb only applies when UseShellExecute is true, so the two settings go
			// together.
			psi.Verb = elevated ? "runas" : "";
			using var p = System.Diagnostics.Process.Start(psi)!;
			p.WaitForExit(60_000);
			return p.HasExited ? p.ExitCode : -1;
		}
		catch (System.ComponentModel.Win32Exception) { return -1; }
	}

	static int Netsh(string args, bool elevated)
	{
		var psi = new System.Diagnostics.ProcessStartInfo("netsh.exe", args)
		{ UseShellExecute = elevated, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
		psi.Verb = elevated ? "runas" : "";
		using var p = System.Diagnostics.Process.Start(psi)!;
		p.WaitForExit(15_000);
		return p.HasExited ? p.ExitCode : -1;
	}

	static int Cmd(string line)
	{
		try
		{
			var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + line) { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
			using var p = System.Diagnostics.Process.Start(psi)!;
			p.WaitForExit(60_000);
			return p.HasExited ? p.ExitCode : -1;
		}
		catch (System.ComponentModel.Win32Exception) { return -1; }
	}
}
