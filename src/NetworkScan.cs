using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenneRa.PrintUtility;

/// <summary>
/// Printers on the network, found without SNMP:
///
///   1. mDNS (224.0.0.251:5353) — the printer names itself and announces which queues it
///      answers. What we print from macOS and Windows comes from this.
///   2. unicast mDNS — the same question sent to every address, for printers that do not
///      answer the multicast group.
///   3. whoever is listening — 9100 (raw) and 631 (CUPS) across every subnet we are a part of.
///
/// A printer that is switched off no longer answers on any of them, so network-printers.json
/// keeps what we have seen before and offers it again, greyed.
/// </summary>
public static class NetworkScan
{
    /// <summary>What we know about one machine that has answered on the network.</summary>
    public sealed class Found
    {
        public string Ip { get; set; } = "";

        /// <summary>What the machine calls itself over mDNS.</summary>
        public string? Name { get; set; }

        /// <summary>Announced an IPP or IPPS service, or answers on 631.</summary>
        public bool Ipp { get; set; }

        /// <summary>Answers on 9100, or announced a PDL datastream.</summary>
        public bool Raw { get; set; }

        /// <summary>Not on the network now; offered because it was seen before.</summary>
        public bool Asleep { get; set; }

        public DateTime LastSeenUtc { get; set; }
    }

    static string SeenPath => Path.Combine(UtilitySettings.Dir, "network-printers.json");

    static List<Found> LoadSeen()
    {
        try
        {
            if (File.Exists(SeenPath))
                return JsonSerializer.Deserialize<List<Found>>(File.ReadAllText(SeenPath), SeenJson) ?? new();
        }
        catch (Exception ex) { Log.Write("network scan: " + SeenPath + ": " + ex.Message); }
        return new List<Found>();
    }

    static void SaveSeen(IEnumerable<Found> list)
    {
        try
        {
            Directory.CreateDirectory(UtilitySettings.Dir);
            // Copies are written without the Asleep flag, and LastSeenUtc is kept, so a revived
            // record keeps ageing from when it last answered.
            File.WriteAllText(SeenPath, JsonSerializer.Serialize(list.Select(f => new Found
            {
                Ip = f.Ip, Name = f.Name, Ipp = f.Ipp, Raw = f.Raw, LastSeenUtc = f.LastSeenUtc,
            }), SeenJson));
        }
        catch (Exception ex) { Log.Write("network scan: save: " + ex.Message); }
    }


    public static async Task<List<object>> FindAsync()
    {
        var nets = Networks();

        // The four sweeps do not depend on one another, so they run together.
        var mdns   = Bonjour(nets);
        // Unicast mDNS is sent to every host address, with duplicates across overlapping subnets
        // removed.
        var direct = AskDirect(nets.SelectMany(Hosts).Select(a => a.ToString()).Distinct().ToList());
        var raw    = Knock(nets, 9100);
        var ipp    = Knock(nets, 631);

        await Task.WhenAll(mdns, direct, raw, ipp);

        var found = new Dictionary<string, Found>();
        foreach (var (ip, f) in mdns.Result) found[ip] = f;
        foreach (var ip in raw.Result)
        {
            if (!found.TryGetValue(ip, out var x)) found[ip] = x = new Found { Ip = ip };
            x.Raw = true;
        }
        foreach (var ip in ipp.Result)
        {
            if (!found.TryGetValue(ip, out var x)) found[ip] = x = new Found { Ip = ip };
            x.Ipp = true;
        }
        // A name found over multicast wins; a unicast reply only fills a missing name and adds
        // service flags.
        foreach (var (ip, f) in direct.Result) Add(found, ip, f.Name, f.Ipp, f.Raw);

        // Our own addresses open 9100 for printing, so port knock puts the computer itself on
        // the list as a printer. It should never be one.
        var own = nets.Select(n => n.Own.ToString()).ToHashSet();
        foreach (var ip in own) found.Remove(ip);

        var now = DateTime.UtcNow;
        foreach (var f in found.Values) f.LastSeenUtc = now;
        // Records last seen 60 days ago or earlier are dropped before merging, and so never reach
        // the saved file again.
        var seen = LoadSeen().Where(x => now - x.LastSeenUtc < TimeSpan.FromDays(60)).ToList();

        // What we just found has answered for itself. An old record whose name we now see on a
        // live device, or whose address has moved, would print the same printer twice.
        var namesNow = found.Values.Where(f => f.Name != null).Select(f => f.Name!).ToHashSet();
        foreach (var old in seen)
        {
            // Old records are revived only if the address is not live, is not ours, its name is
            // not on a live device, and it shares the first three bytes of one of our networks.
            if (found.ContainsKey(old.Ip) || own.Contains(old.Ip)) continue;
            if (old.Name != null && namesNow.Contains(old.Name)) continue;
            if (!nets.Any(n => SameNet(n, old.Ip))) continue;
            found[old.Ip] = new Found
            {
                Ip = old.Ip, Name = old.Name, Ipp = old.Ipp, Raw = old.Raw,
                Asleep = true, LastSeenUtc = old.LastSeenUtc,
            };
        }

        // The new list replaces the old; what has gone cold ages out by its date.
        var keep = found.Values.Where(f => !f.Asleep).ToList();
        // Past records that were not revived, for example those off the current subnets, are still
        // saved, so they return when that network is joined again. Records whose name is live now
        // are dropped.
        keep.AddRange(seen.Where(x => keep.All(k => k.Ip != x.Ip) && (x.Name == null || !namesNow.Contains(x.Name))));
        SaveSeen(keep);

        return found.Values
            .OrderBy(f => f.Asleep).ThenBy(f => f.Name == null).ThenBy(f => f.Name).ThenBy(f => f.Ip)
            .Select(f => (object)new
            {
                transport   = "tcp",
                uri         = f.Ip + ":9100",
                ip          = f.Ip,
                name        = f.Name ?? "Network printer " + f.Ip,
                hasSnmp     = f.Name != null,
                // A printer that announced IPP wants a sheet of paper; the CUPS filter makes
                // that. Only a port that answered with nothing is a machine to feed raw bytes.
                method      = f.Ipp ? "sheet" : "raw",
                raw         = f.Raw,
                asleep      = f.Asleep,
                language    = f.Ipp ? null : KnownVendors.LanguageFor("", f.Name ?? ""),
            }).ToList();
    }

