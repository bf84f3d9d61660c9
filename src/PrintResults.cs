using System.Collections.Concurrent;

namespace FenneRa.PrintUtility;

/// <summary>The result of the last print on each printer, by the printer's id.</summary>
public static class PrintResults
{
    /// <summary>
    /// At is local time and sent as round-trip "o" text.
    /// </summary>
    public sealed record Entry(string Result, DateTime At);

    /// <summary>The tray's screen, not a log.</summary>
    private static readonly ConcurrentDictionary<string, Entry> Last = new();

    /// <summary>
    /// A null or empty id records nothing; a later print overwrites the earlier result.
    /// </summary>
    public static void Record(string? profileId, bool ok)
    {
        if (!string.IsNullOrEmpty(profileId))
            Last[profileId] = new Entry(ok ? "OK" : "FAILED", DateTime.Now);
    }

    public static Entry? Get(string profileId) => Last.TryGetValue(profileId, out Entry? e) ? e : null;
}
