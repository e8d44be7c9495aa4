namespace PostFor;

/// <summary>
/// One row of the Diagnóstico grid. Severity uses the health vocabulary (Crítico, Alto, Medio,
/// Bajo, Informativo).
/// </summary>
public sealed class DiagnosticFinding
{
    public string Area { get; init; } = "";
    public string Severity { get; init; } = "Informativo";
    public string Finding { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string Recommendation { get; init; } = "";
}
