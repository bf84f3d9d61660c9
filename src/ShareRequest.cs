namespace FenneRa.PrintUtility;

/// <summary>Request body for changing whether this PC is shared.</summary>
public sealed class ShareRequest
{
    /// <summary>
    /// Nullable, so a body that omits it can be told apart from false.
    /// </summary>
    public bool? Shared { get; set; }
}
