using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace FenneRa.PrintUtility;

/// <summary>Adds network printers to Windows, through PowerShell.</summary>
public static class WindowsPrinters
{
    /// <param name="Outcome">ok · declined · failed · unsupported</param>
    public sealed record AddResult(string Outcome, string? Name, string? Message);

    /// <summary>A printer name without backslashes, commas or quotes, at most 60 characters.</summary>
    private static string Clean(string name) => Regex.Replace(name ?? "", "[\\\\,\"]", " ").Trim() is { Length: > 0 } cleaned
        ? cleaned[..Math.Min(cleaned.Length, 60)] : "Network printer";

    /// <summary>A printer already on this Windows for <paramref name="ip"/> or with this name — the
    /// address is matched, whole, against each printer's port in the registry.</summary>
    public static string? Existing(string ip, string name)
    {
        var installed = HtmlPrinter.InstalledPrinters().Select(p => p.Name).ToList();
        // An exact name match, ignoring case, wins before any port lookup.
        if (installed.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) is { } same) return same;
        foreach (var n in installed)
        {
            try
            {
                using var k = HtmlPrinter.QueueKey(n);
                if (Regex.IsMatch(k?.GetValue("Port") as string ?? "", $@"(?<![\da-f.]){Regex.Escape(ip)}(?![\da-f.])", RegexOptions.IgnoreCase)) return n;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Adds the receipt printer at <paramref name="ip"/>. Reported on what actually happened:
    ///   ok          there is now a printer — added now, or already there
    ///   declined    the administrator prompt was refused
    ///   failed      not an address, or Windows could not add the printer
    ///   unsupported this Windows cannot add a printer by its IPP address</summary>
    public static AddResult AddIpp(string ip, string name)
    {
        // Only a parsed IP address reaches the script, which keeps the address safe to splice into
        // it.
        if (!IPAddress.TryParse(ip, out _)) return new("failed", null, "Not a network address.");
        // Clean strips backslashes, commas and quotes; single quotes are doubled below for the
        // PowerShell literal.
        var want = Clean(name);

        // Reports "ok" without running PowerShell when a matching printer already exists.
        if (Existing(ip, want) is { } already) { Log.Write($"add printer: {ip} is already \"{already}\""); return new("ok", already, null); }

        // Add-Printer -IppURL is not available on every Windows; exit 2 reports that.
        var script = $@"
$ErrorActionPreference = 'Stop'
if (-not (Get-Command Add-Printer).Parameters.ContainsKey('IppURL')) {{ exit 2 }}
foreach ($u in @('{ip}', 'http://{ip}:631/ipp/print', 'http://{ip}:631/ipp')) {{
  try {{ Add-Printer -Name '{want.Replace("'", "''")}' -IppURL $u; exit 0 }} catch {{ $last = $_ }}
}}
exit 3";
        var exit = Sharing.PowerShell(script, false);
        Log.Write($"add printer {ip} as \"{want}\": exit {exit}");
        if (exit == 2) return new("unsupported", null, "This Windows cannot add network printers by address.");

        // Exit 3 and any other failure also trigger the elevated retry, not only a missing
        // administrator right.
        if (exit != 0) // not an administrator — one UAC prompt, then the same command again
        {
            exit = Sharing.PowerShell(script, true);
            Log.Write($"add printer {ip} as \"{want}\" (as administrator): exit {exit}");
            // -1 is taken as the refused UAC prompt.
            if (exit == -1) return new("declined", null, "Windows was not allowed to add the printer.");
            if (exit == 2) return new("unsupported", null, "This Windows cannot add network printers by address.");
        }

        // Success is judged by the printer now being present, not by the exit code.
        var got = Existing(ip, want);
        return got is null
            ? new("failed", null, "Windows could not add the printer at " + ip + ". Is it switched on? It may be asleep — wait a minute and try again.")
            : new("ok", got, null);
    }
}
