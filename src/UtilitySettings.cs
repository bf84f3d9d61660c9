using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneRa.PrintUtility;

/// <summary>
/// What the desk holds: the printers this counter uses and which counter it is.
/// Kept in one settings.json file under the machine-wide data folder.
/// </summary>
public sealed class UtilitySettings
{
    /// <summary>The API address used when <see cref="ApiBase"/> is empty.</summary>
    public const string DefaultApiBase = "https://app.fennera.com/api";

    // ── what the desk prints on ──
    public string DefaultPrinter { get; set; }     // legacy local printer name — the fallback when the saved one isn't installed
    public string BillPrinterId { get; set; }      // "" = render locally; otherwise a printers.json id
    public string BillSize { get; set; }           // "58" / "80" mm
    public string LabelPrinter { get; set; }

    /// <summary>Each station's printer for each duty — "" / missing = the station
    /// prints that duty itself.</summary>
    public Dictionary<string, string> Uses { get; set; }

    public string InstallId { get; set; }           // stable per machine
    public string AccessKey { get; set; }            // "" = not plugged in
    public string BusinessId { get; set; }
    public string ApiBase { get; set; } = DefaultApiBase;
    [JsonIgnore]
    public string Api => (string.IsNullOrWhiteSpace(ApiBase) ? DefaultApiBase : ApiBase.Trim()).TrimEnd('/');

    /// <summary>The counter this desk belongs to. Null until one is set.</summary>
    public CounterBinding Counter { get; set; }

    /// <summary>Last person the counter saw signed in.</summary>
    public CurrentUserInfo CurrentUser { get; set; }

    /// <summary>What older versions wrote: a pairing token. Read once so an upgrade
    /// turns it into an access key; never written back.</summary>
    [JsonPropertyName("DeviceToken")]
    public string LegacyDeviceToken { get { return null; } set { if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(AccessKey)) AccessKey = value; } }

    // ── behaviour ──
    public bool AutoStart { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public int Port { get; set; } = 9164;

    // ── where it lives ──
    public static string Dir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenneRa", "PrintUtility"); }
    }
    public static string LegacyDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRa", "PrintUtility"); }
    }
    public static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }
    public static string LogPath { get { return Path.Combine(Dir, "log.txt"); } }

    public static void EnsureDir()
    {
        try
        {
            // Checked before creating, so rights are added only by the call that made the folder
            // and never re-applied to an existing one.
            bool created = !Directory.Exists(Dir);
            Directory.CreateDirectory(Dir);
            // A machine-wide folder is only useful if the signed-in user can write to
            // it, so a freshly made one grants the local Users group modify rights.
            if (created && OperatingSystem.IsWindows())
            {
                try
                {
                    var di = new DirectoryInfo(Dir);
                    var acl = di.GetAccessControl();
                    var users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                    acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users, System.Security.AccessControl.FileSystemRights.Modify,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                    di.SetAccessControl(acl);
                }
                catch (Exception ex) { Log.Write("folder rights: " + ex.Message); }
            }
            // Files an earlier build kept in the user's roaming folder are copied over
            // once, when the machine-wide folder doesn't have them yet.
            foreach (string name in new[] { "settings.json", "printers.json" })
            {
                string mine = Path.Combine(Dir, name);
                string theirs = Path.Combine(LegacyDir, name);
                // An existing machine-wide file is never overwritten, so the copy happens at most
                // once per file.
                if (File.Exists(mine) || !File.Exists(theirs)) continue;
                try { File.Copy(theirs, mine); Log.Write("carried " + name + " over from " + LegacyDir); }
                catch (Exception ex) { Log.Write("carry " + name + ": " + ex.Message); }
            }
        }
        catch (Exception ex)
        {
            // Log.Write also needs the folder, so it may fail here too and must not escape.
            try { Log.Write("EnsureDir: " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Null members such as an unset Counter or CurrentUser are left out of the file entirely.
    /// </summary>
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    static readonly object SaveGate = new object();
    // Set when settings.json was there but could not be read: the first save keeps it aside.
    static bool Unread;

    public static UtilitySettings Load()
    {
        EnsureDir();
        UtilitySettings s = null;
        try
        {
            // A missing or unreadable file falls through to a fresh instance with defaults rather
            // than failing the start; an unreadable one is kept aside before the defaults are saved.
            if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<UtilitySettings>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception ex) { Log.Write("settings read failed: " + ex.Message); Unread = true; }
        if (s == null) s = new UtilitySettings();
        // An address saved inside the counter moves to the top level only if that is empty or
        // still the default. It is then cleared and saved, so this runs once.
        string old = s.Counter?.LegacyApiBase;
        if (!string.IsNullOrEmpty(old))
        {
            if (string.IsNullOrWhiteSpace(s.ApiBase) || s.ApiBase == DefaultApiBase) s.ApiBase = old;
            s.Counter.LegacyApiBase = null;
            s.Save();
        }
        // Generated once and saved at once, so later loads keep the same id.
        if (string.IsNullOrWhiteSpace(s.InstallId))
        {
            s.InstallId = Guid.NewGuid().ToString();
            s.Save();
            Log.Write("install id " + s.InstallId);
        }
        return s;
    }

    /// <summary>Copies a file that could not be read to NAME.TIME.unread, before a save writes over it.</summary>
    internal static void KeepAside(string path)
    {
        if (File.Exists(path)) File.Copy(path, $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.unread");
    }

    /// <summary>Writes the settings file. Several threads may call this, so the
    /// write is serialised.</summary>
    public void Save()
    {
        try
        {
            lock (SaveGate)
            {
                // Recreated here in case the folder was removed after EnsureDir ran.
                Directory.CreateDirectory(Dir);
                // Until this copy succeeds (the file may still be locked) nothing is written over it.
                if (Unread) { KeepAside(FilePath); Unread = false; }
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
            }
        }
        catch (Exception ex) { Log.Write("settings write failed: " + ex.Message); }
    }
}

/// <summary>The counter this desk is linked to.</summary>
public sealed class CounterBinding
{
    public string BusinessId { get; set; }
    public string StoreId { get; set; }
    public string CounterId { get; set; }
    public string Name { get; set; }
    public string StoreName { get; set; }

    /// <summary>What older versions wrote inside the counter; read once so an
    /// upgrade keeps the API address it lived under.</summary>
    [JsonPropertyName("ApiBase")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string LegacyApiBase { get; set; }

    public bool SameAs(CounterBinding o)
    {
        // Compares all five visible fields and ignores LegacyApiBase; a null argument is never the
        // same.
        return o != null && o.BusinessId == BusinessId && o.StoreId == StoreId
            && o.CounterId == CounterId && o.Name == Name && o.StoreName == StoreName;
    }
}

/// <summary>The signed-in user as last seen.</summary>
public sealed class CurrentUserInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
}

public static class Log
{
    static readonly object Gate = new object();

    /// <summary>Append a line; trims the file so a long-running service doesn't grow without bound.</summary>
    public static void Write(string line)
    {
        try
        {
            // Outside the lock; CreateDirectory is harmless if the folder already exists.
            Directory.CreateDirectory(UtilitySettings.Dir);
            lock (Gate)
            {
                var f = new FileInfo(UtilitySettings.LogPath);
                // Past 1,000,000 bytes the whole log is deleted and starts empty rather than being
                // trimmed.
                if (f.Exists && f.Length > 1_000_000) f.Delete();
                File.AppendAllText(UtilitySettings.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
