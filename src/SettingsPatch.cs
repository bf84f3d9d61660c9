using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneRa.PrintUtility;

/// <summary>
/// A partial settings update for POST /settings. The server only publishes the
/// fields present — so a counter save doesn't wipe the printer choices and vice
/// versa. CurrentUser uses a separate flag because "present and null" means
/// "the pairing screen is up" rather than "leave it alone".
/// </summary>
public sealed class SettingsPatch
{
    public string? BillPrinterId { get; set; }
    public string? BillSize { get; set; }
    public string? LabelPrinter { get; set; }
    public Dictionary<string, string>? Uses { get; set; }
    /// <summary>
    /// JsonElement instead of a typed value, so an absent field (ValueKind Undefined) can be told
    /// apart from an explicit null.
    /// </summary>
    public JsonElement Counter { get; set; }

    public string? AccessKey { get; set; }
    public string? DeviceToken { get; set; }
    public string? BusinessId { get; set; }
    public string? ApiBase { get; set; }

    /// <summary>
    /// Undefined means leave the user alone; a JSON null means clear it for the pairing screen.
    /// </summary>
    public JsonElement CurrentUser { get; set; }
}

public sealed class AddPrinterRequest
{
    public string Name { get; set; }
    public string Ip { get; set; } = "";
}
