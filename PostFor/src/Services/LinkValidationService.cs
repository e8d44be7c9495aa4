namespace PostFor.Services;

/// <summary>
/// The outcome of a link check. Reason is a full Spanish sentence, empty when the link is valid.
/// </summary>
public sealed record LinkValidationResult(bool IsValid, string Reason);

/// <summary>
/// Accepts only exact HTTPS pages on the official domains of the hardware vendors and Microsoft.
/// Download portals and search pages are refused, so PostFor never opens a search or a third-party
/// mirror in place of an official page.
/// </summary>
public sealed class LinkValidationService
{
    /// <summary>
    /// A host passes when it equals one of these domains or is a subdomain of one.
    /// </summary>
    private static readonly string[] OfficialDomains =
    [
        "microsoft.com", "amd.com", "intel.com", "nvidia.com", "nvidia.custhelp.com", "realtek.com",
        "dell.com", "hp.com", "lenovo.com", "acer.com", "asus.com", "asrock.com", "msi.com", "gigabyte.com",
        "samsung.com", "logi.com", "logitech.com", "logitechg.com", "razer.com", "corsair.com",
        "steelseries.com", "hyperx.com", "westerndigital.com", "wd.com", "crucial.com", "kingston.com"
    ];

    /// <summary>
    /// Download portals refused by name anywhere in the host, as the catalog check does.
    /// </summary>
    private static readonly string[] BlockedHostNames = ["softonic", "uptodown", "driverpack", "malavida", "filehorse", "driverscape"];

    private static readonly string[] SearchKeys = ["q", "query", "keyword", "ws"];

    public LinkValidationResult ValidateExactOfficialUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new LinkValidationResult(false, "La dirección está vacía.");
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return new LinkValidationResult(false, "La dirección no es válida.");
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return new LinkValidationResult(false, "Solo se aceptan direcciones HTTPS.");

        var host = uri.Host.ToLowerInvariant();
        if (BlockedHostNames.Any(host.Contains))
            return new LinkValidationResult(false, $"El dominio {host} es un sitio de descargas de terceros.");
        if (!OfficialDomains.Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)))
            return new LinkValidationResult(false, $"El dominio {host} no es una fuente oficial reconocida.");
        if (IsSearchPage(uri))
            return new LinkValidationResult(false, "La dirección es una búsqueda, no una página exacta.");

        return new LinkValidationResult(true, "");
    }

    private static bool IsSearchPage(Uri uri)
    {
        var path = uri.AbsolutePath;
        if (path.Contains("/search", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("search.aspx", StringComparison.OrdinalIgnoreCase))
            return true;

        // Search terms may sit in the query or, as on some vendor sites, in the fragment.
        return (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#'))
            .Split(['&', '?', '#'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2)[0])
            .Any(key => SearchKeys.Contains(key, StringComparer.OrdinalIgnoreCase));
    }
}