    // ── the machines that are really here ────────────────────────────────────────────────────

    sealed record Net(IPAddress Own, IPAddress Mask);

    static List<Net> Networks()
    {
        var nets = new List<Net>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType is not (NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                         && !Regex.IsMatch(n.Name + " " + n.Description, "virtual|vethernet|hyper-v|vmware|virtualbox|vpn|tap-|wintun|wireguard|loopback|bluetooth", RegexOptions.IgnoreCase)))
            {
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses with a known mask are used, because Hosts and SameNet
                    // work on four address bytes.
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask is null) continue;
                    var b = ua.Address.GetAddressBytes();
                    // The 169.254.x.x addresses are skipped, so they are never swept.
                    if (b[0] == 169 && b[1] == 254) continue;   // link-local: nothing there is a printer
                    nets.Add(new Net(ua.Address, ua.IPv4Mask));
                }
            }
        }
        catch (Exception ex) { Log.Write("network scan: interfaces: " + ex.Message); }
        return nets;
    }

    /// <summary>Every address in the subnet, never the network or broadcast address.</summary>
    static IEnumerable<IPAddress> Hosts(Net n)
    {
        // A mask wider than /24 is taken as /24; anything wider is far too many addresses to knock.
        var address = n.Own.GetAddressBytes();
        var m = n.Mask.GetAddressBytes();
        // Any mask not starting 255.255.255 is replaced with /24, so a /16 sweeps only the 256
        // addresses sharing our first three bytes.
        if (m[0] != 255 || m[1] != 255 || m[2] != 255) m = new byte[] { 255, 255, 255, 0 };

        var network = m[3] == 255 ? address[3] : address[3] & m[3];
        var broadcast = network | (~m[3] & 255);
        for (int i = network + 1; i < broadcast; i++)
            yield return new IPAddress(new[] { address[0], address[1], address[2], (byte)i });
    }

    /// <summary>Whether the address shares its first three bytes with our own on this network.</summary>
    static bool SameNet(Net n, string ip)
    {
        if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
        var own = n.Own.GetAddressBytes();
        var b = a.GetAddressBytes();
        return b[0] == own[0] && b[1] == own[1] && b[2] == own[2];
    }

    // ── port knocking ────────────────────────────────────────────────────────────────────────

    static async Task<List<string>> Knock(List<Net> nets, int port)
    {
        var open = new List<string>();
        // Every address of every subnet we are on, each once.
        var hosts = nets.SelectMany(Hosts).Select(a => a.ToString()).Distinct().ToList();
        // At most 256 connection attempts are in flight at once, each cut off after 2.5 seconds.
        using var gate = new SemaphoreSlim(256);

        await Task.WhenAll(hosts.Select(async ip =>
        {
            await gate.WaitAsync();
            try
            {
                using var c = new TcpClient();
                using var t = new CancellationTokenSource(2500);
                await c.ConnectAsync(IPAddress.Parse(ip), port, t.Token);
                lock (open) open.Add(ip);
            }
            catch { /* closed, or no route — not one of ours, either way */ }
            finally { gate.Release(); }
        }));

        return open;
    }


    // ── mDNS ─────────────────────────────────────────────────────────────────────────────────
    //
    // What macOS and Windows print from, and the only place a printer will say its own name.
    // DNS over UDP 5353: one question, then everything that answers within a few seconds.

    static readonly string[] Services =
        { "_ipp._tcp.local", "_ipps._tcp.local", "_pdl-datastream._tcp.local", "_printer._tcp.local" };

    /// <summary>The same question sent to each address on port 5353, for printers that do not
    /// answer the multicast group.</summary>
    static async Task<Dictionary<string, Found>> AskDirect(List<string> ips)
    {
        var found = new Dictionary<string, Found>();
        var query = Question();

        // One ephemeral port the replies come back on.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // Send errors to single addresses are ignored, so one unreachable host does not stop the
        // sweep.
        foreach (var ip in ips) try { await udp.SendAsync(query, query.Length, new IPEndPoint(IPAddress.Parse(ip), 5353)); } catch { }

        var until = DateTime.UtcNow.AddMilliseconds(2500);
        while (DateTime.UtcNow < until)
        {
            UdpReceiveResult r;
            // Each receive waits only for the time left before the shared deadline, so the total
            // listening time stays at 2.5 seconds.
            using (var wait = new CancellationTokenSource(until - DateTime.UtcNow))
                try { r = await udp.ReceiveAsync(wait.Token); }
                catch { break; }
            try
            {
                var addr = (r.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? r.RemoteEndPoint.Address.MapToIPv4() : r.RemoteEndPoint.Address).ToString();
                var (name, ipp, raw) = Read(r.Buffer);
                // Packets carrying no printer name or service are dropped, so that non-printer
                // mDNS responders are not listed.
                if (name is null && !ipp && !raw) continue;
                Add(found, addr, name, ipp, raw);
            }
            catch { }
        }

        return found;
    }

    static async Task<Dictionary<string, Found>> Bonjour(List<Net> nets)
    {
        var found = new Dictionary<string, Found>();
        var query = Question();

        // A multicast question leaves from one interface only; send it out of every
        // interface we are a part of.
        var sockets = new List<UdpClient>();
        try
        {
            foreach (var n in nets)
            {
                try
                {
                    var u = new UdpClient(new IPEndPoint(n.Own, 0));
                    // Listed at once, so it is disposed below even when this interface fails.
                    sockets.Add(u);
                    // The multicast interface is set from our address on that network, so the
                    // query goes out of this interface and not the default route.
                    u.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, n.Own.GetAddressBytes());
                    await u.SendAsync(query, query.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
                }
                catch (Exception ex) { Log.Write($"network scan: mDNS on {n.Own}: {ex.Message}"); }
            }

            var until = DateTime.UtcNow.AddMilliseconds(2500);
            await Task.WhenAll(sockets.Select(async u =>
            {
                while (DateTime.UtcNow < until)
                {
                    UdpReceiveResult r;
                    using (var wait = new CancellationTokenSource(until - DateTime.UtcNow))
                        try { r = await u.ReceiveAsync(wait.Token); }
                        catch { break; }
                    try
                    {
                        var addr = (r.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? r.RemoteEndPoint.Address.MapToIPv4() : r.RemoteEndPoint.Address).ToString();
                        var (name, ipp, raw) = Read(r.Buffer);
                        if (name is null && !ipp && !raw) continue;
                        lock (found) Add(found, addr, name, ipp, raw);
                    }
                    catch { /* not DNS at all; ignore the packet */ }
                }
            }));
        }
        finally { foreach (var u in sockets) u.Dispose(); }

        return found;
    }

    /// <summary>A printer may answer in several packets; each adds to what the earlier ones said:
    /// the first name stays, and the services add up.</summary>
    static void Add(Dictionary<string, Found> found, string ip, string? name, bool ipp, bool raw)
    {
        if (!found.TryGetValue(ip, out var x)) found[ip] = x = new Found { Ip = ip };
        x.Name ??= name;
        x.Ipp |= ipp;
        x.Raw |= raw;
    }

    /// <summary>One question per printer service.</summary>
    static byte[] Question()
    {
        // The 12-byte DNS header uses id 0 and plain query flags, and its question count is the
        // number of services. With more than 255 services this single byte would wrap.
        var m = new List<byte> { 0, 0,  0, 0,  0, (byte)Services.Length,  0, 0, 0, 0, 0, 0 };
        foreach (var s in Services)
        {
            foreach (var label in s.Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                m.Add((byte)bytes.Length);
                m.AddRange(bytes);
            }
            m.Add(0);
            // Type 12 is PTR. Class 0x8001 is IN with the top bit set, which asks responders to
            // reply unicast to the sending port.
            m.AddRange(new byte[] { 0, 12, 0x80, 1 });   // PTR, the internet class with the unicast-response bit
        }
        return m.ToArray();
    }

    /// <summary>Pull out the printer's own name and which services it serves, skipping anything that does not parse.</summary>
    static (string? name, bool ipp, bool raw) Read(byte[] m)
    {
        if (m.Length < 12 || (m[2] & 0x80) == 0) return (null, false, false);   // not a response

        // The answer count sums the answer, authority and additional sections, because printers
        // put their PTR, SRV and TXT records in any of them.
        int q = m[4] << 8 | m[5], answers = (m[6] << 8 | m[7]) + (m[8] << 8 | m[9]) + (m[10] << 8 | m[11]), i = 12;
        // Each echoed question is a name followed by four bytes of type and class, which are
        // skipped.
        for (int n = 0; n < q; n++) { ReadName(m, ref i); i += 4; }

        string? name = null;
        bool ipp = false, raw = false;
        // A record header needs ten bytes after its name (type, class, TTL, data length). The loop
        // stops when fewer remain, and after a record's data would run past the buffer.
        for (int r = 0; r < answers && i + 10 <= m.Length; r++)
        {
            var owner = ReadName(m, ref i);
            int type = m[i] << 8 | m[i + 1];
            int length = m[i + 8] << 8 | m[i + 9];
            int data = i + 10;
            i = data + length;
            if (i > m.Length) break;

            var o = owner.ToLowerInvariant();
            // Owner names look like "Instance._ipp._tcp.local" or, for a bare PTR,
            // "_ipp._tcp.local", so both the contained and the leading form count.
            bool ipServ = o.Contains("._ipp._tcp") || o.StartsWith("_ipp._tcp") || o.Contains("._ipps._tcp") || o.StartsWith("_ipps._tcp");
            bool pdl    = o.Contains("_pdl-datastream._tcp");
            ipp |= ipServ;
            raw |= pdl;

            if (type != 12) continue;                 // PTR: the instance name before '._'
            if (!(ipServ || pdl || o.Contains("_printer._tcp"))) continue;
            int p = data;
            var instance = ReadName(m, ref p).Split("._", 2)[0];
            // A name from an IPP record replaces one taken earlier from another service. Otherwise
            // the first non-empty instance name is kept.
            if (instance.Length > 0 && (name is null || ipServ)) name = instance;
        }
        return (name, ipp, raw);
    }

    /// <summary>Names are sequences of labels, or a back-reference to one already written.</summary>
    static string ReadName(byte[] m, ref int i)
    {
        var parts = new List<string>();
        int p = i;
        bool ended = false;

        int guard = 0;
        while (p < m.Length)
        {
            int len = m[p];
            if (len == 0) { p++; break; }
            // The top two bits set mark a compression pointer whose 14-bit offset follows. The
            // caller's index moves past the first pointer only, since later labels live elsewhere
            // in the packet.
            if ((len & 0xC0) == 0xC0)                 // a pointer: +2 bytes, then continue elsewhere
            {
                // The guard stops after 20 jumps so that pointers forming a loop cannot spin
                // forever.
                if (p + 1 >= m.Length || ++guard > 20) break;
                int target = (len & 0x3F) << 8 | m[p + 1];
                if (!ended) i = p + 2;
                ended = true;
                p = target;
                continue;
            }
            p++;
            if (p + len > m.Length) break;
            parts.Add(Encoding.UTF8.GetString(m, p, len));
            p += len;
        }

        // With no pointer, the caller resumes just past the terminating zero byte, or at the point
        // where a truncated name stopped.
        if (!ended) i = p;
        return string.Join('.', parts);
    }

    static readonly JsonSerializerOptions SeenJson = new()
        { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
}
