namespace PostFor;

/// <summary>
/// One row of the local action history; the same object is stored in history.json.
/// </summary>
public sealed class HistoryViewItem
{
    public DateTimeOffset Timestamp { get; set; }
    public string Module { get; set; } = "";
    public string Action { get; set; } = "";
    public string Result { get; set; } = "";
    public string Detail { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public string DateText => Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
