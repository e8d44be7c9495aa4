namespace PostFor;

/// <summary>
/// Outcome of one Windows change from the health view. Message is for the user; TechnicalDetail
/// holds the command, exit code or value read back.
/// </summary>
public sealed class WindowsHealthActionResult
{
    public bool Success { get; init; }
    public bool WasCancelled { get; init; }
    public bool RequiresRestart { get; init; }
    public string Message { get; init; } = "";
    public string TechnicalDetail { get; init; } = "";

    public static WindowsHealthActionResult Ok(string message, string technicalDetail, bool requiresRestart = false)
        => new() { Success = true, RequiresRestart = requiresRestart, Message = message, TechnicalDetail = technicalDetail };

    public static WindowsHealthActionResult Failed(string message, string technicalDetail)
        => new() { Message = message, TechnicalDetail = technicalDetail };

    public static WindowsHealthActionResult Cancelled()
        => new() { WasCancelled = true, Message = "Se canceló el permiso de administrador. No se realizó ningún cambio." };
}
